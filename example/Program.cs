// The start: the loader's and the game's part around the plugin, then what came out of it.
using System;
using UnityEngine;
using VelriRel;

// The loader adds the plugin to a new GameObject, which runs its Awake.
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<CalbeNorPlugin>();
new GameObject("AudioManager").AddComponent<AudioManager>().SoundMasterGroup = new() { name = "Sound Master" };

// The game spawns a Robe with its head, and a player.
var robe = new GameObject("Enemy - Robe(Clone)");
robe.transform.position = new(4f, 0f, -2f);
SemiFunc.enemies.Add(robe.AddComponent<Enemy>());
robe.AddComponent<EnemyRobe>();
var head = new GameObject("Head");
head.transform.parent = robe.transform;
head.AddComponent<MeshFilter>().sharedMesh = new() { name = "head_top" };
var renderer = head.AddComponent<MeshRenderer>();
renderer.sharedMaterials = new[] { new Material("_AlbedoColor") { name = "Robe face" } };
var player = new GameObject("Player").AddComponent<PlayerAvatar>();

// A second of frames: the half-second scan finds the head, and the face's Start runs.
for (var i = 0; i < 10; i++) Engine.Step(0.1f);
var face = renderer.sharedMaterials[0];
Console.WriteLine($"Robe head material: {face.name}, {face.GetColor("_AlbedoColor")}");

player.PlayerDeathRPC(SemiFunc.enemies.Count - 1);
foreach (var source in GameObject.FindObjectsOfType<AudioSource>(true))
    Console.WriteLine($"Kill voice at {source.transform.position}: {source.clip.length:F2}s, 3D " +
        $"{source.spatialBlend}, volume {source.volume}, {source.rolloffMode} {source.minDistance}-" +
        $"{source.maxDistance} m, doppler {source.dopplerLevel}, {source.outputAudioMixerGroup.name}");

Engine.Step(0.5f);
Console.WriteLine($"Voices after the clip: {GameObject.FindObjectsOfType<AudioSource>(true).Length}");
GameObject.Destroy(loader);
Console.WriteLine("Plugin unloaded.");
