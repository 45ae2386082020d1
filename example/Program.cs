// Plays the host's part through the stand-ins in stubs/: the loader's (creates the plug-in and
// calls Load) and the game's (runs frames and, between them, carries out the commands typed on
// standard input, one a line). The plug-in's own log lines tell what it did.
using System.Collections.Concurrent;
using BepInEx;
using DRS.UI;
using ExtractionTweaks;
using UnityEngine;
using Object = UnityEngine.Object;

const string usage = "Commands: stage, drip, wave, lootbug, cocoon, kill N, objective, secondary, done N, fail N, board, status, quit";
// The first argument, if given, names the game folder. Paths.ConfigPath must be set before the
// Plugin is built, because the BasePlugin constructor reads it to place the config file.
if (args.Length > 0) Paths.ConfigPath = Path.GetFullPath(Path.Combine(args[0], "BepInEx", "config"));
new Plugin().Load();

// Standard input is read on a background thread so frames keep running while nothing is typed.
// CompleteAdding at end of input lets the loop stop once the queue has drained.
var commands = new BlockingCollection<string>();
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;) commands.Add(line);
    commands.CompleteAdding();
}) { IsBackground = true }.Start();

DropPod pod = null;
EnemySpawner spawner = null;
Player player = null;
UIDropPodCountdown countdown = null;
while (true)
{
    Object.RunFrame();
    // Waits up to 16 ms for a line, so an idle loop runs about one frame per 16 ms. A command
    // always runs after a frame and before the next one.
    if (commands.TryTake(out var line, 16))
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // quit is matched here rather than in Run, because only the loop itself can break out.
        if (words is ["quit"]) break;
        // Any exception in a command prints the usage instead of ending the program. Examples are
        // a missing or non-numeric N, an objective index out of range, or any command but stage
        // before stage has filled the still-null fields.
        try { Run(words); }
        catch (Exception) { Console.WriteLine(usage); }
    }
    else if (commands.IsCompleted) break;
}

void Run(string[] words)
{
    switch (words[0])
    {
        // Follows a level start in order: new level, stage-begin event, the level's objects, then
        // the landing pod and the player leaving it.
        case "stage":
            Object.LoadLevel();
            CoreGameEvents.TriggerStageBegin();
            pod = new GameObject("DropPod").AddComponent<DropPod>();
            spawner = new GameObject("EnemySpawner").AddComponent<EnemySpawner>();
            player = new GameObject("Player").AddComponent<Player>();
            countdown = new GameObject("HUD").AddComponent<UIDropPodCountdown>();
            pod.AnimateIn();
            player.OnExitDropPod();
            break;
        case "drip": spawner.SpawnDrip(); break;
        case "wave": spawner.SpawnWave(); break;
        case "lootbug": spawner.Spawn(EEnemyKind.Lootbug); break;
        case "cocoon": spawner.Spawn(EEnemyKind.Cocoon); break;
        case "kill":
            // ToList fixes the chosen bugs before any of them is hit. With five live bugs, kill 3
            // hits the first three, and kill 9 hits all five because Take stops at the end.
            foreach (var enemy in spawner.enemies.Where(e => !e.IsDead).Take(int.Parse(words[1])).ToList())
                enemy.TakeDamage(1000000, false, EDamageType.Blunt, false, EDamageSource.Player, player, false);
            break;
        case "objective": pod.AnimateIn(); break;
        case "secondary": new GameObject("Objective").AddComponent<SecondaryObjective>(); break;
        // N counts from 1, so done 1 marks element 0 of what FindObjectsOfType returns.
        case "done": Object.FindObjectsOfType<SecondaryObjective>()[int.Parse(words[1]) - 1].Status = EObjectiveState.Done; break;
        case "fail": Object.FindObjectsOfType<SecondaryObjective>()[int.Parse(words[1]) - 1].Status = EObjectiveState.Failed; break;
        case "board": CoreGameEvents.TriggerPlayerEnteredDropPod(); break;
        case "status":
            var live = spawner.enemies.Where(e => !e.IsDead).ToList();
            // Every EEnemyKind is listed with its live count, including kinds with zero.
            Console.WriteLine($"Bugs: {string.Join(", ", Enum.GetValues<EEnemyKind>().Select(k => $"{k} {live.Count(e => e.Kind == k)}"))}; " +
                              $"pod timer {pod.secondsToTimeOut}s; pod landed: {pod.Landed}; countdown shown: {countdown.IsShown}");
            break;
        default: Console.WriteLine(usage); break;
    }
}
