/*
 * Binds two optional UI sliders to the audio manager's music and effects volumes. Awake fixes each
 * slider to a 0–1 range, shows the manager's current static volume and then subscribes to changes,
 * and OnDestroy unsubscribes. Slider changes reach the manager only while its instance exists;
 * otherwise they are dropped.
 */
using UnityEngine;
using UnityEngine.UI;

[DefaultExecutionOrder(1000)]
[DisallowMultipleComponent]
public sealed class OrbitalShiftAudioSettings : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private Slider musicVolumeSlider;
    [SerializeField] private Slider sfxVolumeSlider;

    private void Awake()
    {
        if (musicVolumeSlider != null)
        {
            musicVolumeSlider.minValue = 0f;
            musicVolumeSlider.maxValue = 1f;
            // Setting the value without notify, before the listener is added, keeps startup from
            // calling SetMusicVolume and pushing the stored value back to the manager.
            musicVolumeSlider.SetValueWithoutNotify(OrbitalShiftAudioManager.MusicVolume);
            musicVolumeSlider.onValueChanged.AddListener(SetMusicVolume);
        }

        if (sfxVolumeSlider != null)
        {
            sfxVolumeSlider.minValue = 0f;
            sfxVolumeSlider.maxValue = 1f;
            sfxVolumeSlider.SetValueWithoutNotify(OrbitalShiftAudioManager.SfxVolume);
            sfxVolumeSlider.onValueChanged.AddListener(SetSfxVolume);
        }
    }

    private void OnDestroy()
    {
        if (musicVolumeSlider != null)
            musicVolumeSlider.onValueChanged.RemoveListener(SetMusicVolume);

        if (sfxVolumeSlider != null)
            sfxVolumeSlider.onValueChanged.RemoveListener(SetSfxVolume);
    }

    /// <summary>
    /// Static, so RemoveListener with the same method group matches the delegate added in Awake.
    /// </summary>
    private static void SetMusicVolume(float value)
    {
        if (OrbitalShiftAudioManager.Instance != null)
            OrbitalShiftAudioManager.Instance.SetMusicVolume(value);
    }

    private static void SetSfxVolume(float value)
    {
        if (OrbitalShiftAudioManager.Instance != null)
            OrbitalShiftAudioManager.Instance.SetSfxVolume(value);
    }
}
