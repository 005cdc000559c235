// Stand-in for the game's own classes that the plugin reaches: plain data, no game logic.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class PlayerAvatar : MonoBehaviour
{
    private bool deadSet;

    // Not inlined, so the Harmony patch on it always runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex) => deadSet = true;
}

public class Enemy : MonoBehaviour { }

public class EnemyRobe : MonoBehaviour { }

public static class SemiFunc
{
    // The enemies the game has spawned; an enemy's index is its place here.
    public static readonly List<Enemy> enemies = new();

    public static Enemy EnemyGetFromIndex(int index) =>
        index >= 0 && index < enemies.Count ? enemies[index] : null;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake() => instance = this;
}
