/*
 * Changes the game's extraction phase through BepInEx on IL2CPP. Load binds the settings, applies
 * the Harmony patches, starts a watcher on the config file and creates a hidden ExtractionRunner,
 * whose Update drives ConfigReload.Tick and PodCondition.Tick on the main thread. Patches on stage
 * events reset the shared static State, set the pod's timeout, and call OnCountdownStarted once
 * per stage, which may kill every enemy. Spawn prefixes read Extraction.BlockSpawns to skip
 * SpawnDrip and SpawnWave. Settings are read through ConfigEntry.Value when they are used, so a
 * reload takes effect at the next check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using DRS.UI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace ExtractionTweaks
{
    // Watches the BepInEx config file; when it changes (your text editor saving),
    // reloads it. BepInEx doesn't reread the file when it changes, so a small watcher does.
    internal static class ConfigReload
    {
        /// <summary>
        /// Set by Start. Tick reloads this instance, which holds the entries that Load bound.
        /// </summary>
        static ConfigFile config;
        /// <summary>
        /// Held in a static field so the watcher stays referenced while its events are enabled.
        /// </summary>
        static FileSystemWatcher watcher;
        /// <summary>
        /// Written from the watcher's background thread and read by Tick on the main thread.
        /// Volatile makes each change visible across those threads.
        /// </summary>
        static volatile bool pending;
        static DateTime dueAt;

        public static void Start(ConfigFile cfg)
        {
            config = cfg;
            try
            {
                // Watches only this one file name in its directory. Created and Renamed are
                // handled as well as Changed, so a save that replaces the file is also seen.
                watcher = new FileSystemWatcher(Path.GetDirectoryName(cfg.ConfigFilePath), Path.GetFileName(cfg.ConfigFilePath))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                watcher.Changed += (_, _) => Queue();
                watcher.Created += (_, _) => Queue();
                watcher.Renamed += (_, _) => Queue();
                // Events start only after this line. If building the watcher throws, the plugin
                // still loads, just without live reload.
                watcher.EnableRaisingEvents = true;
                Plugin.Logger.LogInfo("Watching config file for live changes.");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Live config reload unavailable: {e.Message}");
            }
        }

        // Editors write a file as several events; wait a moment so the reload
        // doesn't read a half-written file.
        static void Queue()
        {
            // Each event pushes the deadline back. Events at 0 ms and 100 ms give deadlines of 300
            // ms and then 400 ms, so Tick reloads once, at or after 400 ms. The deadline is
            // written before the volatile flag, and Tick reads the flag first.
            dueAt = DateTime.UtcNow.AddMilliseconds(300);
            pending = true;
        }

        // Checked once a frame on Unity's main thread (ConfigFile isn't thread-safe,
        // and the watcher runs on a background thread).
        public static void Tick()
        {
            // Clearing the flag before the reload means an event that arrives during Reload queues
            // a new reload rather than being lost.
            if (!pending || DateTime.UtcNow < dueAt) return;
            pending = false;
            try
            {
                config.Reload();
                Plugin.Logger.LogInfo($"Config reloaded. KillAll = {Plugin.KillAllOnExtraction.Value}, " +
                                      $"SpawnsInCountdown = {Plugin.AllowSpawnsDuringCountdown.Value}, " +
                                      $"PodTimer = {Plugin.DropPodTimerSeconds.Value}s, " +
                                      $"PodCondition = {Plugin.PodCondition.Value}");
            }
            catch (Exception e)
            {
                // re-queue briefly in case the editor is still mid-save
                Plugin.Logger.LogError($"Config reload failed (file mid-save?): {e.Message}");
                // Retries about a second later, and keeps retrying each second while Reload keeps
                // throwing.
                pending = true;
                dueAt = DateTime.UtcNow.AddSeconds(1);
            }
        }
    }

    // To change the settings without restarting:
    // Edit BepInEx/config/brabetro.drgs.extractiontweaks.cfg.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Also passed as the Harmony id. BepInEx names the config file after the plugin GUID.
        /// </summary>
        public const string Guid = "brabetro.drgs.extractiontweaks";
        public const string Name = "Extraction Tweaks";
        public const string Version = "1.2.2";

        internal static ManualLogSource Logger;

        internal static ConfigEntry<bool> KillAllOnExtraction;
        internal static ConfigEntry<int> DropPodTimerSeconds;
        internal static ConfigEntry<bool> AllowSpawnsDuringCountdown;
        internal static ConfigEntry<DropPodCondition> PodCondition;
        internal static ConfigEntry<int> KillModeSafetySeconds;

        // Copies settings from an older config file name when the current file is missing or empty.
        void MigrateOldConfig(params string[] oldNames)
        {
            try
            {
                // Acts only when the current file is missing or zero-length, so a non-empty config
                // is never replaced. The first old name that exists wins. Reload loads the copied
                // values before Load's Bind calls run.
                var newPath = Config.ConfigFilePath;
                if (File.Exists(newPath) && new FileInfo(newPath).Length > 0) return;
                foreach (var name in oldNames)
                {
                    var oldPath = Path.Combine(Paths.ConfigPath, name);
                    if (File.Exists(oldPath))
                    {
                        File.Copy(oldPath, newPath, overwrite: true);
                        Config.Reload();
                        Log.LogInfo($"Settings copied from the old {name}. You can delete that file.");
                        return;
                    }
                }
            }
            catch (Exception e) { Log.LogWarning($"Couldn't copy old settings: {e.Message}"); }
        }

        public override void Load()
        {
            Logger = Log;
            // Must run before the Bind calls, so the entries pick up the migrated values instead
            // of writing defaults.
            MigrateOldConfig("sytatia.drgs.extractiontweaks.cfg");

            KillAllOnExtraction = Config.Bind("Extraction", "KillAllBugsWhenPodLands", false,
                "Kill every enemy on the level the moment the extraction countdown starts.");
            AllowSpawnsDuringCountdown = Config.Bind("Extraction", "AllowSpawnsDuringCountdown", false,
                "false = no new bugs spawn while the extraction countdown is running. true = vanilla spawning.");
            // The range limits the value to 0–3600. A value of 0 makes ApplyPodTimer leave the pod
            // untouched.
            DropPodTimerSeconds = Config.Bind("Extraction", "DropPodTimerSeconds", 180,
                new ConfigDescription(
                    "How long the extraction pod waits for you, in seconds (vanilla is 30). Set to 0 to leave the game's value alone.",
                    new AcceptableValueRange<int>(0, 3600)));

            PodCondition = Config.Bind("Drop Pod Condition", "DropPodCondition",
                DropPodCondition.Vanilla,
                "When the extraction pod is called.\n" +
                "Vanilla = when the main objective is done.\n" +
                "KillRemainingEnemies = main objective done, then spawns stop and you must kill every remaining bug (Lootbugs and cocoons don't count).\n" +
                "AllObjectives = the main objective AND every secondary objective must be done (failed secondaries count as done).");
            KillModeSafetySeconds = Config.Bind("Drop Pod Condition", "KillModeSafetySeconds", 0,
                new ConfigDescription(
                    "KillRemainingEnemies only: if the bug count doesn't drop for this many seconds (e.g. a bug stuck in a wall), the pod comes anyway. 0 = never.",
                    new AcceptableValueRange<int>(0, 600)));

            // CreateAndPatchAll applies the attributed methods in Patches. PodHoldPatch is applied
            // separately, and its targets come from its TargetMethods.
            var harmony = Harmony.CreateAndPatchAll(typeof(Patches), Guid);
            harmony.CreateClassProcessor(typeof(PodHoldPatch)).Patch();

            // Started after every entry is bound, because Tick's log line reads the bound entries.
            ConfigReload.Start(Config);
            ExtractionRunner.Init();
            Logger.LogInfo($"{Name} {Version} loaded. KillAll = {KillAllOnExtraction.Value}, SpawnsInCountdown = {AllowSpawnsDuringCountdown.Value}, PodTimer = {DropPodTimerSeconds.Value}s, PodCondition = {PodCondition.Value}");
        }
    }

    // Every frame there's no event to hang a check on, so the drop-pod condition
    // and config reload are checked from here — on Unity's main thread.
    public class ExtractionRunner : MonoBehaviour
    {
        /// <summary>
        /// IL2CPP-injected types need this pointer constructor so the runtime can wrap native
        /// instances.
        /// </summary>
        public ExtractionRunner(IntPtr ptr) : base(ptr) { }

        public static void Init()
        {
            try
            {
                // The type must be registered with the IL2CPP runtime before AddComponent can
                // create it. DontDestroyOnLoad keeps the runner alive across scene loads. If any
                // step throws, nothing ticks, so neither live reload nor the pod condition runs.
                ClassInjector.RegisterTypeInIl2Cpp<ExtractionRunner>();
                var go = new GameObject("ExtractionTweaks.Runner");
                DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                go.AddComponent<ExtractionRunner>();
            }
            catch (Exception e) { Plugin.Logger.LogError($"Runner setup failed (live config off): {e}"); }
        }

        /// <summary>
        /// ConfigReload.Tick catches its own errors. A PodCondition failure is caught here, so it
        /// is logged each frame it happens and the next frame still runs.
        /// </summary>
        void Update()
        {
            ConfigReload.Tick();
            try { PodCondition.Tick(); }
            catch (Exception e) { Plugin.Logger.LogError($"Drop pod condition: {e}"); }
        }
    }

    // Small helpers for "is this object still alive" and "give me the player"
    // without initialising wrapper objects that may already be gone.
    internal static class State
    {
        /// <summary>
        /// Cached references that can outlive their Unity objects. They are checked with Alive
        /// before every reuse.
        /// </summary>
        public static Player Player;
        public static EnemySpawner EnemySpawner;

        public static bool OutOfPod;      // true after the player leaves the drop pod
        public static bool ExtractionLanded; // guards the one-time extraction trigger

        /// <summary>
        /// Called when a stage begins, when the player leaves the landing pod, and when the player
        /// boards the pod. Each of these starts the flags and the pod condition fresh.
        /// </summary>
        public static void ResetStage()
        {
            OutOfPod = false;
            ExtractionLanded = false;
            PodCondition.ResetStage();
        }

        public static bool Alive(UnityEngine.Object o)
        {
            // The null check covers the managed reference and WasCollected covers a wrapper whose
            // native object is gone. Both run before Unity's truth test for destroyed objects.
            return o != null && !o.WasCollected && (bool)o;
        }

        /// <summary>
        /// Returns the cached player while it is alive. Otherwise it searches the scene once and
        /// gives null if nothing is found or the search throws.
        /// </summary>
        public static Player GetPlayer()
        {
            if (Alive(Player)) return Player;
            try { Player = UnityEngine.Object.FindObjectOfType<Player>(); }
            catch { Player = null; }
            return Alive(Player) ? Player : null;
        }
    }

    internal static class Extraction
    {
        // Shrinks the pod's own countdown to the configured value, in place
        // (secondsToTimeOut is a plain int on DropPod).
        static bool loggedOriginalTimer;
        /// <summary>
        /// True only while Kill deals its damage. The finally block clears it even if the calls
        /// throw.
        /// </summary>
        internal static bool InternalDamage;

        /// <summary>
        /// With a setting of 180 and a pod default of 30, the first call logs "30s -&gt; 180s" and
        /// each call writes 180. The log appears once per game session. Awake and StageBegin may
        /// both write the same value.
        /// </summary>
        public static void ApplyPodTimer(DropPod pod)
        {
            var seconds = Plugin.DropPodTimerSeconds.Value;
            if (seconds <= 0 || !State.Alive(pod)) return;
            if (!loggedOriginalTimer)
            {
                Plugin.Logger.LogInfo($"Drop pod timer: game default {pod.secondsToTimeOut}s -> {seconds}s");
                loggedOriginalTimer = true;
            }
            pod.secondsToTimeOut = seconds;
        }

        /// <summary>
        /// Both the landing hook and the countdown UI hook call this. ExtractionLanded makes every
        /// later call a no-op until ResetStage.
        /// </summary>
        public static void OnCountdownStarted(string source)
        {
            if (State.ExtractionLanded) return;
            State.ExtractionLanded = true;
            State.OutOfPod = true;
            Plugin.Logger.LogInfo($"Extraction countdown started ({source}).");

            if (Plugin.KillAllOnExtraction.Value) KillAllEnemies("extraction");
        }

        // ------------------------------------------------------------------
        // Enemy tracking / kill all
        // ------------------------------------------------------------------
        public static EnemySpawner GetEnemySpawner()
        {
            if (State.Alive(State.EnemySpawner)) return State.EnemySpawner;
            try { State.EnemySpawner = UnityEngine.Object.FindObjectOfType<EnemySpawner>(); }
            catch { State.EnemySpawner = null; }
            return State.Alive(State.EnemySpawner) ? State.EnemySpawner : null;
        }

        /// <summary>
        /// Uses the spawner's enemies list when it has entries, and otherwise falls back to a
        /// scene-wide search. "from" records which source was used. If listing throws partway, the
        /// enemies added before the error are kept.
        /// </summary>
        public static List<Enemy> LiveEnemies(out string from)
        {
            var list = new List<Enemy>();
            from = "none";
            try
            {
                var spawnerList = GetEnemySpawner()?.enemies;
                if (spawnerList != null && spawnerList.Count > 0)
                {
                    for (int i = 0; i < spawnerList.Count; i++) list.Add(spawnerList[i]);
                    from = "spawner list";
                }
                else
                {
                    foreach (var e in UnityEngine.Object.FindObjectsOfType<Enemy>()) list.Add(e);
                    from = "scene search";
                }
            }
            catch (Exception e) { Plugin.Logger.LogError($"Couldn't list enemies: {e}"); }
            // Applies to both sources. Destroyed, already dead and inactive enemies are dropped.
            list.RemoveAll(e => !State.Alive(e) || e.IsDead || !e.gameObject.activeInHierarchy);
            return list;
        }

        // Damage that is sure to kill, taking the enemy's damage-taken modifier into account.
        public static long LethalDamage(Enemy enemy)
        {
            try
            {
                // With 500 HP and a modifier of 0.5, the damage is 500/0.5 = 1000, times 1.2 =
                // 1200, plus 1 = 1201. A modifier below 0.2 or above 5, or one that can't be read,
                // counts as 1.0. If reading HP throws, 1,000,000 is used instead.
                double hp = enemy.CurrentHP;
                double taken = 1.0;
                try { taken = enemy.DamageTakenMod.Value; } catch { }
                if (taken < 0.2 || taken > 5) taken = 1.0;
                return (long)Math.Ceiling(hp / taken * 1.2) + 1;   // a fifth more than needed
            }
            catch { return 1000000L; }
        }

        public static bool Kill(Enemy enemy)
        {
            // Applies damage first. If the enemy survives, Die is called with the same amount. The
            // result is whether the enemy ends up dead.
            if (!State.Alive(enemy) || enemy.IsDead) return false;
            InternalDamage = true;
            try
            {
                long dmg = LethalDamage(enemy);
                enemy.TakeDamage(dmg, false, EDamageType.Blunt, false, EDamageSource.Environment, null, false);
                if (!enemy.IsDead) enemy.Die(EDamageType.Blunt, dmg, false);
            }
            finally { InternalDamage = false; }
            return enemy.IsDead;
        }

        // Only the first exception is logged; every failure is counted.
        public static void KillAllEnemies(string reason = "extraction")
        {
            // The list is a fresh copy, so deaths during the loop don't change what is iterated.
            var list = LiveEnemies(out var from);
            int killed = 0, failed = 0, thrown = 0;
            foreach (var e in list)
            {
                // "failed" counts both enemies that threw and enemies that survived. "thrown" only
                // decides whether to log the exception.
                try { if (Kill(e)) killed++; else failed++; }
                catch (Exception ex) { failed++; if (thrown++ == 0) Plugin.Logger.LogError($"Kill failed: {ex}"); }
            }
            Plugin.Logger.LogInfo($"Kill all [{reason}] ({from}): {list.Count} found, {killed} killed, {failed} survived/failed");
        }

        // Checked by the drip and wave spawn patches.
        public static bool BlockSpawns => (State.ExtractionLanded && !Plugin.AllowSpawnsDuringCountdown.Value)
                                          || PodCondition.BlockSpawns;
    }

    // Lets the drop-pod condition decide whether the pod's AnimateIn runs.
    [HarmonyPatch]
    internal static class PodHoldPatch
    {
        /// <summary>
        /// Yields every public instance overload named AnimateIn, so each one gets the prefix.
        /// </summary>
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var m in typeof(DropPod).GetMethods(
                         System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                if (m.Name == "AnimateIn") yield return m;
        }

        /// <summary>
        /// Returning false skips AnimateIn. If the condition throws, true lets the game's own
        /// behaviour run.
        /// </summary>
        static bool Prefix(DropPod __instance, System.Reflection.MethodBase __originalMethod, object[] __args)
        {
            try { return PodCondition.ShouldRun(__instance, __originalMethod, __args); }
            catch (Exception e) { Plugin.Logger.LogError($"Drop pod condition: {e}"); return true; }
        }
    }

    internal static class Patches
    {
        // Runs for every drop pod.
        [HarmonyPatch(typeof(DropPod), "Awake")]
        [HarmonyPrefix]
        static void DropPodAwake(DropPod __instance)
        {
            // As a prefix, this sets the timeout before DropPod's own Awake runs.
            try { Extraction.ApplyPodTimer(__instance); }
            catch (Exception e) { Plugin.Logger.LogError($"Pod timer failed: {e}"); }
        }

        // Fresh level: forget the old run's state, and re-set the timer on the new
        // level's pod (it may already exist).
        [HarmonyPatch(typeof(CoreGameEvents), "TriggerStageBegin")]
        [HarmonyPostfix]
        static void StageBegin()
        {
            State.ResetStage();
            // FindObjectOfType may find no pod. ApplyPodTimer's Alive check then returns without
            // changing anything.
            try { Extraction.ApplyPodTimer(UnityEngine.Object.FindObjectOfType<DropPod>()); }
            catch (Exception e) { Plugin.Logger.LogError($"Pod timer failed: {e}"); }
        }

        // The drop pod deploys the player — that's the stage starting.
        [HarmonyPatch(typeof(Player), "OnExitDropPod")]
        [HarmonyPostfix]
        static void PlayerExitDropPod(Player __instance)
        {
            // Caches the player so GetPlayer can skip a scene search.
            State.Player = __instance;
            State.ResetStage();
            // Set after ResetStage, because ResetStage clears it.
            State.OutOfPod = true;
            Plugin.Logger.LogInfo("Stage started (left landing pod).");
        }

        // Boarding the pod ends the stage's state.
        [HarmonyPatch(typeof(CoreGameEvents), "TriggerPlayerEnteredDropPod")]
        [HarmonyPostfix]
        static void PlayerEnteredDropPod()
        {
            State.ResetStage();
        }

        // Pod animation finished.
        [HarmonyPatch(typeof(CoreGameEvents), "TriggerDropPodLanded")]
        [HarmonyPostfix]
        static void DropPodLanded()
        {
            Plugin.Logger.LogInfo($"Drop pod landed (out of pod: {State.OutOfPod}).");
            // Until the player has left the landing pod, OutOfPod is false, so a landing in that
            // state does not start the countdown.
            if (!State.OutOfPod) return;
            Safe(() => Extraction.OnCountdownStarted("pod landed"));
        }

        // The countdown UI shows — the cleanest "extraction has started" point.
        [HarmonyPatch(typeof(UIDropPodCountdown), "Show")]
        [HarmonyPostfix]
        static void CountdownShown()
        {
            Safe(() => Extraction.OnCountdownStarted("countdown shown"));
        }

        // Only the two methods that SPAWN new bugs.
        [HarmonyPatch(typeof(EnemySpawner), "SpawnDrip")]
        [HarmonyPrefix]
        static bool BlockDrip(EnemySpawner __instance)
        {
            // Caches the live spawner so GetEnemySpawner and LiveEnemies can use its list without
            // searching.
            State.EnemySpawner = __instance;
            // Returning false makes Harmony skip the game's spawn method for this call.
            return !Extraction.BlockSpawns;
        }

        [HarmonyPatch(typeof(EnemySpawner), "SpawnWave")]
        [HarmonyPrefix]
        static bool BlockWave()
        {
            return !Extraction.BlockSpawns;
        }

        /// <summary>
        /// Keeps an exception from a hook out of the patched game method and logs it instead.
        /// </summary>
        static void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Plugin.Logger.LogError(e.ToString()); }
        }
    }
}
