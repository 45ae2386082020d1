/*
 * Tests the ExtractionTweaks plug-in end to end. The static constructor prepares a temporary
 * config folder, loads the plug-in once and keeps the file that Load wrote. Each test then edits
 * or reloads that file, runs frames, stages a level through the stubs, and asserts on game state
 * or on the captured log text. All tests share the plug-in, its config file and the console
 * writer, so parallel runs are turned off. For the same reason, each test sets every setting it
 * depends on instead of relying on defaults.
 */
using System.Text.RegularExpressions;
using BepInEx;
using DRS.UI;
using ExtractionTweaks;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in is loaded once, as the loader does it (Harmony patches are process-wide); the tests
// then play the game's part through the stand-ins in stubs/ and read the plug-in's log lines.
public class ExtractionTweaksTests
{
    /// <summary>
    /// Every Console line, the plug-in's log included, is captured here, and tests search its text.
    /// </summary>
    static readonly StringWriter log = new();
    static readonly Plugin plugin;
    static readonly string loadedFile;

    static ExtractionTweaksTests()
    {
        // The fresh temporary folder must be set before the Plugin is constructed, since that is
        // when the config path is fixed.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        // An empty current file beside an old one: the old settings are copied.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), "");
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "sytatia.drgs.extractiontweaks.cfg"),
            "[Extraction]\nDropPodTimerSeconds = 90\n");
        Console.SetOut(log);
        plugin = new Plugin();
        plugin.Load();
        // Read right after Load, before any test edits the file.
        loadedFile = File.ReadAllText(plugin.Config.ConfigFilePath);
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so this clears the shared log before every test.
    /// </summary>
    public ExtractionTweaksTests() => log.GetStringBuilder().Clear();

    // A user's edit of the config file.
    static void Edit(string key, string value)
    {
        var path = plugin.Config.ConfigFilePath;
        // (?m) makes ^ and $ match at each line, so only the line starting with the key is
        // rewritten, for example to KillModeSafetySeconds = 7. The file is written but not
        // reloaded.
        File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), $"(?m)^{key} = .*$", $"{key} = {value}"));
    }

    static void Set(string key, string value)
    {
        Edit(key, value);
        // Reloading right away applies the new value without waiting for frames.
        plugin.Config.Reload();
    }

    static void RunUntil(Func<bool> done)
    {
        // Runs a frame every 10 ms until done holds or 5 seconds pass. The final assert fails the
        // test on a timeout.
        for (var start = DateTime.UtcNow; !done() && DateTime.UtcNow - start < TimeSpan.FromSeconds(5); Thread.Sleep(10))
            Object.RunFrame();
        Assert.True(done());
    }

    // The game's start of a level: stage begin, the level's objects and a wave of bugs, the
    // landing pod, then the player out of it.
    static (DropPod pod, EnemySpawner spawner) Stage()
    {
        Object.LoadLevel();
        CoreGameEvents.TriggerStageBegin();
        var pod = new GameObject("DropPod").AddComponent<DropPod>();
        var spawner = new GameObject("EnemySpawner").AddComponent<EnemySpawner>();
        var player = new GameObject("Player").AddComponent<Player>();
        new GameObject("HUD").AddComponent<UIDropPodCountdown>();
        spawner.SpawnWave();
        pod.AnimateIn();
        player.OnExitDropPod();
        return (pod, spawner);
    }

    [Fact]
    public void LoadingBindsTheSettingsAndCopiesTheOldFile()
    {
        foreach (var key in new[] { "KillAllBugsWhenPodLands", "AllowSpawnsDuringCountdown", "DropPodCondition", "KillModeSafetySeconds" })
            Assert.Contains($"\n{key} = ", loadedFile);
        // The 90 carried over from the old file shows its values were copied into the empty
        // current file.
        Assert.Contains("\nDropPodTimerSeconds = 90", loadedFile);
    }

    [Fact]
    public void AnEditedFileIsReloadedAndAFailedReloadRetried()
    {
        // The runner that ticks the reload outlives a new level.
        Object.LoadLevel();
        // Only Edit is used here, so the plug-in must notice the changed file by itself while
        // frames run.
        Edit("KillModeSafetySeconds", "7");
        RunUntil(() => Plugin.KillModeSafetySeconds.Value == 7);
        // seven is not an int, so the reload throws. Two or more failure lines show the plug-in
        // kept retrying after the first failure.
        Edit("KillModeSafetySeconds", "seven");
        RunUntil(() => Regex.Matches(log.ToString(), "Config reload failed").Count >= 2);
        // A valid value after the failures must still be picked up.
        Edit("KillModeSafetySeconds", "0");
        RunUntil(() => Plugin.KillModeSafetySeconds.Value == 0);
    }

    [Fact]
    public void PodTimerIsSetOnAwakeAndAtStageBeginUnlessZero()
    {
        Object.LoadLevel();
        Set("DropPodTimerSeconds", "120");
        var pod = new GameObject("DropPod").AddComponent<DropPod>();
        // 120 is applied when the pod is created. Later, 60 is applied to the existing pod when
        // stage begins.
        Assert.Equal(120, pod.secondsToTimeOut);
        Set("DropPodTimerSeconds", "60");
        CoreGameEvents.TriggerStageBegin();
        Assert.Equal(60, pod.secondsToTimeOut);
        Set("DropPodTimerSeconds", "0");
        // With 0, the plug-in leaves the timer alone, so a new pod shows 30.
        Assert.Equal(30, new GameObject("DropPod").AddComponent<DropPod>().secondsToTimeOut);
    }

    [Fact]
    public void KillAllWhenTheExtractionPodLandsOrTheCountdownShows()
    {
        Set("KillAllBugsWhenPodLands", "True");
        Set("DropPodCondition", "Vanilla");
        var (pod, spawner) = Stage();
        Assert.DoesNotContain(spawner.enemies, e => e.IsDead);
        // Halving the first bug's damage taken checks that the lethal damage allows for the
        // modifier.
        spawner.enemies[0].DamageTakenMod.Value = 0.5f;
        pod.AnimateIn();
        Assert.Contains("Extraction countdown started (pod landed)", log.ToString());
        // Killed by the damage alone, not by Die's fallback.
        Assert.All(spawner.enemies, e => Assert.True(e.CurrentHP <= 0));

        spawner = Stage().spawner;
        // Second case: the countdown shows without the pod being brought in again, and that alone
        // must kill the bugs.
        Object.FindObjectOfType<UIDropPodCountdown>().Show();
        Assert.All(spawner.enemies, e => Assert.True(e.IsDead));
    }

    [Fact]
    public void LethalDamageTakesAnOddModifierAsOne()
    {
        var enemy = new GameObject("Enemy").AddComponent<Enemy>();
        enemy.DamageTakenMod.Value = 0f;
        // Per the test name, a modifier of 0 counts as 1.
        Assert.Equal(121, Extraction.LethalDamage(enemy));
    }

    [Fact]
    public void NoSpawnsDuringTheCountdownUnlessAllowed()
    {
        Set("DropPodCondition", "Vanilla");
        Set("AllowSpawnsDuringCountdown", "False");
        var (pod, spawner) = Stage();
        pod.AnimateIn();
        // Counted after the pod has come in, so any further spawn would raise this count.
        var count = spawner.enemies.Count;
        spawner.SpawnDrip();
        spawner.SpawnWave();
        Assert.Equal(count, spawner.enemies.Count);
        Set("AllowSpawnsDuringCountdown", "True");
        // Once spawns are allowed again, a single drip adds exactly one bug.
        spawner.SpawnDrip();
        Assert.Equal(count + 1, spawner.enemies.Count);
    }

    [Fact]
    public void StageBeginAndBoardingResetTheRun()
    {
        Set("DropPodCondition", "Vanilla");
        Set("AllowSpawnsDuringCountdown", "False");
        foreach (var reset in new Action[] { CoreGameEvents.TriggerStageBegin, CoreGameEvents.TriggerPlayerEnteredDropPod })
        {
            var (pod, spawner) = Stage();
            pod.AnimateIn();
            // Either event must end the countdown state, since a drip then spawns again even
            // though spawns are still disallowed.
            reset();
            var count = spawner.enemies.Count;
            spawner.SpawnDrip();
            Assert.Equal(count + 1, spawner.enemies.Count);
        }
    }

    [Fact]
    public void KillRemainingEnemiesHoldsThePodAndSpawnsUntilTheLastBugDies()
    {
        Set("KillModeSafetySeconds", "0");
        Set("DropPodCondition", "KillRemainingEnemies");
        var (pod, spawner) = Stage();
        Assert.Contains("out of pod: False", log.ToString());
        var bugs = spawner.enemies.ToList();
        spawner.Spawn(EEnemyKind.Lootbug);
        spawner.Spawn(EEnemyKind.Cocoon);
        pod.AnimateIn();
        spawner.SpawnDrip();
        // The drip after the pod's call adds nothing, so the count is the wave plus the lootbug
        // and cocoon.
        Assert.Equal(bugs.Count + 2, spawner.enemies.Count);
        // Every wave bug but the first dies. The lootbug and cocoon stay alive, yet the log
        // reports 1 left, so those two kinds are not counted.
        bugs.Skip(1).ToList().ForEach(e => e.Die(EDamageType.Blunt, 0, false));
        Object.RunFrame();
        Assert.Contains("1 bugs left", log.ToString());
        Assert.False(pod.Landed);
        bugs[0].Die(EDamageType.Blunt, 0, false);
        // The remaining count is checked on a frame, so the pod lands only after RunFrame.
        Object.RunFrame();
        Assert.True(pod.Landed);
    }

    [Fact]
    public void KillModeSafetySecondsBringsThePodWhenNoBugDies()
    {
        Set("DropPodCondition", "KillRemainingEnemies");
        Set("KillModeSafetySeconds", "1");
        var pod = Stage().pod;
        pod.AnimateIn();
        // One immediate frame is far shorter than the 1 s, so the pod is still held. RunUntil then
        // waits for the safety time to pass.
        Object.RunFrame();
        Assert.False(pod.Landed);
        RunUntil(() => pod.Landed);
    }

    [Fact]
    public void AllObjectivesHoldsThePodUntilEverySecondaryIsDoneOrFailed()
    {
        Set("DropPodCondition", "AllObjectives");
        var pod = Stage().pod;
        var first = new GameObject("Objective").AddComponent<SecondaryObjective>();
        var second = new GameObject("Objective").AddComponent<SecondaryObjective>();
        pod.AnimateIn();
        // One Done objective is not enough while the other is still open. Failed counts as
        // finished, just as Done does.
        first.Status = EObjectiveState.Done;
        Object.RunFrame();
        Assert.False(pod.Landed);
        second.Status = EObjectiveState.Failed;
        Object.RunFrame();
        Assert.True(pod.Landed);
    }

    [Fact]
    public void SettingVanillaReleasesAHeldPod()
    {
        Set("DropPodCondition", "AllObjectives");
        var pod = Stage().pod;
        new GameObject("Objective").AddComponent<SecondaryObjective>();
        pod.AnimateIn();
        // A reload that switches to Vanilla is enough to land a pod held for an open objective on
        // the next frame.
        Set("DropPodCondition", "Vanilla");
        Object.RunFrame();
        Assert.True(pod.Landed);
    }
}
