using System;
using System.Collections.Generic;
using System.Linq;

namespace RenriMex.NativeKit
{
    // Mods that need the loader call Check from their init. When the loader
    // isn't running they stay off, log one line, and a notice naming every
    // such mod is shown once the main menu is open.
    public static class LoaderRequired
    {
        /// <summary>
        /// The name list lives in AppDomain data under this key, so copies of this class shipped in
        /// other mod assemblies share one list and one notice.
        /// </summary>
        const string Key = "renrimex.nativekit.loaderRequired";
        static Godot.SceneTree _tree;
        static List<string> _names;
        static Action<string> _log;

        // Waits for the main menu, then unhooks itself and shows the notice once.
        static void OnFrame()
        {
            // skip frames until the menu is up
            if (!Ascent.UI.MainMenu.IsOpen) return;
            // Unhooked before showing, so a failing dialog still fires only once.
            _tree.ProcessFrame -= OnFrame;           // one shot
            List<string> copy;
            // Copied under the shared lock because other mods may still be adding names.
            lock (typeof(AppDomain)) copy = _names.ToList();
            var (title, msg) = Notice(copy);
            try { Ascent.UI.DialogMaker.MakeTextBoxWithConfirm(title, msg, () => { }); }
            catch (Exception e) { _log?.Invoke("the loader notice could not be shown: " + e.Message); }
            try { Godot.GD.Print("[RenriMex] " + title + ": " + msg.Replace("\n", " ")); } catch { }
        }
        // True when the loader and its Harmony are loaded; replaceable for tests.
        public static Func<bool> Probe = () =>
        {
            var names = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name ?? ""));
            return names.Contains("AshLoader") && names.Contains("AshHarmony");
        };
        // Hooks the notice; Arm by default, replaceable for tests.
        public static Action<List<string>, Action<string>> Armer = Arm;

        // Returns true if the mod may proceed. Otherwise the mod's name is
        // recorded (names accumulate per appdomain) and the first refusal
        // arms the notice.
        public static bool Check(string modName, Action<string> log)
        {
            bool armed;
            // A throwing probe counts as the loader being absent.
            try { armed = Probe(); } catch { armed = false; }
            if (armed) return true;
            List<string> names;
            bool first;
            // typeof(AppDomain) is a lock object that every copy of this class can reach.
            lock (typeof(AppDomain))
            {
                names = AppDomain.CurrentDomain.GetData(Key) as List<string>;
                first = names == null;
                if (first) AppDomain.CurrentDomain.SetData(Key, names = new List<string>());
                // A mod that calls Check twice is listed once.
                if (!names.Contains(modName)) names.Add(modName);
            }
            log?.Invoke(modName + " needs the RenriMex Mod Loader, which is not running: not started this session.");
            // Only the first refusal in the process arms the notice. Later names land in the same
            // list, which the handler reads when the menu opens.
            if (first) Armer(names, log);
            return false;
        }

        // The notice's title and message for the given mod names.
        public static (string title, string message) Notice(IReadOnlyList<string> names)
        {
            // Needs at least one name. For A, B, C this gives "A, B and C", and a single name
            // stands alone.
            var list = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
            var verb = names.Count == 1 ? "needs" : "need";
            var pron = names.Count == 1 ? "it is" : "they are";
            return ("RenriMex Mod Loader required",
                $"{list} {verb} the RenriMex Mod Loader, which is not running, so {pron} off for this session.\n\n"
                + "Install it with the RenriMex Hub from renrimex.example. After a game update, open the Hub to re-apply it.");
        }

        private static void Arm(List<string> names, Action<string> log)
        {
            try
            {
                // The shared list is kept by reference, so names added after arming still appear.
                _names = names; _log = log;
                _tree = Godot.Engine.GetMainLoop() as Godot.SceneTree;
                if (_tree == null) { log?.Invoke("no scene tree: the loader notice can't be shown."); return; }
                _tree.ProcessFrame += OnFrame;
            }
            catch (Exception e) { log?.Invoke("the loader notice could not be armed: " + e.Message); }
        }
    }
}
