/*
 * Keeps one persistent audio object across scene loads. It picks music by scene name and loops it
 * on dedicated sources, plays one-shot effects, and keeps a fallback listener for scenes that have
 * none of their own. Awake claims the static Instance, configures the sources, resets outdated
 * saved volumes, then loads and applies the two saved volumes. Start and every sceneLoaded event
 * choose the music for the relevant scene. Each source's volume is a category volume times a
 * per-layer gain, and the setters persist to PlayerPrefs before reapplying.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Persistent game-wide audio controller.
///
/// The manager intentionally contains no third-party audio dependency. It drives four
/// assigned AudioSources on a DontDestroyOnLoad object: one each for menu music,
/// background music, level music, and non-positional one-shot effects. Music volume and
/// sound-effect volume are loaded from PlayerPrefs in Awake, before scene music starts.
/// </summary>
[DefaultExecutionOrder(-1000)]
[DisallowMultipleComponent]
public sealed class OrbitalShiftAudioManager : MonoBehaviour
{
    public const string MusicVolumeKey = "OrbitalShift.Audio.MusicVolume";
    public const string SfxVolumeKey = "OrbitalShift.Audio.SfxVolume";

    /// <summary>
    /// Stored settings version; a missing or lower value triggers the one-time reset in
    /// ApplyDefaultSettingsMigration.
    /// </summary>
    const string SettingsVersionKey = "OrbitalShift.Audio.SettingsVersion";
    const int CurrentSettingsVersion = 2;
    public static OrbitalShiftAudioManager Instance { get; private set; }

    [Header("Default Volume")]
    [Tooltip("Default music category level. 0.1 = 10%.")]
    [SerializeField, Range(0f, 1f)] float defaultMusicVolume = 0.1f;
    [Tooltip("Default sound-effects category level. 0.1 = 10%.")]
    [SerializeField, Range(0f, 1f)] float defaultSfxVolume = 0.1f;

    [Header("Music Sources")]
    [SerializeField] AudioSource menuMusicSource;
    [SerializeField] AudioSource backgroundMusicSource;
    [SerializeField] AudioSource levelMusicSource;

    [Header("Sound Effects Source")]
    [SerializeField] AudioSource sfxSource;

    [Header("Fallback Audio Listener")]
    [Tooltip("Used in scenes such as the main menu that do not contain a camera AudioListener.")]
    [SerializeField] AudioListener fallbackAudioListener;

    [Header("Music Clips")]
    [SerializeField] AudioClip menuMusicClip;
    [SerializeField] AudioClip backgroundMusicClip;
    [SerializeField] AudioClip levelMusicClip;

    [Header("Music Layer Balance")]
    [Tooltip("Relative loudness of the menu track before the Music slider.")]
    [SerializeField, Range(0f, 1f)] float menuMusicGain = 1f;
    [Tooltip("Relative loudness of the background ambience layer.")]
    [SerializeField, Range(0f, 1f)] float backgroundLayerGain = 0.35f;
    [Tooltip("Relative loudness of the main gameplay music layer.")]
    [SerializeField, Range(0f, 1f)] float levelMusicGain = 0.65f;
    [Tooltip("Relative loudness of all one-shot effects before the SFX slider.")]
    [SerializeField, Range(0f, 1f)] float sfxGain = 1f;

    [Header("One-Shot Clips")]
    [SerializeField] AudioClip tabPromptClip;
    [SerializeField] AudioClip repairClip;
    [SerializeField] AudioClip victoryClip;
    [SerializeField] AudioClip defeatClip;

    /// <summary>
    /// Category volumes in 0..1; these initializers are replaced in Awake by the saved values, or
    /// by the serialized defaults when nothing is saved.
    /// </summary>
    float musicVolume = 0.3f;
    float sfxVolume = 0.3f;
    /// <summary>
    /// Last music mode applied: "Menu", "Level", or the name of another scene. It is only compared
    /// for other scenes, so their stop-all runs once per scene name.
    /// </summary>
    string currentMusicMode = string.Empty;

    /// <summary>Returns the current or previously saved music volume.</summary>
    public static float MusicVolume =>
        Instance != null ? Instance.musicVolume : PlayerPrefs.GetFloat(MusicVolumeKey, 0.3f);

    /// <summary>Returns the current or previously saved sound-effects volume.</summary>
    public static float SfxVolume =>
        Instance != null ? Instance.sfxVolume : PlayerPrefs.GetFloat(SfxVolumeKey, 0.3f);

    void Awake()
    {
        // A second manager, such as one from reloading a scene that contains it, is disabled and
        // destroyed, leaving the existing Instance and its sources untouched.
        if (Instance != null && Instance != this)
        {
            enabled = false;
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        EnsureFallbackAudioListener();
        // Keep Unity's global listener attenuation predictable when a scene
        // contains several cameras or AudioListeners.
        AudioListener.volume = 1f;

        // Clips, looping and 2D settings are set here before any scene music plays. Priority 0 is
        // Unity's highest, so music is the last to be culled when voices run out.
        ConfigureMusicSource(menuMusicSource, menuMusicClip);
        ConfigureMusicSource(backgroundMusicSource, backgroundMusicClip);
        ConfigureMusicSource(levelMusicSource, levelMusicClip);
        ConfigureSfxSource(sfxSource);

        // Must run before the reads below: after a reset, they return the defaults just written.
        ApplyDefaultSettingsMigration();

        // Clamp01 guards against out-of-range stored values.
        musicVolume = Mathf.Clamp01(
            PlayerPrefs.GetFloat(MusicVolumeKey, defaultMusicVolume));
        sfxVolume = Mathf.Clamp01(
            PlayerPrefs.GetFloat(SfxVolumeKey, defaultSfxVolume));
        ApplyAllVolumes();

        // Also checked here in case the first scene has no listener of its own.
        RefreshFallbackAudioListener();
    }

    /// <summary>
    /// The subscription is tied to enable/disable, so a disabled manager ignores scene loads.
    /// </summary>
    void OnEnable() => SceneManager.sceneLoaded += HandleSceneLoaded;

    void Start()
    {
        // Handles the scene that is active at startup. Repeating this for the same scene is
        // harmless because PlayLoop does not restart a source already playing its clip.
        ApplySceneMusic(SceneManager.GetActiveScene());
        RefreshFallbackAudioListener();
    }

    void LateUpdate()
    {
        // Some scene cameras are disabled or replaced before their audio becomes
        // active, so this is a cheap state check rather than only a load event.
        RefreshFallbackAudioListener();
    }

    void OnDisable() => SceneManager.sceneLoaded -= HandleSceneLoaded;

    void OnDestroy()
    {
        // Only the live instance clears Instance, so destroying a rejected duplicate leaves the
        // original registered.
        if (Instance == this) Instance = null;
    }

    /// <summary>Sets and persists the music category. The value is 0..1.</summary>
    public void SetMusicVolume(float value)
    {
        // A value of 1.4 is stored and applied as 1. The write is flushed at once, and playing
        // sources pick up the new level.
        musicVolume = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(MusicVolumeKey, musicVolume);
        PlayerPrefs.Save();
        ApplyMusicVolume();
    }

    /// <summary>Sets and persists one-shot effects without changing background music.</summary>
    public void SetSfxVolume(float value)
    {
        // Only the effects source volume changes; music sources are left alone.
        sfxVolume = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(SfxVolumeKey, sfxVolume);
        PlayerPrefs.Save();
        ApplySfxVolume();
    }

    public void PlayTabPrompt() => PlayEffect(tabPromptClip);
    public void PlayRepairSound() => PlayEffect(repairClip);
    public void PlayVictorySound() => PlayEffect(victoryClip);
    public void PlayDefeatSound() => PlayEffect(defeatClip);

    /// <summary>Plays non-positional UI/gameplay effects controlled by the SFX slider.</summary>
    public void PlayEffect(AudioClip clip, float volumeScale = 1f)
    {
        // Returns silently when the clip or source is missing or effects are muted, so callers
        // need no null checks.
        if (clip == null || sfxSource == null || sfxVolume <= 0f) return;
        // The final level is the source volume times the clamped scale: sfxVolume 0.1, sfxGain 1
        // and volumeScale 0.5 give 0.05.
        sfxSource.PlayOneShot(clip, Mathf.Clamp01(volumeScale));
    }

    void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        ApplySceneMusic(scene);
        RefreshFallbackAudioListener();
    }

    /// <summary>
    /// Music depends only on the scene name. "Menu" in any case plays the menu loop alone, names
    /// starting with "Level_" play the background and level layers together, and any other name
    /// stops all music.
    /// </summary>
    void ApplySceneMusic(Scene scene)
    {
        var sceneName = scene.name;

        if (string.Equals(sceneName, "Menu", System.StringComparison.OrdinalIgnoreCase))
        {
            StopSource(backgroundMusicSource);
            StopSource(levelMusicSource);

            PlayLoop(menuMusicSource, menuMusicClip, menuMusicGain);
            currentMusicMode = "Menu";
            return;
        }

        // Both layers loop at once. With musicVolume 0.1, the background plays at 0.035 and the
        // level music at 0.065.
        if (sceneName.StartsWith("Level_", System.StringComparison.OrdinalIgnoreCase))
        {
            StopSource(menuMusicSource);

            PlayLoop(backgroundMusicSource, backgroundMusicClip, backgroundLayerGain);
            PlayLoop(levelMusicSource, levelMusicClip, levelMusicGain);
            currentMusicMode = "Level";
            return;
        }

        // Any other scene stops all music once when it becomes the current mode.
        if (currentMusicMode != sceneName)
        {
            // This runs only on the first apply for this scene name, because currentMusicMode is
            // set to it right after.
            StopSource(menuMusicSource);
            StopSource(backgroundMusicSource);
            StopSource(levelMusicSource);
            currentMusicMode = sceneName;
        }
    }

    /// <summary>
    /// Overwrites both saved volumes with the inspector defaults when the stored version is missing
    /// or below 2, then records version 2. Later launches therefore keep the player's own values.
    /// </summary>
    void ApplyDefaultSettingsMigration()
    {
        // Saved settings older than the current version are reset once.
        if (PlayerPrefs.GetInt(SettingsVersionKey, 0) >= CurrentSettingsVersion)
            return;

        PlayerPrefs.SetFloat(MusicVolumeKey, defaultMusicVolume);
        PlayerPrefs.SetFloat(SfxVolumeKey, defaultSfxVolume);
        PlayerPrefs.SetInt(SettingsVersionKey, CurrentSettingsVersion);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Uses the assigned listener, else one on this object, else adds one. Since it sits on the
    /// persistent object, it survives scene loads.
    /// </summary>
    void EnsureFallbackAudioListener()
    {
        if (fallbackAudioListener == null)
            fallbackAudioListener = GetComponent<AudioListener>();

        if (fallbackAudioListener == null)
            fallbackAudioListener = gameObject.AddComponent<AudioListener>();
    }

    /// <summary>
    /// Enables the fallback only when no other enabled, active listener exists in the active scene.
    /// Listeners in other loaded scenes do not count.
    /// </summary>
    void RefreshFallbackAudioListener()
    {
        if (fallbackAudioListener == null) return;

        var activeScene = SceneManager.GetActiveScene();
        // Runs every frame from LateUpdate; the scene test below narrows the results to the active
        // scene.
        var listeners = FindObjectsByType<AudioListener>(FindObjectsSortMode.None);
        var hasSceneListener = false;

        foreach (var listener in listeners)
        {
            if (listener == null || listener == fallbackAudioListener)
                continue;

            if (listener.isActiveAndEnabled && listener.gameObject.scene == activeScene)
            {
                hasSceneListener = true;
                break;
            }
        }

        // A menu scene with no camera listener leaves hasSceneListener false, so the fallback is
        // turned on.
        fallbackAudioListener.enabled = !hasSceneListener;
    }

    /// <summary>
    /// The clip is replaced only when it differs, so re-entering a scene with the same clip keeps
    /// the playback position instead of restarting.
    /// </summary>
    void PlayLoop(AudioSource source, AudioClip clip, float relativeGain)
    {
        if (source == null || clip == null) return;

        if (source.clip != clip)
        {
            source.Stop();
            source.clip = clip;
        }

        source.loop = true;
        // Uses the same product as ApplyMusicVolume, so later slider changes stay consistent.
        source.volume = musicVolume * relativeGain;
        if (!source.isPlaying) source.Play();
    }

    static void StopSource(AudioSource source)
    {
        if (source != null && source.isPlaying) source.Stop();
    }

    /// <summary>
    /// Forces 2D looping playback without Doppler. playOnAwake is off so nothing plays before
    /// ApplySceneMusic decides.
    /// </summary>
    static void ConfigureMusicSource(AudioSource source, AudioClip clip)
    {
        if (source == null) return;

        source.clip = clip;
        source.playOnAwake = false;
        source.loop = true;
        source.spatialBlend = 0f;
        source.dopplerLevel = 0f;
        source.priority = 0;
    }

    /// <summary>
    /// The clip is cleared because effects go through PlayOneShot; priority 64 ranks below the
    /// music's 0.
    /// </summary>
    static void ConfigureSfxSource(AudioSource source)
    {
        if (source == null) return;

        source.clip = null;
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 0f;
        source.dopplerLevel = 0f;
        source.priority = 64;
    }

    void ApplyAllVolumes()
    {
        ApplyMusicVolume();
        ApplySfxVolume();
    }

    /// <summary>
    /// Updates stopped sources too, so a layer started later already has the right level.
    /// </summary>
    void ApplyMusicVolume()
    {
        if (menuMusicSource != null) menuMusicSource.volume = musicVolume * menuMusicGain;
        if (backgroundMusicSource != null) backgroundMusicSource.volume = musicVolume * backgroundLayerGain;
        if (levelMusicSource != null) levelMusicSource.volume = musicVolume * levelMusicGain;
    }

    void ApplySfxVolume()
    {
        if (sfxSource != null) sfxSource.volume = sfxVolume * sfxGain;
    }
}
