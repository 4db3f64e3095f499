using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RenriMex.NativeKit
{
    // Whether Harmony can be had, and where a mod says so when it can't.
    public static class HarmonyHome
    {
        /// <summary>True when Harmony's assembly loads; otherwise Report says why.</summary>
        public static bool Ensure(string modName, string logFile)
        {
            try
            {
                var name = typeof(HarmonyHome).Assembly.GetReferencedAssemblies().FirstOrDefault(a => a.Name == "0Harmony")
                    ?? new AssemblyName("0Harmony");
                Assembly.Load(name);
                return true;
            }
            catch (Exception e)
            {
                Report(modName, logFile, "Harmony could not be loaded, so the mod is off: " + e.Message);
                return false;
            }
        }

        /// <summary>A time-stamped line in the temp folder's log file, and on the game's console.</summary>
        public static void Report(string modName, string logFile, string message)
        {
            var line = $"{DateTime.Now:HH:mm:ss}  {modName}: {message}";
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), logFile), line + Environment.NewLine); } catch { }
            try { Godot.GD.Print(line); } catch { }
        }
    }
}
