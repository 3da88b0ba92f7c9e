// Stand-in for the game: its player of named sounds. Nothing is heard: a named sound plays a blank clip on an
// AudioSource of that name.
using System.Collections.Generic;
using UnityEngine;

public class AudioManager : MonoBehaviour
{
    private static AudioManager instance;
    private readonly Dictionary<string, AudioSource> sounds = new Dictionary<string, AudioSource>();

    /// <summary>The one sound player, kept through scene loads.</summary>
    public static AudioManager Get()
    {
        if (instance == null)
        {
            GameObject go = new GameObject("AudioManager");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<AudioManager>();
        }
        return instance;
    }

    /// <summary>Plays the sound of that name from its start.</summary>
    public void Play(string soundName)
    {
        if (!sounds.TryGetValue(soundName, out AudioSource source))
        {
            GameObject go = new GameObject(soundName);
            go.transform.SetParent(transform, false);
            source = go.AddComponent<AudioSource>();
            source.clip = AudioClip.Create(soundName, 22050, 1, 44100, false);
            sounds[soundName] = source;
        }
        source.Play();
    }
}
