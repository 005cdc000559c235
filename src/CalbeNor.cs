/*
 * A BepInEx plugin with two independent features. A coroutine polls the scene for Robe head meshes
 * and attaches CalbeNorFace, which swaps the renderer's materials for brown-tinted copies. A
 * Harmony prefix/postfix pair around PlayerAvatar.PlayerDeathRPC finds out whether the killer is a
 * Robe and, if so, plays a WAV clip in 3D at the Robe's position. The clip is loaded once in
 * Awake, and OnDestroy releases the patch, the clip and any playing sounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VelriRel;

[BepInPlugin("local.velrirel.calbenor", "CalbeNor", "1.1.0")]
[BepInProcess("REPO.exe")]
public sealed class CalbeNorPlugin : BaseUnityPlugin
{
    internal static CalbeNorPlugin Instance;
    /// <summary>
    /// Opaque brown tint written into each copied material's color property by CalbeNorFace.
    /// </summary>
    internal static readonly Color FaceBrown = new(0.7f, 0.42f, 0.2f, 1f);
    private Harmony harmony;
    private AudioClip killClip;
    private float killVolume = 0.8f;
    /// <summary>
    /// Spawned sound objects that may still be alive, so OnDestroy can remove any that have not yet
    /// timed out.
    /// </summary>
    private readonly List<GameObject> voices = new();

    private void Awake()
    {
        Instance = this;
        // Started before the audio setup, so the face skin still runs if the WAV or the patch
        // fails.
        StartCoroutine(WatchForRobes());
        Logger.LogInfo("Brown Robe face skin ready.");

        try
        {
            var folder = Path.GetDirectoryName(typeof(CalbeNorPlugin).Assembly.Location);
            killClip = LoadWav(Path.Combine(folder, "robe/kill.wav"));
            var method = AccessTools.DeclaredMethod(typeof(PlayerAvatar), "PlayerDeathRPC");
            if (method == null) throw new Exception("PlayerDeathRPC was not found.");
            harmony = new Harmony("local.velrirel.calbenor");
            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(CalbeNorPlugin), nameof(BeforeDeath)),
                postfix: new HarmonyMethod(typeof(CalbeNorPlugin), nameof(AfterDeath)));
            Logger.LogInfo($"Robe kill audio ready: {killClip.length:F2}s, mono, 1m-18m proximity.");
        }
        catch (Exception e)
        {
            // Undoes any patch applied before the failure; harmony is still null if LoadWav or the
            // method lookup threw.
            harmony?.UnpatchSelf();
            Logger.LogError("Robe kill audio could not load: " + e);
        }
    }

    /// <summary>
    /// Carries the Robe's position from the prefix to the postfix through Harmony's __state.
    /// </summary>
    private sealed class KillEvent
    {
        internal Vector3 position;
    }

    /// <summary>
    /// ___deadSet is read before the original runs, so a player who is already dead is skipped, and
    /// the sound cannot play twice for repeated RPCs.
    /// </summary>
    private static void BeforeDeath(PlayerAvatar __instance, int enemyIndex, bool ___deadSet,
        ref KillEvent __state)
    {
        __state = null;
        if (Instance == null || Instance.killClip == null || ___deadSet || enemyIndex < 0) return;
        try
        {
            var enemy = SemiFunc.EnemyGetFromIndex(enemyIndex);
            if (enemy == null) return;
            var robe = enemy.GetComponentInChildren<EnemyRobe>(true);
            // The EnemyRobe component may sit below or above the enemy object, so both directions
            // are searched.
            if (robe == null) robe = enemy.GetComponentInParent<EnemyRobe>();
            if (robe != null) __state = new KillEvent { position = robe.transform.position };
        }
        catch (Exception e)
        {
            Instance.Logger.LogWarning($"Robe killer lookup skipped: {e.Message}");
        }
    }

    /// <summary>
    /// Here ___deadSet holds its value after the original ran, so the sound plays only when this
    /// call actually marked the player dead.
    /// </summary>
    private static void AfterDeath(bool ___deadSet, KillEvent __state)
    {
        if (__state == null || !___deadSet || Instance == null) return;
        try { Instance.PlayKill(__state.position); }
        catch (Exception e) { Instance.Logger.LogWarning($"Robe kill audio skipped: {e.Message}"); }
    }

    private void PlayKill(Vector3 position)
    {
        // Drops entries whose objects were already destroyed by their timed Destroy, so the list
        // does not grow without bound.
        voices.RemoveAll(voice => voice == null);
        var voiceObject = new GameObject("CalbeNor kill audio");
        voiceObject.transform.position = position;
        var source = voiceObject.AddComponent<AudioSource>();
        source.clip = killClip;
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 1f;
        source.volume = killVolume;
        source.dopplerLevel = 0f;
        // With linear rolloff the clip is at full volume within 1 m and silent beyond 18 m.
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;
        source.maxDistance = 18f;
        if (AudioManager.instance != null) source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        voices.Add(voiceObject);
        source.Play();
        // The 0.25 s margin lets playback finish before the object is removed.
        Destroy(voiceObject, killClip.length + 0.25f);
    }

    private static AudioClip LoadWav(string path)
    {
        var data = File.ReadAllBytes(path);
        // 44 bytes is the size of a minimal RIFF/WAVE header with fmt and data chunks.
        if (data.Length < 44 || System.Text.Encoding.ASCII.GetString(data, 0, 4) != "RIFF" ||
            System.Text.Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
            throw new Exception("Invalid Robe kill WAV.");

        int channels = 0, bits = 0, rate = 0, format = 0;
        // Chunks start after the 12-byte RIFF header; each has a 4-byte id and a 4-byte
        // little-endian size.
        var offset = 12;
        while (offset + 8 <= data.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(data, offset, 4);
            int size = BitConverter.ToInt32(data, offset + 4);
            // The sum is widened to long so that a huge size cannot overflow past the bounds
            // check.
            if (size < 0 || offset + 8L + size > data.Length) throw new Exception("Invalid WAV chunk length.");
            if (id == "fmt " && size >= 16)
            {
                format = BitConverter.ToInt16(data, offset + 8);
                channels = BitConverter.ToInt16(data, offset + 10);
                rate = BitConverter.ToInt32(data, offset + 12);
                // The fmt fields are read at fixed offsets: format code, channel count, sample
                // rate, and bits per sample at body byte 14.
                bits = BitConverter.ToInt16(data, offset + 22);
            }
            if (id == "data")
            {
                // If no fmt chunk came before data, format is still 0 and this throws.
                if (format != 1 || channels != 1 || bits != 16 || rate != 44100 || size <= 0 || size % 2 != 0)
                    throw new Exception("Kill WAV must be 44.1kHz 16-bit mono PCM.");
                var samples = new float[size / 2];
                for (var i = 0; i < samples.Length; i++)
                    samples[i] = BitConverter.ToInt16(data, offset + 8 + i * 2) / 32768f;
                var clip = AudioClip.Create("CalbeNor player kill", samples.Length, 1, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            // Odd-sized chunks are followed by a pad byte, so a chunk at offset 12 with size 3
            // moves the offset to 24.
            offset += 8 + size + (size & 1);
        }
        throw new Exception("Robe kill WAV contains no audio.");
    }

    private void OnDestroy()
    {
        harmony?.UnpatchSelf();
        foreach (var voice in voices) if (voice != null) Destroy(voice);
        voices.Clear();
        if (killClip != null) Destroy(killClip);
        // Clears the static only if it still points here, so a newer instance is left alone.
        if (Instance == this) Instance = null;
    }

    private IEnumerator WatchForRobes()
    {
        var wait = new WaitForSeconds(0.5f);
        while (true)
        {
            try
            {
                // Passing true includes inactive objects, so Robes are caught before they
                // activate.
                foreach (var filter in FindObjectsOfType<MeshFilter>(true))
                {
                    if (filter == null || filter.sharedMesh == null ||
                        !string.Equals(filter.sharedMesh.name, "head_top", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!BelongsToRobe(filter.transform)) continue;
                    // Each head gets at most one CalbeNorFace across repeated scans.
                    if (filter.GetComponent<CalbeNorFace>() != null) continue;
                    filter.gameObject.AddComponent<CalbeNorFace>();
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Robe face scan skipped: " + e.Message);
            }
            // The yield sits outside the try because C# forbids yield return inside a try that has
            // a catch.
            yield return wait;
        }
    }

    private static bool BelongsToRobe(Transform node)
    {
        while (node != null)
        {
            // Matches the exact object name, with or without the "(Clone)" suffix Unity adds to
            // instantiated copies.
            if (node.name == "Enemy - Robe" || node.name == "Enemy - Robe(Clone)") return true;
            node = node.parent;
        }
        return false;
    }
}

/// <summary>Gives the Robe head renderer brown copies of its materials and restores the originals when destroyed.</summary>
public sealed class CalbeNorFace : MonoBehaviour
{
    /// <summary>
    /// Copies created by this component, destroyed in Restore so they do not leak.
    /// </summary>
    private readonly List<Material> owned = new();
    private MeshRenderer renderer;
    private Material[] original;

    private void Start()
    {
        try
        {
            renderer = GetComponent<MeshRenderer>();
            if (renderer == null || renderer.sharedMaterials == null) return;
            original = renderer.sharedMaterials;
            var materials = new Material[original.Length];
            for (var i = 0; i < original.Length; i++)
            {
                var material = original[i];
                // Null slots are kept as null so material indices still line up with the mesh's
                // submeshes.
                if (material == null) { materials[i] = null; continue; }
                var copy = new Material(material);
                copy.name = material.name + " [Sylarex brown face]";
                // Only the first matching color property, in this order, is tinted; a material
                // with none of them keeps its color.
                if (copy.HasProperty("_AlbedoColor")) copy.SetColor("_AlbedoColor", CalbeNorPlugin.FaceBrown);
                else if (copy.HasProperty("_BaseColor")) copy.SetColor("_BaseColor", CalbeNorPlugin.FaceBrown);
                else if (copy.HasProperty("_Color")) copy.SetColor("_Color", CalbeNorPlugin.FaceBrown);
                materials[i] = copy;
                owned.Add(copy);
            }
            renderer.sharedMaterials = materials;
        }
        catch (Exception e)
        {
            // Puts back the original array and frees any copies made before the failure.
            Restore();
            Debug.LogWarning("Sylarex brown Robe face was not applied: " + e.Message);
        }
    }

    private void Restore()
    {
        if (renderer != null && original != null) renderer.sharedMaterials = original;
        // Clearing original makes a second call leave the renderer untouched.
        original = null;
        foreach (var material in owned) if (material != null) Destroy(material);
        owned.Clear();
    }

    private void OnDestroy() { Restore(); }
}
