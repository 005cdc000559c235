using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VelriRel;
using Xunit;

// The engine stand-in and the plugin's Instance are global, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelriRel.Tests;

public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The colour that untouched material properties are expected to read, which proves that a tint
    /// landed on one property only.
    /// </summary>
    private static readonly Color White = new(1f, 1f, 1f, 1f);
    private readonly StringWriter log = new();
    private readonly GameObject loader = new("BepInEx_Manager");

    /// <summary>
    /// xUnit builds a new instance for every test, so log holds only this test's output.
    /// </summary>
    public PluginTests() => Console.SetOut(log);

    public void Dispose()
    {
        // Passing true also finds inactive components; destroying the loader this way unloads the
        // plugin between tests and between the WAV cases.
        foreach (var component in GameObject.FindObjectsOfType<Component>(true))
            GameObject.Destroy(component.gameObject);
    }

    /// <summary>
    /// Tests that need objects in the scene build them before this call.
    /// </summary>
    private void StartPlugin() => loader.AddComponent<CalbeNorPlugin>();

    private static PlayerAvatar Player() => new GameObject("Player").AddComponent<PlayerAvatar>();

    private static AudioSource[] Voices => GameObject.FindObjectsOfType<AudioSource>(true);

    /// <summary>
    /// Builds a Head child carrying a HEAD_TOP mesh; materials may include null slots, which the
    /// scan must keep as they are.
    /// </summary>
    private static MeshRenderer Head(GameObject parent, params Material[] materials)
    {
        var head = new GameObject("Head");
        head.transform.parent = parent.transform;
        head.AddComponent<MeshFilter>().sharedMesh = new() { name = "HEAD_TOP" };
        var renderer = head.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        return renderer;
    }

    // Spawns an Enemy on the object, as the game does, and gives its index.
    private static int Spawn(GameObject enemy)
    {
        // The index into SemiFunc.enemies is the argument the kill tests pass to PlayerDeathRPC.
        SemiFunc.enemies.Add(enemy.AddComponent<Enemy>());
        return SemiFunc.enemies.Count - 1;
    }

    private static GameObject Robe()
    {
        var robe = new GameObject("Enemy - Robe(Clone)");
        // The fixed position lets tests check that the voice plays where the robe stands.
        robe.transform.position = new(3f, 0f, 5f);
        robe.AddComponent<EnemyRobe>();
        return robe;
    }

    [Fact]
    public void Start_logs_both_ready_lines()
    {
        StartPlugin();
        Assert.Contains("Brown Robe face skin ready.", log.ToString());
        Assert.Contains("Robe kill audio ready: 0.25s", log.ToString());
    }

    [Fact]
    public void Wav_rules_are_kept_and_a_refused_wav_leaves_the_face_scan_running()
    {
        // The shipped clip beside the test assembly is overwritten for each case and restored in
        // finally, even when an assertion fails.
        var path = Path.Combine(Path.GetDirectoryName(typeof(CalbeNorPlugin).Assembly.Location), "robe/kill.wav");
        var shipped = File.ReadAllBytes(path);
        var stereo = shipped.ToArray();
        // Offset 22 of the canonical 44-byte header is the channel count, so this declares stereo.
        stereo[22] = 2;
        var tooLong = shipped.ToArray();
        // Offset 43 is the top byte of the data chunk size, which adds 16,777,216 bytes and points
        // far past the end of the file.
        tooLong[43] = 1;
        try
        {
            // The cases are: a LIST chunk of odd size 3 plus its pad byte, placed before data,
            // must be skipped; stereo is refused; a fmt chunk moved after data is refused; an
            // oversized data chunk is refused.
            foreach (var (wav, expected) in new (byte[], string)[]
            {
                ([.. shipped[..36], .. "LIST"u8, 3, 0, 0, 0, 1, 2, 3, 0, .. shipped[36..]], "audio ready: 0.25s"),
                (stereo, "mono PCM"),
                ([.. shipped[..12], .. shipped[36..], .. shipped[12..36]], "mono PCM"),
                (tooLong, "Invalid WAV chunk length."),
            })
            {
                File.WriteAllBytes(path, wav);
                var renderer = Head(Robe(), new Material("_Color"));
                // The log is cleared just before start, so the assertion cannot match a line from
                // an earlier case.
                log.GetStringBuilder().Clear();
                StartPlugin();
                Engine.Step(0.1f);
                Assert.Contains(expected, log.ToString());
                // Whatever happens to the WAV, the face scan must still tint the head.
                Assert.EndsWith("[Sylarex brown face]", renderer.sharedMaterials[0].name);
                Dispose();
            }
        }
        finally { File.WriteAllBytes(path, shipped); }
    }

    [Fact]
    public void Scan_gives_a_robe_head_a_brown_copy()
    {
        var original = new Material("_Color", "_BaseColor") { name = "Face" };
        // No EnemyRobe component is added here; the object's name alone is enough for the scan.
        var renderer = Head(new GameObject("Enemy - Robe"), original, null);
        StartPlugin();
        Engine.Step(0.1f);
        var copy = renderer.sharedMaterials[0];
        Assert.Equal("Face [Sylarex brown face]", copy.name);
        // With both colour properties present, only _BaseColor gets the brown, while _Color stays
        // white.
        Assert.Equal(new Color(0.7f, 0.42f, 0.2f, 1f), copy.GetColor("_BaseColor"));
        Assert.Equal(White, copy.GetColor("_Color"));
        // The null slot stays null, and the original is unchanged because the renderer receives a
        // copy.
        Assert.Null(renderer.sharedMaterials[1]);
        Assert.Equal(White, original.GetColor("_BaseColor"));
    }

    [Fact]
    public void Scan_skips_other_heads_tints_once_and_restores_when_the_head_goes()
    {
        var original = new Material("_AlbedoColor");
        var robeHead = Head(Robe(), original);
        // The same material sits on a head under a non-robe object, which must keep it.
        var otherHead = Head(new GameObject("Enemy - Duck"), original);
        StartPlugin();
        // After two seconds of steps, a single CalbeNorFace shows that the scan never tints the
        // same head twice.
        for (var i = 0; i < 20; i++) Engine.Step(0.1f);
        Assert.Same(original, otherHead.sharedMaterials[0]);
        Assert.Single(GameObject.FindObjectsOfType<CalbeNorFace>(true));
        var copy = robeHead.sharedMaterials[0];
        GameObject.Destroy(robeHead.gameObject);
        // Destroying the head puts the original back on its renderer and destroys the brown copy,
        // which then compares equal to null.
        Assert.Same(original, robeHead.sharedMaterials[0]);
        Assert.True(copy == null);
    }

    [Fact]
    public void Robe_kill_plays_one_voice_at_the_robe()
    {
        var manager = new GameObject("AudioManager").AddComponent<AudioManager>();
        manager.SoundMasterGroup = new();
        var robe = Robe();
        var index = Spawn(robe);
        StartPlugin();
        Player().PlayerDeathRPC(index);
        var voice = Assert.Single(Voices);
        Assert.Equal(robe.transform.position, voice.transform.position);
        Assert.True(voice.isPlaying && !voice.loop && !voice.playOnAwake);
        // The voice is fully 3D, at volume 0.8, with no doppler and a linear falloff between 1 and
        // 18 units.
        Assert.Equal((1f, 0.8f, 0f, AudioRolloffMode.Linear, 1f, 18f), (voice.spatialBlend, voice.volume,
            voice.dopplerLevel, voice.rolloffMode, voice.minDistance, voice.maxDistance));
        Assert.Same(manager.SoundMasterGroup, voice.outputAudioMixerGroup);
    }

    [Fact]
    public void Kill_sound_finds_a_parent_robe_skips_other_deaths_and_ends_after_the_clip()
    {
        var robe = Robe();
        var child = new GameObject("Body");
        child.transform.parent = robe.transform;
        // The Enemy sits on a child, so the plugin must walk up the parents to find the robe.
        var index = Spawn(child);
        var other = Spawn(new GameObject("Enemy - Duck"));
        StartPlugin();
        var player = Player();
        player.PlayerDeathRPC(index);
        Assert.Equal(robe.transform.position, Assert.Single(Voices).transform.position);
        // A repeat call for the same death, another enemy's kill and index -1 must each add no
        // voice.
        player.PlayerDeathRPC(index);
        Player().PlayerDeathRPC(other);
        Player().PlayerDeathRPC(-1);
        Assert.Single(Voices);
        // Total time is 0.45 s here and the voice still lives; at 0.55 s it is gone.
        Engine.Step(0.45f);
        Assert.Single(Voices);
        Engine.Step(0.1f);
        Assert.Empty(Voices);
    }

    [Fact]
    public void Unloading_removes_the_patch_the_voices_and_the_clip()
    {
        var index = Spawn(Robe());
        StartPlugin();
        Player().PlayerDeathRPC(index);
        var voice = Assert.Single(Voices);
        GameObject.Destroy(loader);
        // Unloading destroys the voice together with its clip.
        Assert.True(voice == null && voice.clip == null);
        Assert.False(Harmony.HasAnyPatches("local.velrirel.calbenor"));
        var player = Player();
        // After unloading, a robe kill plays nothing, yet the game's own death handling still runs
        // and sets deadSet.
        player.PlayerDeathRPC(index);
        Assert.Empty(Voices);
        Assert.True(Traverse.Create(player).Field<bool>("deadSet").Value);
    }
}
