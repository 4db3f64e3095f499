// Jobs 1, 3, 22 and 23: the start through the game's Decs, the loader notice, the patch guard and
// the log. Job 2 (the loader's start first) needs a process of its own: it runs the example.
using System.Diagnostics;
using System.Reflection;
using Ascent.UI;
using Ascent.Worlds;
using RenriMex.NativeKit;

namespace AshMentalStates.Tests;

public class StartTests
{
    /// <summary>
    /// Collects every type in the mod's assembly that carries a GamePatchAttribute; the patch count
    /// each route logs is checked against this list's size plus three, and each listed target must
    /// name the mod among its Harmony owners.
    /// </summary>
    private static readonly List<Type> GamePatched = typeof(MentalStatesMod).Assembly.GetTypes()
        .Where(t => t.GetCustomAttribute<GamePatchAttribute>() != null).ToList();

    [Fact]
    public void TheGameStartsTheModThroughItsDecs()
    {
        Game.Start();
        var log = Game.GameRouteLog;
        // With, say, five attributed types, the game route must log "8 patches".
        Assert.Contains($"Mental States started through the game mod loader: {GamePatched.Count + 3} patches, surface renrimex.mind/mental-state@1.", log);
        Assert.Contains("break fights stop before a save, patched through the loader's SaveStarting event.", log);
        Assert.Contains("a tantrum's smashing patched through the loader's Harmony.", log);
        Assert.Contains("name tints patched through the loader's Harmony.", log);
        // GamePatches.Target turns each attribute into the method it patches, and Harmony's patch
        // info for that method must list the mod's id as an owner.
        foreach (var t in GamePatched)
            Assert.Contains(MentalStatesMod.ModId, HarmonyLib.Harmony.GetPatchInfo(GamePatches.Target(t.GetCustomAttribute<GamePatchAttribute>())).Owners);
        // The surface must be readable at both version 1 and version 2, and only version 2 exposes
        // BreakRisk.
        Assert.True(Shared.TryRead("renrimex.mind", "mental-state", 1, out Dictionary<string, object> v1));
        Assert.True(Shared.TryRead("renrimex.mind", "mental-state", 2, out Dictionary<string, object> v2));
        Assert.False(v1.ContainsKey("BreakRisk"));
        Assert.True(v2.ContainsKey("BreakRisk"));
        Assert.Equal(19, DevMenu.Commands.Count(c => c.Category == "Mental States"));

        // The tracker's patched Update notices a state the game ended on its own.
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        ash.Mental.StartMentalState(Dec.Database<Ascent.AI.MentalStateDec>.Get("AshMind_Sulking"));
        // One run before ending the state lets the tracker see Sulking first; the run after the
        // end lets its patched Update record the change with reason "ended".
        Game.Run(1);
        ash.Mental.EndMentalState();
        Game.Run(1);
        Assert.Contains(Game.Events, e => e.Name == "MentalStateChanged" && (string)e.Data["From"] == "Sulking" && (string)e.Data["Reason"] == "ended");

        // The break tick runs every 60 game seconds: it first sees her at 61 s and reads her
        // threshold at 121 s.
        var pessimist = Game.Colonist("Pia", 10, 10);
        pessimist.Traits.Add("Pessimist");
        // The version 2 surface exposes Threshold as a function of a colonist, so the test can
        // read it directly.
        var threshold = (Func<object, double>)v2["Threshold"];
        // The two earlier one-second runs plus these 118 seconds bring the clock to 120 s, before
        // the tick that reads her threshold, so it still holds 0.35.
        Game.Run(118);
        Assert.Equal(0.35, threshold(pessimist), 3);
        // This second reaches 121 s, where the break tick reads her Pessimist trait and the
        // threshold becomes 0.40.
        Game.Run(1);
        Assert.Equal(0.40, threshold(pessimist), 3);
    }

    [Fact]
    public void TheLoaderStartFirstMakesTheGameRouteStandDown()
    {
        Game.Start();
        // In this process the game's route came first, so the loader's copy stands down.
        Assert.Contains("already started through the game mod loader; the copy loaded through the RenriMex Mod Loader stands down.", Game.LoaderRouteLog);
        // The copy that stands down logs no patch count.
        Assert.DoesNotContain("patches", Game.LoaderRouteLog);

        // The other order, in a process of its own: the example starts the mod through the loader.
        var sep = Path.DirectorySeparatorChar;
        // Swaps the tests bin folder for the example's bin folder in the same build layout, so the
        // example's Example.dll is found next to this build's output.
        var example = Path.Combine(AppContext.BaseDirectory.Replace($"{sep}tests{sep}bin{sep}", $"{sep}example{sep}bin{sep}"), "Example.dll");
        // A fresh Guid names each run's log, so runs never read each other's file.
        var log = Path.Combine(Path.GetTempPath(), $"ashmentalstates-example-{Guid.NewGuid():N}.log");
        var run = new ProcessStartInfo("dotnet", $"\"{example}\"") { RedirectStandardInput = true, RedirectStandardOutput = true };
        run.Environment["ASHMENTALSTATES_LOG"] = log;
        using (var p = Process.Start(run)!)
        {
            // Sends quit so the example exits; reading stdout to its end before waiting keeps a
            // full pipe from blocking the child, and a minute is allowed for exit.
            p.StandardInput.WriteLine("quit");
            p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60_000));
        }
        var text = File.ReadAllText(log);
        Assert.Contains($"Mental States started through the RenriMex Mod Loader: {GamePatched.Count + 3} patches", text);
        Assert.Contains("already started through the RenriMex Mod Loader; the copy loaded through the game mod loader stands down.", text);
        // Only the route that started may log a patch count, so exactly one line holds "patches,".
        Assert.Single(text.Split('\n'), l => l.Contains("patches,"));
    }

    [Fact]
    public void WithoutTheLoaderTheModStaysOffAndTheMenuShowsOneNotice()
    {
        Game.Start();
        Assert.Contains("Mental States needs the RenriMex Mod Loader, which is not running: not started this session.", Game.NoLoaderLog);
        Assert.DoesNotContain("started through", Game.NoLoaderLog);
        // The notice must not appear before the menu, and it names both mods in a single dialog
        // and a single printed line.
        Assert.Equal(0, Game.DialogsBeforeMenu);
        var dialog = Assert.Single(DialogMaker.Shown);
        Assert.Equal("RenriMex Mod Loader required", dialog.Title);
        Assert.StartsWith("Mental States and Other Mod need the RenriMex Mod Loader", dialog.Message);
        Assert.Single(Game.NoLoaderPrinted.Split('\n'), l => l.StartsWith("[RenriMex] RenriMex Mod Loader required: "));
    }

    [Fact]
    public void ThePatchGuardNamesAnotherOwnerAtStartAndOnTheFirstTick()
    {
        Game.Start();
        const string line = "Entity.Despawn is patched by tests.othermod as well as LeftPatch";
        Assert.Contains(line, Game.GameRouteLog);
        Game.NewWorld();
        Game.Run(130);
        // Splitting on the line and subtracting one counts its occurrences: one at start and one
        // on the first tick within 130 seconds.
        Assert.Equal(2, File.ReadAllText(Game.LogPath).Split(line).Length - 1);
    }

    [Fact]
    public void EveryLogLineGoesToTheLogTheEnvironmentNames()
    {
        Game.Start();
        Game.NewWorld();
        // Game.Since reads only log lines written after this mark.
        int mark = Game.Mark;
        DevMenu.Run("Report states on this map");
        Assert.Contains("0 pawn(s) in a mental state on this map", Game.Since(mark));

        // Unset, the temp folder's ashmentalstates.log takes it.
        var marker = Guid.NewGuid().ToString();
        Environment.SetEnvironmentVariable("ASHMENTALSTATES_LOG", null);
        try { MentalStatesMod.Log(marker); }
        finally { Environment.SetEnvironmentVariable("ASHMENTALSTATES_LOG", Game.LogPath); }
        // The marker is a fresh Guid, so it cannot match any text already in either file.
        Assert.Contains(marker, File.ReadAllText(Path.Combine(Path.GetTempPath(), "ashmentalstates.log")));
        Assert.DoesNotContain(marker, File.ReadAllText(Game.LogPath));
    }
}
