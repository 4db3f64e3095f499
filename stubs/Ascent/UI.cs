// Stand-in for the game's API (Ascent.UI): selection, saving, name plates, menus, dialogs, camera, alerts and the dev menu; plain code written from the mod's calls.
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Godot;

namespace Ascent.UI
{
    public static class Selection
    {
        private static readonly List<Entity> Selected = new();
        public static IReadOnlyList<Entity> Entities => Selected;
        public static bool IsSelected(Entity entity) => entity != null && Selected.Contains(entity);
        public static void Clear() => Selected.Clear();
        /// <summary>Adds the entity to the selection.</summary>
        public static void Select(Entity entity)
        {
            if (entity != null && !Selected.Contains(entity)) Selected.Add(entity);
        }
    }

    /// <summary>Saving: nothing is written to disk.</summary>
    public static class SaveMenu
    {
#pragma warning disable CS0414 // the mod reads it by reflection
        private static bool OperationInProgress;
#pragma warning restore CS0414
        /// <summary>Raised by Save() once the save is under way, just before the file is started.</summary>
        public static event Action SaveBeginning;

        public static void Save()
        {
            OperationInProgress = true;
            try
            {
                SaveBeginning?.Invoke();
                StartSaveToFile();
            }
            finally { OperationInProgress = false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartSaveToFile()
        {
            GD.Print("[game] saved");
        }
    }

    /// <summary>The name over an entity; each frame it takes the game's colour, white, keeping its alpha.</summary>
    public class NamePlate : Control
    {
        private Entity target;

        public NamePlate(Entity target)
        {
            this.target = target;
            Name = "NamePlate " + target?.ShortNameOrLabel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _Process(double delta)
        {
            Modulate = new Color(1f, 1f, 1f, Modulate.A);
        }
    }

    /// <summary>The game's UI root; the host sets Instance (notices are added under it).</summary>
    public class GameUI : Node
    {
        public static GameUI Instance { get; set; }
    }

    public static class MainMenu
    {
        public static bool IsOpen { get; set; }
    }

    public sealed record Dialog(string Title, string Message);

    public static class DialogMaker
    {
        /// <summary>Every dialog made, in order.</summary>
        public static readonly List<Dialog> Shown = new();

        public static void MakeTextBoxWithConfirm(string title, string message, Action onConfirm)
        {
            Shown.Add(new Dialog(title, message));
            GD.Print("[dialog] ", title, ": ", message);
        }
    }

    public static class CameraManager
    {
        /// <summary>Where the camera was last sent; null until then.</summary>
        public static Vector3? Position { get; private set; }
        public static void OverridePositionAndRotation(Vector3 position) => Position = position;
    }

    /// <summary>A HUD alert; the game polls every one in Dec.Database&lt;AlertWorker&gt;.List.</summary>
    public class AlertWorker : global::Dec.Dec
    {
        public string Label;
        public virtual bool ShouldDisplay() => false;
        public virtual void OnClick() { }
    }

    public sealed record DevCommand(string Category, string Label, Action Action);

    /// <summary>The game's dev menu: a list of commands by category and label.</summary>
    public static class DevMenu
    {
        public static readonly List<DevCommand> Commands = new();

        public static void Add(string category, string label, Action action)
            => Commands.Add(new DevCommand(category, label, action));

        /// <summary>The host's call: runs the first command with this label (and category, if given); false when none.</summary>
        public static bool Run(string label, string category = null)
        {
            var command = Commands.FirstOrDefault(c => c.Label == label && (category == null || c.Category == category));
            command?.Action?.Invoke();
            return command != null;
        }
    }
}
