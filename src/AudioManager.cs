using UnityEngine;
using Sirenix.OdinInspector;

public class AudioManager : SerializedMonoBehaviour {
    /// <summary>
    /// Set by the last instance to run Awake; the static calls do nothing before then.
    /// </summary>
    private static AudioManager current;

    public AudioSource musicSource;
    public AudioSource sfxSource;

    public SerializableDictionary<string, AudioClip> loopedAudio = new SerializableDictionary<string, AudioClip>();

    //General sounds primarily used only for menus and and UI elements.
    //These audio clips are stored here and are called upon by name in other scripts when needed.
    public SerializableDictionary<string, AudioClip> sfx = new SerializableDictionary<string, AudioClip>();

    private void Awake() {
        current = this;
    }

    public static void PlayMusic(string clipName) {
        if (current == null) {
            return;
        }

        current.PlayMusicNonStatic(clipName);
    }

    public static void PlaySound(string clipName) {
        if (current == null) {
            return;
        }

        current.PlaySoundNonStatic(clipName);
    }

    private void PlayMusicNonStatic(string clipName) {
        if (current == null) {
            return;
        }

        // An unknown name is ignored and the current track keeps playing.
        if (loopedAudio.ContainsKey(clipName)) {
            musicSource.clip = loopedAudio[clipName];
            musicSource.Play();
            // Every music clip loops, whatever its name.
            musicSource.loop = true;
        }

    }

    private void PlaySoundNonStatic(string clipName) {
        if (current == null) {
            return;
        }

        if (sfx.ContainsKey(clipName)) {
            // PlayOneShot overlaps with sounds already playing on this source instead of cutting
            // them off.
            sfxSource.PlayOneShot(sfx[clipName]);
        }

    }
}
