/*
 * Implements IModHost2 for a mod the game starts itself. ScheduleEvery keeps a list of jobs run
 * from the scene tree's ProcessFrame, timed by the active world's game clock. AddDevCommand adds
 * to the game's dev menu, and Subscribe and Emit call the loader's static Bus methods, found by
 * reflection on each call. The remaining members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RenriMex.NativeKit
{
    // The host a mod gets when the game itself starts it: game-clock schedules on the scene tree's
    // frames, the game's dev menu, and the loader's bus for events.
    public sealed class NativeHost : IModHost2
    {
        private readonly Action<string> _log;
        private readonly string _modName;
        private readonly List<Job> _jobs = new List<Job>();
        /// <summary>
        /// Stays null until a ScheduleEvery call finds the main loop; after that, OnFrame is
        /// attached to it only once.
        /// </summary>
        private Godot.SceneTree _tree;

        /// <summary>
        /// One scheduled piece of work. Every is in seconds of game time, and Last is the clock
        /// reading when it last ran, NaN before its first frame.
        /// </summary>
        private sealed class Job
        {
            public int Every;
            public Action Work;
            public double Last = double.NaN;
        }

        public NativeHost(string modId, string route, Action<string> log, string modName)
        {
            ModId = modId; Route = route; _log = log; _modName = modName;
        }

        public string ModId { get; }
        public string Route { get; }

        /// <summary>Runs the work each time the game clock has moved on by that many seconds.</summary>
        public void ScheduleEvery(int intervalTicks, Action work)
        {
            // The job is kept either way. While _tree is null, each call looks for the main loop
            // again.
            _jobs.Add(new Job { Every = intervalTicks, Work = work });
            if (_tree != null) return;
            _tree = Godot.Engine.GetMainLoop() as Godot.SceneTree;
            if (_tree == null) { _log?.Invoke("no scene tree: " + _modName + "'s timed work can't run."); return; }
            _tree.ProcessFrame += OnFrame;
        }

        /// <summary>
        /// Does nothing on frames with no active world or clock, and job marks keep their values
        /// until a clock is seen.
        /// </summary>
        private void OnFrame()
        {
            var time = Ascent.Worlds.World.Active?.Time;
            if (time == null) return;
            double now = time.CurrentTime.TotalSeconds;
            // Iterates a copy, so work that schedules a new job doesn't disturb the loop; the new
            // job starts on the next frame.
            foreach (var job in _jobs.ToList())
            {
                // The first frame sets the mark; a clock that went back (another world) sets it again.
                if (double.IsNaN(job.Last) || now < job.Last) { job.Last = now; continue; }
                // For example, with Every 60 and Last 100, the job runs on the first frame at 160
                // or later. Last takes that frame's time, so a frame at 163 makes the next run due
                // at 223.
                if (now - job.Last < job.Every) continue;
                job.Last = now;
                // A failure is logged and the other jobs still run. Last has already moved, so the
                // failed job waits a full interval.
                try { job.Work(); }
                catch (Exception e) { _log?.Invoke("timed work failed: " + e.Message); }
            }
        }

        public void AddDevCommand(string category, string label, Action action) => Ascent.UI.DevMenu.Add(category, label, action);

        /// <summary>
        /// The handler goes to the bus as an Action&lt;object&gt;; the static method is invoked
        /// with a null target.
        /// </summary>
        public void Subscribe(string eventName, Action<object> handler) => Bus("Subscribe").Invoke(null, new object[] { eventName, handler });

        public void Emit(string eventName, object data = null) => Bus("Emit").Invoke(null, new object[] { eventName, data });

        // The loader's bus, reached by reflection in its assembly.
        private static MethodInfo Bus(string name)
        {
            // Looks the assembly up by the name "AshLoader" among those loaded now; nothing is
            // cached between calls.
            var loader = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AshLoader");
            return loader?.GetType("RenriMex.ModLoader.Bus")?.GetMethod(name, BindingFlags.Public | BindingFlags.Static)
                ?? throw new InvalidOperationException("the loader's bus is not loaded");
        }

        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null) => throw new NotSupportedException();
        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null) => throw new NotSupportedException();
        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null) => throw new NotSupportedException();
        public void OnGameTick(Action handler) => throw new NotSupportedException();
        public void AddPlayerCommand(string category, string label, Action action) => throw new NotSupportedException();
        public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback, Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0) => throw new NotSupportedException();
        public bool TryQuery<T>(string owner, string name, int version, out T value) => throw new NotSupportedException();
        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load) => throw new NotSupportedException();
    }
}
