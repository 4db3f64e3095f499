// Stand-in for the Godot engine's C# API (GodotSharp): only the types and members that the mod,
// the other stand-ins, the example and the tests call. Nothing is drawn; a SceneTree runs a frame
// when its host calls RunFrame.
using System.Collections.Generic;

namespace Godot;

public struct Vector2
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
}

public struct Vector3 : IEquatable<Vector3>
{
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator *(Vector3 a, float f) => new(a.X * f, a.Y * f, a.Z * f);
    public float LengthSquared() => X * X + Y * Y + Z * Z;
    public float Length() => MathF.Sqrt(LengthSquared());
    public Vector3 Normalized() { var l = Length(); return l == 0 ? this : this * (1f / l); }
    public float DistanceSquaredTo(Vector3 o) => (o - this).LengthSquared();
    public float DistanceTo(Vector3 o) => (o - this).Length();
    public bool Equals(Vector3 o) => X == o.X && Y == o.Y && Z == o.Z;
    public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"({X:0.#}, {Y:0.#}, {Z:0.#})";
}

public struct Vector3I : IEquatable<Vector3I>
{
    public int X, Y, Z;
    public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
    public static Vector3I Zero => new(0, 0, 0);
    public static bool operator ==(Vector3I a, Vector3I b) => a.Equals(b);
    public static bool operator !=(Vector3I a, Vector3I b) => !a.Equals(b);
    public bool Equals(Vector3I o) => X == o.X && Y == o.Y && Z == o.Z;
    public override bool Equals(object obj) => obj is Vector3I v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"({X}, {Y}, {Z})";
}

public struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public Color(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    public override string ToString() => $"({R:0.##}, {G:0.##}, {B:0.##}, {A:0.##})";
}

public enum HorizontalAlignment { Center }

public static class GD
{
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
}

public class GodotObject
{
    /// <summary>Nothing is ever freed here: any object there is, is valid.</summary>
    public static bool IsInstanceValid(GodotObject o) => o != null;
}

public class Node : GodotObject
{
    private readonly List<Node> _children = new();
    private bool _queued;
    public string Name { get; set; } = "";
    public IReadOnlyList<Node> GetChildren() => _children;
    /// <summary>
    /// Only appends: unlike Godot, no parent is recorded, and a child that already has a parent is
    /// not rejected.
    /// </summary>
    public void AddChild(Node child) => _children.Add(child);
    /// <summary>
    /// Only sets a flag. The node stays among its parent's children and keeps getting _Process,
    /// whereas Godot frees it at the end of the frame.
    /// </summary>
    public void QueueFree() => _queued = true;
    public bool IsQueuedForDeletion() => _queued;
    public Tween CreateTween() => new();
    public virtual void _Process(double delta) { }
}

public class CanvasItem : Node
{
    /// <summary>
    /// Always true and read-only in this stub; in Godot, Visible can be set, and hiding an item
    /// hides it.
    /// </summary>
    public bool Visible => true;
    public Color Modulate { get; set; } = new(1f, 1f, 1f, 1f);
}

public class Control : CanvasItem
{
    public enum LayoutPreset { CenterTop }
    public enum LayoutPresetMode { KeepSize }
    public Vector2 Position { get; set; }
    public void AddThemeFontSizeOverride(string name, int size) { }
    public void AddThemeColorOverride(string name, Color color) { }
    public void AddThemeConstantOverride(string name, int value) { }
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode mode) { }
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { set { } }
}

/// <summary>Nothing animates: the steps are taken and dropped.</summary>
public class Tween : GodotObject
{
    public Tween TweenInterval(double seconds) => this;
    public Tween TweenProperty(GodotObject target, string property, object to, double seconds) => this;
    public Tween TweenCallback(Callable callback) => this;
}

public readonly struct Callable
{
    /// <summary>
    /// Drops the action and gives a default Callable, unlike Godot, which wraps the action so that
    /// it can be called.
    /// </summary>
    public static Callable From(Action action) => default;
}

public class MainLoop : GodotObject { }

public class SceneTree : MainLoop
{
    public event Action ProcessFrame;
    public Node Root { get; } = new() { Name = "root" };
    /// <summary>The host runs one frame: every ProcessFrame handler, then each node's _Process.</summary>
    public void RunFrame(double delta = 1.0 / 60)
    {
        ProcessFrame?.Invoke();
        Process(Root, delta);
    }
    private static void Process(Node node, double delta)
    {
        node._Process(delta);
        foreach (var child in node.GetChildren().ToList()) Process(child, delta);
    }
}

public static class Engine
{
    private static MainLoop _loop;
    public static MainLoop GetMainLoop() => _loop;
    /// <summary>The host's own call: which main loop the game runs.</summary>
    public static void SetMainLoop(MainLoop loop) => _loop = loop;
}
