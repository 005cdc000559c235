// Stand-in for the Unity engine: the members that the plugin, the start and the tests call, and a
// simulated frame loop (Engine.Step) in place of the engine's player.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Audio;

#pragma warning disable CS0660, CS0661 // == stays reference equality but for destroyed objects
namespace UnityEngine;

public record struct Color(float r, float g, float b, float a);

public record struct Vector3(float x, float y, float z);

public class Object
{
    internal bool destroyed;
    public virtual string name { get; set; }

    // As in the engine, a destroyed object compares equal to null.
    private static bool Gone(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Gone(a) && Gone(b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// With no delay the object goes at once here, while Unity's Destroy waits until the end of the
    /// current frame, so in Unity the object still exists for the rest of that frame.
    /// </summary>
    public static void Destroy(Object obj, float t = 0f)
    {
        if (t > 0f) Engine.later.Add((Engine.time + t, obj));
        else if (obj != null) obj.Remove();
    }

    internal virtual void Remove() => destroyed = true;

    // Every object is active here, so includeInactive changes nothing.
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        Engine.objects.SelectMany(o => o.components).OfType<T>().ToArray();
}

public class GameObject : Object
{
    internal readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = new() { gameObject = this };
        Engine.objects.Add(this);
    }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        if (component is not MonoBehaviour behaviour) return component;
        behaviour.Call("Awake");
        Engine.starting.Add(behaviour);
        return component;
    }

    public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

    internal override void Remove()
    {
        foreach (var child in transform.children.ToArray()) child.gameObject.Remove();
        // Every OnDestroy runs while the object's components are still there, as in the engine.
        foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray()) behaviour.Call("OnDestroy");
        components.ForEach(c => c.destroyed = true);
        components.Clear();
        transform.parent = null;
        Engine.objects.Remove(this);
        base.Remove();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponent<T>() ?? transform
        .children.Select(c => c.GetComponentInChildren<T>(includeInactive)).FirstOrDefault(f => f != null);

    public T GetComponentInParent<T>() where T : class =>
        GetComponent<T>() ?? transform.parent?.GetComponentInParent<T>();
}

public class Transform : Component
{
    private Transform parentNode;
    internal readonly List<Transform> children = new();
    /// <summary>
    /// This is a plain stored value here, so a child's position does not follow its parent, unlike
    /// Unity, where position is in world space and moving a parent moves its children.
    /// </summary>
    public Vector3 position { get; set; }

    public Transform parent
    {
        get => parentNode;
        set { parentNode?.children.Remove(this); parentNode = value; value?.children.Add(this); }
    }
}

public class MonoBehaviour : Component
{
    // The engine finds the message methods by name, private ones too.
    internal void Call(string message) => GetType().GetMethod(message,
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

    /// <summary>
    /// This returns nothing here, unlike Unity, which returns a Coroutine that StopCoroutine can
    /// take; as in Unity, the routine runs to its first yield at once.
    /// </summary>
    public void StartCoroutine(IEnumerator routine) => Engine.Resume(this, routine);
}

public sealed class WaitForSeconds(float seconds)
{
    internal readonly float seconds = seconds;
}

// The frame loop: each Step is one frame, the given seconds of simulated time after the last.
public static class Engine
{
    public static float time { get; private set; }
    internal static readonly List<GameObject> objects = new();
    internal static readonly List<MonoBehaviour> starting = new();
    internal static readonly List<(float at, Object obj)> later = new();
    private static readonly List<(float at, MonoBehaviour owner, IEnumerator routine)> routines = new();

    public static void Step(float seconds)
    {
        time += seconds;
        foreach (var behaviour in Due(starting, _ => true)) if (behaviour != null) behaviour.Call("Start");
        foreach (var (_, owner, routine) in Due(routines, r => r.at <= time))
            if (owner != null) Resume(owner, routine);
        foreach (var (_, obj) in Due(later, d => d.at <= time)) Object.Destroy(obj);
    }

    private static List<T> Due<T>(List<T> list, Predicate<T> due)
    {
        var taken = list.FindAll(due);
        list.RemoveAll(due);
        return taken;
    }

    // Runs the coroutine to its next yield; it wakes after a WaitForSeconds, else the next frame.
    internal static void Resume(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine.MoveNext())
            routines.Add((time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0f), owner, routine));
    }
}

public class Mesh : Object { }

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class MeshRenderer : Component
{
    public Material[] sharedMaterials;
}

public class Material : Object
{
    private readonly Dictionary<string, Color> colors;

    // Stands in for a shader: the colour properties that the material has, each white at first.
    public Material(params string[] colorProperties) =>
        colors = colorProperties.ToDictionary(p => p, _ => new Color(1f, 1f, 1f, 1f));

    public Material(Material source)
    {
        name = source.name;
        colors = new(source.colors);
    }

    public bool HasProperty(string property) => colors.ContainsKey(property);
    public void SetColor(string property, Color color) => colors[property] = color;
    public Color GetColor(string property) => colors[property];
}

public class AudioClip : Object
{
    private float[] samples;
    private int channels, frequency;
    public float length => (float)samples.Length / channels / frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = new float[lengthSamples * channels], channels = channels,
            frequency = frequency };

    public void SetData(float[] data, int offsetSamples) => data.CopyTo(samples, offsetSamples * channels);
}

public enum AudioRolloffMode { Logarithmic, Linear, Custom }

// The engine's defaults, so that what the plugin sets shows.
public class AudioSource : Component
{
    public AudioClip clip;
    public bool playOnAwake = true, loop;
    public float spatialBlend, volume = 1f, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
    public AudioRolloffMode rolloffMode;
    public AudioMixerGroup outputAudioMixerGroup;
    public bool isPlaying { get; private set; }

    /// <summary>
    /// This only sets isPlaying, which then stays true; in Unity it turns false once a clip that
    /// does not loop has finished.
    /// </summary>
    public void Play() => isPlaying = true;
}

public static class Debug
{
    public static void LogWarning(object message) => Console.WriteLine(message);
}
