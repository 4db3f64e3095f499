// Example host for Mental States: plays the game's and the RenriMex Mod Loader's part on the stand-ins, then runs commands from standard input (type help).
using System.Globalization;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using AshMentalStates;
using Godot;

static class Program
{
    /// <summary>
    /// The text the help command prints; each word listed there is a case Run dispatches on.
    /// </summary>
    const string Help = """
        commands:
          help                  this list
          dev                   the dev menu, numbered;  dev N  runs its Nth command
          select NAME...        selects these pawns (and only these)
          mood NAME VALUE       sets a pawn's base mood (0..1)
          food NAME VALUE       sets a pawn's food need (0..1)
          raid N                N hostile raiders turn up beside the colony
          down NAME             downs a pawn
          wait MINUTES          runs the game that many game minutes
          save                  the game's save
          status                pawns, things and the alerts on show
          alert N               clicks the Nth alert shown
          stats NAME            a pawn's stats and their readouts
          quit
        """;

    /// <summary>
    /// The mod's log file, from ASHMENTALSTATES_LOG or chosen by Main; Flush echoes it.
    /// </summary>
    static string logPath;
    /// <summary>
    /// Byte offset in the log already echoed. Flush reads from here to the end and moves it on, so
    /// each line is shown once.
    /// </summary>
    static long logRead;
    /// <summary>
    /// Labels under the game UI already echoed; a label stays here, so one left on screen prints
    /// only once.
    /// </summary>
    static readonly HashSet<Label> noticesSeen = new();
    static SceneTree tree;
    static World world;
    static Map map;
    /// <summary>
    /// Every human spawned through AddPawn in spawn order, colonists, visitor and raiders alike.
    /// Pawn looks names up here, and Status lists those no longer spawned.
    /// </summary>
    static readonly List<Human> pawns = new();
    /// <summary>
    /// Each pawn's name plate, kept so Status can show its Modulate tint.
    /// </summary>
    static readonly Dictionary<Human, NamePlate> plates = new();
    /// <summary>
    /// The placed furniture, listed by Status even after it is despawned or destroyed.
    /// </summary>
    static readonly List<StaticEntity> things = new();
    /// <summary>
    /// Created by the first raid and reused by later ones.
    /// </summary>
    static FactionDec raiders;

    /// <summary>
    /// Sets up the log, main loop and UI, starts the mod (through the loader unless --no-loader is
    /// given), loads the Decs, and shows the main menu for a frame. It then builds the world and
    /// runs commands until end of input or quit. Returns 1 only when the Decs file is missing.
    /// </summary>
    static int Main(string[] args)
    {
        // The mod's log goes to a file of our own unless the caller chose one.
        logPath = Environment.GetEnvironmentVariable("ASHMENTALSTATES_LOG");
        if (string.IsNullOrEmpty(logPath))
        {
            // A per-process name, with the variable set in this process so the mod writes where
            // Flush reads.
            logPath = Path.Combine(Path.GetTempPath(), $"ashmentalstates-example-{Environment.ProcessId}.log");
            Environment.SetEnvironmentVariable("ASHMENTALSTATES_LOG", logPath);
        }
        // Starting at the current length skips what an earlier run left in a chosen log; for
        // example, a 300-byte file leaves logRead at 300.
        logRead = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;
        Console.WriteLine("mod log: " + logPath);

        // The engine's main loop and the game's UI root.
        tree = new SceneTree();
        // Makes Godot.Engine.GetMainLoop return this tree, which NativeHost uses to hook timed
        // work onto its frames.
        Godot.Engine.SetMainLoop(tree);
        // Must exist before the first Flush, which reads its child labels as notices.
        GameUI.Instance = new GameUI();

        // The loader comes up first and starts the mod; then the game loads the mod's assembly and Decs.
        bool withLoader = !args.Contains("--no-loader");
        if (withLoader) StartThroughLoader();
        _ = typeof(MentalStatesMod).Assembly;   // loaded, so the Dec parser finds the mod's dec classes
        string decs = Path.Combine(AppContext.BaseDirectory, "Decs", "AshMentalStates.xml");
        if (!File.Exists(decs)) { Console.WriteLine("the mod's Decs are missing: " + decs); return 1; }
        // Parser messages are echoed with a "[dec]" prefix.
        Dec.Parser.LoadFiles(new[] { decs }, msg => Console.WriteLine("[dec] " + msg));
        // Echoes what the mod logged while starting and while its Decs loaded.
        Flush();

        // The main menu is open for one frame (the loader notice shows there when it is needed).
        MainMenu.IsOpen = true;
        tree.RunFrame();
        MainMenu.IsOpen = false;

        BuildWorld();
        Flush();
        Console.WriteLine("ready: " + string.Join(", ", pawns.Select(p => p.Name)) + " (type help)");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A null separator array splits on whitespace, and dropping empty entries lets blank
            // lines be skipped.
            var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            // Checked before the echo, in any letter case; end of input ends the loop the same
            // way.
            if (w[0].Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
            // With piped input, each command is echoed so the output reads as a transcript.
            if (Console.IsInputRedirected) Console.WriteLine("> " + string.Join(' ', w));
            // Input mistakes print just their message; any other exception prints its type and
            // message, and the loop goes on.
            try { Run(w); }
            catch (UsageException e) { Console.WriteLine(e.Message); }
            catch (Exception e) { Console.WriteLine($"error: {e.GetType().Name}: {e.Message}"); }
            // Runs after failed commands too, so the mod's lines from a failing command still
            // show.
            Flush();
        }
        return 0;
    }

    // Kept apart so that the loader's assembly is loaded only when the loader is used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void StartThroughLoader()
    {
        RenriMex.ModLoader.Loader.Boot();
        RenriMex.ModLoader.Loader.Start(typeof(MentalStatesMod).Assembly, MentalStatesMod.ModId);
    }

    /// <summary>
    /// Builds a 40 by 40 map, makes its world the active one (NativeHost's timer reads
    /// World.Active's clock), and places seven colonists, a friendly visitor and three pieces of
    /// furniture.
    /// </summary>
    static void BuildWorld()
    {
        map = new Map(40, 40);
        world = new World(map);
        World.Active = world;

        var colonists = new (string Name, Gender Gender, float Mood, string[] Traits)[]
        {
            ("Ada", Gender.Female, 0.70f, new[] { "Optimist" }),
            ("Bram", Gender.Male, 0.45f, new[] { "Pessimist" }),
            ("Cleo", Gender.Female, 0.60f, new[] { "Undisciplined", "Emotional" }),
            ("Dov", Gender.Male, 0.55f, Array.Empty<string>()),
            ("Esme", Gender.Female, 0.80f, new[] { "Optimist" }),
            ("Finn", Gender.Male, 0.50f, new[] { "Undisciplined" }),
            ("Greta", Gender.Female, 0.40f, new[] { "Emotional", "Pessimist" }),
        };
        for (int i = 0; i < colonists.Length; i++)
        {
            var c = colonists[i];
            var h = new Human(c.Name, FactionDecOf.Player, c.Gender);
            h.Mood.BaseMood = c.Mood;
            foreach (var trait in c.Traits) h.Traits.Add(trait);
            // Four per row, two cells apart: i 0 to 3 land at x 17, 19, 21 and 23 with z 18, and i
            // 4 to 6 at z 20. For example, Finn (i 5) is at (19, 20).
            AddPawn(h, 17 + i % 4 * 2, 18 + i / 4 * 2);
        }

        // One visitor of a friendly faction.
        var traders = new FactionDec { DecName = "RiverTraders" };
        // Registered before the relationship is set, as is the raiders' faction in Raid.
        Dec.Database.Register(traders);
        world.FactionManager.SetRelationshipBothWays(FactionDecOf.Player, traders, FactionRelationship.Friendly);
        var visitor = new Human("Hugo", traders, Gender.Male) { Group = "river caravan" };
        visitor.Mood.BaseMood = 0.6f;
        AddPawn(visitor, 23, 22);

        // A chair, a table and a bed near the middle.
        var chair = new StaticEntityDec { DecName = "Chair", Label = "chair", IsSittable = true };
        var table = new StaticEntityDec { DecName = "Table", Label = "table", IsEatSurface = true };
        Dec.Database.Register(chair);
        Dec.Database.Register(table);
        AddThing(new StaticEntity(chair), 19, 22);
        AddThing(new StaticEntity(table), 20, 22);
        AddThing(new Bed(), 16, 22);
    }

    /// <summary>
    /// Spawns the pawn at a cell on the ground plane, lists it, and adds a name plate under the
    /// tree's root, keyed to the pawn for Status's tint.
    /// </summary>
    static void AddPawn(Human h, int x, int z)
    {
        map.Spawn(h, new Vector3I(x, 0, z));
        pawns.Add(h);
        var plate = new NamePlate(h);
        tree.Root.AddChild(plate);
        plates[h] = plate;
    }

    static void AddThing(StaticEntity thing, int x, int z)
    {
        map.Spawn(thing, new Vector3I(x, 0, z));
        things.Add(thing);
    }

    /// <summary>
    /// Dispatches on the first word in any case; bad or missing arguments throw UsageException.
    /// </summary>
    static void Run(string[] w)
    {
        switch (w[0].ToLowerInvariant())
        {
            case "help":
                Console.WriteLine(Help);
                break;
            // Lists the dev menu numbered from 1, the numbers that "dev N" takes.
            case "dev" when w.Length == 1:
                for (int i = 0; i < DevMenu.Commands.Count; i++)
                    Console.WriteLine($"{i + 1}. {DevMenu.Commands[i].Category}: {DevMenu.Commands[i].Label}");
                if (DevMenu.Commands.Count == 0) Console.WriteLine("the dev menu is empty");
                break;
            case "dev":
            {
                int n = Int(w, 1);
                // N is 1-based; 0, a negative number or one past the count is a usage error naming
                // the count.
                if (n < 1 || n > DevMenu.Commands.Count) throw new UsageException($"no dev command {n} (there are {DevMenu.Commands.Count})");
                var c = DevMenu.Commands[n - 1];
                Console.WriteLine($"running {c.Category}: {c.Label}");
                c.Action();
                break;
            }
            case "select":
            {
                // Every name is resolved before the selection is cleared, so an unknown name
                // throws and leaves the old selection as it was.
                var chosen = w.Skip(1).Select(Pawn).ToList();
                Selection.Clear();
                foreach (var h in chosen) Selection.Select(h);
                Console.WriteLine("selected: " + Selected());
                break;
            }
            case "mood":
                // The value is not clamped here; help gives 0 to 1 as its range.
                Pawn(Arg(w, 1)).Mood.BaseMood = Float(w, 2);
                break;
            case "food":
                Pawn(Arg(w, 1)).Needs.SetNormalizedValue(NeedDecOf.Food, Float(w, 2));
                break;
            case "raid":
                Raid(Int(w, 1));
                break;
            case "down":
                Pawn(Arg(w, 1)).Health.Down();
                break;
            case "wait":
            {
                // Each minute is 60 world ticks after rounding; for example, "wait 1.5" runs 90.
                // Zero or a negative value runs none but still prints the time.
                int ticks = (int)Math.Round(Float(w, 1) * 60);
                for (int i = 0; i < ticks; i++) world.Tick();
                // Days, then hours, minutes and seconds, as in "1.02:30:00".
                Console.WriteLine($"game time {world.Time.CurrentTime:d\\.hh\\:mm\\:ss}");
                break;
            }
            case "save":
                SaveMenu.Save();
                break;
            case "status":
                Status();
                break;
            case "alert":
            {
                // Gathered before N is read, with the same numbering Status prints from the same
                // Alerts list.
                var shown = Alerts();
                int n = Int(w, 1);
                if (n < 1 || n > shown.Count) throw new UsageException($"no alert {n} on show (there are {shown.Count})");
                shown[n - 1].OnClick();
                // Shows "-" when the camera has no position.
                Console.WriteLine($"selected: {Selected()}; camera at {CameraManager.Position?.ToString() ?? "-"}");
                break;
            }
            case "stats":
            {
                var h = Pawn(Arg(w, 1));
                foreach (var stat in StatDecOf.All)
                {
                    // Values are shown with up to two decimals in invariant culture; each readout
                    // line below is indented, with blank lines dropped.
                    Console.WriteLine($"  {stat.Label}: {h.Stats.GetValue(stat).ToString("0.##", CultureInfo.InvariantCulture)}");
                    foreach (var l in h.Stats.GetReadout(stat).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                        Console.WriteLine("      " + l.TrimEnd());
                }
                break;
            }
            default:
                throw new UsageException($"unknown command '{w[0]}' (type help)");
        }
    }

    /// <summary>
    /// Creates the hostile faction on first use, then spawns count raiders whose names and places
    /// continue from those already spawned.
    /// </summary>
    static void Raid(int count)
    {
        if (raiders == null)
        {
            raiders = new FactionDec { DecName = "Raiders" };
            Dec.Database.Register(raiders);
            world.FactionManager.SetRelationshipBothWays(FactionDecOf.Player, raiders, FactionRelationship.Hostile);
        }
        // Counts raiders off the map too, so names never repeat.
        int already = pawns.Count(p => p.Faction == raiders);
        for (int i = 0; i < count; i++)
            AddPawn(new Human($"Raider{already + i + 1}", raiders, Gender.Male), 28, 16 + (already + i) % 10 * 2);
        // Printed even when count is zero or negative and nobody spawns.
        Console.WriteLine($"{count} raider(s) at the east side of the colony");
    }

    /// <summary>
    /// Prints game time, one line per spawned agent, pawns off the map, furniture and the alerts on
    /// show. Non-human agents get "-" for tint, mood and break.
    /// </summary>
    static void Status()
    {
        Console.WriteLine($"game time {world.Time.CurrentTime:d\\.hh\\:mm\\:ss}");
        foreach (var a in map.GetSpawnedEntities<Agent>())
        {
            var h = a as Human;
            var cell = a.PositionWorld.ToMapSpace();
            // The plate's Modulate colour, or "-" for a pawn without a plate.
            string tint = h != null && plates.TryGetValue(h, out var plate) ? plate.Modulate.ToString() : "-";
            Console.WriteLine($"  {a.Name,-8} ({cell.X},{cell.Z}) {a.Faction?.DecName ?? "-"}"
                + $" | state {Mind.StateOf(a) ?? "-"} | break {(h == null ? null : MindBreaks.ActiveBreak(h)) ?? "-"}"
                + $" | {a.ActiveTask?.InfoReadoutString ?? "no task"}{(a.Health.IsDowned ? " (downed)" : "")}"
                + $" | mood {h?.Mood.CurrentMood.ToString("0.00", CultureInfo.InvariantCulture) ?? "-"}"
                + $" | food {a.Needs.GetNormalizedValue(NeedDecOf.Food).ToString("0.00", CultureInfo.InvariantCulture)}"
                + $" | tint {tint} | inspired {MindInspiration.Of(h)?.Label ?? "-"}");
        }
        var left = pawns.Where(p => !p.IsSpawned).Select(p => p.Name).ToList();
        if (left.Count > 0) Console.WriteLine("  off the map: " + string.Join(", ", left));
        // A despawned or destroyed thing shows as "gone"; otherwise its hit points are rounded to
        // whole numbers.
        Console.WriteLine("  things: " + string.Join(", ", things.Select(t => t.IsSpawned && !t.IsDestroyed
            ? $"{t.Label} {t.Health.HitPoints:0}/{t.Health.MaxHitPoints:0} hp" : $"{t.Label} gone")));
        var alerts = Alerts();
        if (alerts.Count == 0) Console.WriteLine("  alerts: none");
        // Falls back to the alert's DecName when it has no label.
        for (int i = 0; i < alerts.Count; i++) Console.WriteLine($"  alert {i + 1}. {alerts[i].Label ?? alerts[i].DecName}");
    }

    /// <summary>
    /// Every registered alert worker whose ShouldDisplay is true now, in database order; Status and
    /// the alert command share this numbering.
    /// </summary>
    static List<AlertWorker> Alerts() => Dec.Database<AlertWorker>.List.Where(a => a.ShouldDisplay()).ToList();

    static string Selected() => Selection.Entities.Count == 0 ? "nobody" : string.Join(", ", Selection.Entities.Select(e => e.ShortNameOrLabel));

    // The mod's new log lines, then the game's new notices.
    static void Flush()
    {
        if (File.Exists(logPath))
        {
            // Opened with ReadWrite and Delete sharing, so the file is read while still open for
            // writing.
            using var f = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A file shorter than the mark was truncated or replaced, so it is read from the
            // start.
            if (f.Length < logRead) logRead = 0;
            f.Seek(logRead, SeekOrigin.Begin);
            string text = new StreamReader(f).ReadToEnd();
            // The mark moves to the length after reading, so the next Flush starts at new bytes.
            logRead = f.Length;
            // Split on newlines with any trailing carriage return trimmed, so CRLF lines print
            // clean.
            foreach (var l in text.Split('\n', StringSplitOptions.RemoveEmptyEntries)) Console.WriteLine("[log] " + l.TrimEnd('\r'));
        }
        foreach (var label in GameUI.Instance.GetChildren().OfType<Label>())
            if (noticesSeen.Add(label)) Console.WriteLine("[notice] " + label.Text);
    }

    /// <summary>
    /// The first pawn whose name matches in any letter case; otherwise the error lists every pawn
    /// name.
    /// </summary>
    static Human Pawn(string name)
        => pawns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
           ?? throw new UsageException($"no pawn named '{name}' (pawns: {string.Join(", ", pawns.Select(p => p.Name))})");

    static string Arg(string[] w, int i) => i < w.Length ? w[i] : throw new UsageException($"'{w[0]}' needs more words (type help)");

    static int Int(string[] w, int i)
        => int.TryParse(Arg(w, i), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : throw new UsageException($"'{w[i]}' is not a whole number");

    static float Float(string[] w, int i)
        => float.TryParse(Arg(w, i), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : throw new UsageException($"'{w[i]}' is not a number");

    /// <summary>
    /// Marks an input mistake, which Main prints as its bare message.
    /// </summary>
    sealed class UsageException(string message) : Exception(message);
}
