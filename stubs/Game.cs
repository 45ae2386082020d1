// Stand-in for the game's classes that the plug-in patches and reads, with just enough of the
// game's behaviour for its jobs to run. The patched methods aren't inlined, so their patches run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DRS.UI;
using UnityEngine;

public enum EDamageType { Blunt }

public enum EDamageSource { Environment, Player }

public enum EEnemyKind { Bug, Lootbug, Cocoon }

public enum EObjectiveState { Active, Done, Failed }

public class Stat
{
    public float Value = 1f;
}

public class Enemy : MonoBehaviour
{
    public Enemy(IntPtr ptr) : base(ptr) { }

    public EEnemyKind Kind;
    public float CurrentHP = 100f;
    public Stat DamageTakenMod = new();
    public bool IsDead { get; private set; }

    public void TakeDamage(long damage, bool isCrit, EDamageType damageType, bool showNumber,
        EDamageSource source, object attacker, bool ignoreArmor)
    {
        CurrentHP -= damage * DamageTakenMod.Value;
        if (CurrentHP <= 0) Die(damageType, damage, isCrit);
    }

    public void Die(EDamageType damageType, long damage, bool isCrit) => IsDead = true;
}

public class EnemySpawner : MonoBehaviour
{
    public EnemySpawner(IntPtr ptr) : base(ptr) { }

    public List<Enemy> enemies = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDrip() => Spawn(EEnemyKind.Bug);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnWave()
    {
        for (int i = 0; i < 5; i++) Spawn(EEnemyKind.Bug);
    }

    public void Spawn(EEnemyKind kind)
    {
        var enemy = new GameObject(kind.ToString()).AddComponent<Enemy>();
        enemy.Kind = kind;
        enemies.Add(enemy);
    }
}

public class Player : MonoBehaviour
{
    public Player(IntPtr ptr) : base(ptr) { }

    public bool LeftPod;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnExitDropPod() => LeftPod = true;
}

public class SecondaryObjective : MonoBehaviour
{
    public SecondaryObjective(IntPtr ptr) : base(ptr) { }

    public EObjectiveState Status;
}

public class DropPod : MonoBehaviour
{
    public DropPod(IntPtr ptr) : base(ptr) { }

    public int secondsToTimeOut = 30;
    // True once the extraction pod has landed.
    public bool Landed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }

    // The game calls this for the landing pod and, once the main objective is done, for the
    // extraction pod, which lands with the player already out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AnimateIn()
    {
        Landed = FindObjectOfType<Player>()?.LeftPod == true;
        CoreGameEvents.TriggerDropPodLanded();
        if (Landed) FindObjectOfType<UIDropPodCountdown>()?.Show();
    }
}

// The game's event hub; its listeners aren't part of this stand-in.
public static class CoreGameEvents
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerStageBegin() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerPlayerEnteredDropPod() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerDropPodLanded() { }
}

namespace DRS.UI
{
    public class UIDropPodCountdown : MonoBehaviour
    {
        public UIDropPodCountdown(IntPtr ptr) : base(ptr) { }

        public bool IsShown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() => IsShown = true;
    }
}
