using System;
using System.Reflection;

namespace ExtractionTweaks
{
    public enum DropPodCondition
    {
        Vanilla,
        KillRemainingEnemies,
        AllObjectives,
    }

    // Holds the extraction pod's AnimateIn until the configured condition is met, then replays it.
    internal static class PodCondition
    {
        static DropPod heldPod;
        static MethodBase heldMethod;
        static object[] heldArgs;
        static bool replaying;
        static int left;           // bugs or objectives still in the way
        static DateTime lastDrop;  // when the bug count last dropped

        // Spawns stop while the pod waits for the last bugs.
        public static bool BlockSpawns => heldPod != null
                                          && Plugin.PodCondition.Value == DropPodCondition.KillRemainingEnemies;

        public static bool ShouldRun(DropPod pod, MethodBase original, object[] args)
        {
            var condition = Plugin.PodCondition.Value;
            // The landing pod brings the player in, so only the extraction pod is held.
            if (replaying || condition == DropPodCondition.Vanilla || !State.OutOfPod) return true;
            left = Left(condition);
            if (left == 0) return true;
            heldPod = pod;
            heldMethod = original;
            heldArgs = args;
            lastDrop = DateTime.UtcNow;
            Plugin.Logger.LogInfo($"Drop pod held ({condition}): {left} " +
                                  (condition == DropPodCondition.AllObjectives ? "secondary objectives open." : "bugs left."));
            return false;
        }

        // Checked each frame while a pod is held.
        public static void Tick()
        {
            if (heldPod == null) return;
            if (!State.Alive(heldPod))
            {
                ResetStage();
                return;
            }
            var condition = Plugin.PodCondition.Value;
            var count = condition == DropPodCondition.Vanilla ? 0 : Left(condition);
            string reason = count > 0 ? null
                : condition == DropPodCondition.Vanilla ? "condition set back to Vanilla" : $"{condition} met";
            if (reason == null && condition == DropPodCondition.KillRemainingEnemies)
            {
                var safety = Plugin.KillModeSafetySeconds.Value;
                if (count < left)
                {
                    left = count;
                    lastDrop = DateTime.UtcNow;
                    Plugin.Logger.LogInfo($"Drop pod held: {count} bugs left.");
                }
                else if (safety > 0 && DateTime.UtcNow - lastDrop >= TimeSpan.FromSeconds(safety))
                    reason = $"no kill for {safety}s (KillModeSafetySeconds)";
            }
            if (reason == null) return;
            Plugin.Logger.LogInfo($"Drop pod released: {reason}.");
            var (pod, method, args) = (heldPod, heldMethod, heldArgs);
            ResetStage();
            replaying = true;
            try { method.Invoke(pod, args); }
            finally { replaying = false; }
        }

        public static void ResetStage()
        {
            heldPod = null;
            heldMethod = null;
            heldArgs = null;
            left = 0;
        }

        // Live bugs but Lootbugs and cocoons, or secondary objectives neither done nor failed.
        static int Left(DropPodCondition condition)
        {
            if (condition == DropPodCondition.AllObjectives)
                return Array.FindAll(UnityEngine.Object.FindObjectsOfType<SecondaryObjective>(),
                    o => o.Status == EObjectiveState.Active).Length;
            return Extraction.LiveEnemies(out _).FindAll(e => e.Kind != EEnemyKind.Lootbug && e.Kind != EEnemyKind.Cocoon).Count;
        }
    }
}
