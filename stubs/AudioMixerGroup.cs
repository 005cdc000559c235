// Stand-in for the engine's mixer group, which the plugin only hands on.
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object { }
