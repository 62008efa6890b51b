// Stand-in for Unity's audio components (AudioSource, AudioClip, AudioListener): they keep their settings and record
// which clips were played, so the host can tell what would be heard; no sound is made.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        // Unity makes clips from imported files or AudioClip.Create; the host names a blank one.
        public AudioClip(string name) { this.name = name; }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_Clip;
        [SerializeField] bool m_Loop;
        [SerializeField] bool m_PlayOnAwake = true;
        [SerializeField] float m_Volume = 1f;
        [SerializeField] float m_SpatialBlend;
        [SerializeField] float m_DopplerLevel = 1f;
        [SerializeField] int m_Priority = 128;
        bool playing;

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public float dopplerLevel { get => m_DopplerLevel; set => m_DopplerLevel = Mathf.Clamp(value, 0f, 5f); }
        public int priority { get => m_Priority; set => m_Priority = Mathf.Clamp(value, 0, 256); }
        // The clip keeps playing until stopped (clips have no length here).
        public bool isPlaying => playing && isActiveAndEnabled;

        void OnEnable() { if (m_PlayOnAwake && m_Clip != null) Play(); }
        void OnDisable() => playing = false;

        public void Play()
        {
            if (!Playable() || m_Clip == null) return;
            playing = true;
            UnityHost.playedSounds.Add(m_Clip.name);
        }

        public void Stop() => playing = false;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null || !Playable()) return;
            UnityHost.playedSounds.Add(clip.name);
        }

        bool Playable()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }
    }
}
