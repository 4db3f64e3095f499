// Stand-in for the Dec library: decs, one database per dec type, and a parser that the host calls
// to load XML files. One element per dec: its element name is the class (short or full name),
// decName an attribute, and each child element sets a public field or property of that name.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace Dec;

public class Dec
{
    public string DecName { get; set; } = "";
    /// <summary>Runs once every dec of a load is in its database; problems go to the reporter.</summary>
    public virtual void PostLoad(Action<string> reporter) { }
}

public static class Database<T> where T : Dec
{
    private static readonly Dictionary<string, T> ByName = new();
    private static readonly List<T> Ordered = new();
    public static IReadOnlyList<T> List => Ordered;
    /// <summary>The dec of this name, or null when there is none.</summary>
    public static T Get(string name) => name != null && ByName.TryGetValue(name, out var d) ? d : null;
    internal static void Add(T dec)
    {
        if (ByName.TryGetValue(dec.DecName, out var old)) Ordered.Remove(old);
        ByName[dec.DecName] = dec;
        Ordered.Add(dec);
    }
}

public static class Database
{
    /// <summary>Registers a dec under its own class and every Dec class above it.</summary>
    public static void Register(Dec dec)
    {
        for (var t = dec.GetType(); t != null && typeof(Dec).IsAssignableFrom(t); t = t.BaseType)
            typeof(Database<>).MakeGenericType(t).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { dec });
    }
}

public static class Parser
{
    /// <summary>Loads every file, registers its decs, then runs PostLoad on each of them.</summary>
    public static List<Dec> LoadFiles(IEnumerable<string> paths, Action<string> reporter)
    {
        var loaded = new List<Dec>();
        foreach (var path in paths)
        {
            XDocument doc;
            try { doc = XDocument.Load(path); }
            catch (Exception e) { reporter?.Invoke($"{path}: {e.Message}"); continue; }
            foreach (var el in doc.Root!.Elements())
            {
                var dec = Read(el, path, reporter);
                if (dec == null) continue;
                Database.Register(dec);
                loaded.Add(dec);
            }
        }
        foreach (var dec in loaded)
        {
            try { dec.PostLoad(reporter); }
            catch (Exception e) { reporter?.Invoke($"{dec.DecName}: PostLoad threw {e}"); }
        }
        return loaded;
    }

    private static Dec Read(XElement el, string path, Action<string> reporter)
    {
        var type = FindType(el.Name.LocalName, t => typeof(Dec).IsAssignableFrom(t));
        if (type == null) { reporter?.Invoke($"{path}: no dec class {el.Name.LocalName}"); return null; }
        var name = (string)el.Attribute("decName");
        if (string.IsNullOrEmpty(name)) { reporter?.Invoke($"{path}: a {type.Name} has no decName"); return null; }
        var dec = (Dec)Activator.CreateInstance(type)!;
        dec.DecName = name;
        foreach (var child in el.Elements())
        {
            try { Set(dec, child); }
            catch (Exception e) { reporter?.Invoke($"{name}.{child.Name.LocalName}: {e.Message}"); }
        }
        return dec;
    }

    private static void Set(object target, XElement el)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
        var type = target.GetType();
        var field = type.GetField(el.Name.LocalName, flags);
        var prop = field == null ? type.GetProperty(el.Name.LocalName, flags) : null;
        var valueType = field?.FieldType ?? prop?.PropertyType ?? throw new MissingMemberException(type.Name, el.Name.LocalName);
        var value = Convert(valueType, el);
        if (field != null) field.SetValue(target, value); else prop!.SetValue(target, value);
    }

    private static object Convert(Type type, XElement el)
    {
        var text = el.Value.Trim();
        if (type == typeof(string)) return text;
        if (type == typeof(Type)) return FindType(text, _ => true) ?? throw new TypeLoadException("no type " + text);
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type.IsPrimitive || type == typeof(decimal)) return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        if (type.IsValueType && el.HasElements)
        {
            // A struct such as a range: each child sets one of its fields.
            object boxed = Activator.CreateInstance(type)!;
            foreach (var child in el.Elements()) Set(boxed, child);
            return boxed;
        }
        throw new NotSupportedException($"can't read a {type.Name} from XML");
    }

    private static Type FindType(string name, Func<Type, bool> fits)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
            var hit = types.FirstOrDefault(t => (t.FullName == name || t.Name == name) && fits(t));
            if (hit != null) return hit;
        }
        return null;
    }
}
