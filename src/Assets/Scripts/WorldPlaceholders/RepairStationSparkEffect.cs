/*
 * While broken, emits a random burst of sparks whenever the scheduled time passes, then schedules
 * the next burst a random interval ahead. It also sets the light's intensity from Perlin noise
 * sampled along time. SetBroken switches between this and a stopped state. Awake starts every
 * instance broken with its own noise offset, so stations do not flicker in step. OnEnable resumes
 * only while broken, and OnDisable stops particles and light.
 */
using UnityEngine;

/// <summary>
/// Emits irregular spark bursts and drives a noise-based flickering light while
/// a repair station is broken. Stops the particles and light once it is repaired.
/// </summary>
[DisallowMultipleComponent]
public sealed class RepairStationSparkEffect : MonoBehaviour
{
    [Header("Effect References")]
    [SerializeField] private ParticleSystem sparks;
    [SerializeField] private Light flickerLight;

    [Header("Spark Timing")]
    [Tooltip("Minimum time between electrical spark bursts.")]
    [SerializeField, Min(0.02f)] private float minSparkInterval = 0.16f;
    [Tooltip("Maximum time between electrical spark bursts.")]
    [SerializeField, Min(0.02f)] private float maxSparkInterval = 0.52f;
    [Tooltip("Minimum number of particles in one spark burst.")]
    [SerializeField, Min(1)] private int minSparksPerBurst = 1;
    [Tooltip("Maximum number of particles in one spark burst.")]
    [SerializeField, Min(1)] private int maxSparksPerBurst = 3;

    [Header("Light Flicker")]
    [SerializeField, Min(0f)] private float minLightIntensity = 0.08f;
    [SerializeField, Min(0f)] private float maxLightIntensity = 1.15f;
    [SerializeField, Min(0.1f)] private float flickerSpeed = 11f;

    private bool isBroken = true;
    private float nextSparkTime;
    /// <summary>
    /// A per-instance row in the noise field, so stations sampled at the same moment differ.
    /// </summary>
    private float noiseOffset;

    private void Awake()
    {
        noiseOffset = Random.Range(0f, 1000f);
        SetBroken(true);
    }

    private void Update()
    {
        if (!isBroken) return;

        if (sparks != null && Time.time >= nextSparkTime)
        {
            // Integer Random.Range excludes its maximum, hence the +1: with 1 and 3 a burst holds
            // 1 to 3 particles. The Max calls keep the count at least 1 and the upper bound not
            // below the lower.
            int count = Random.Range(Mathf.Max(1, minSparksPerBurst), Mathf.Max(minSparksPerBurst, maxSparksPerBurst) + 1);
            sparks.Emit(count);
            float minimum = Mathf.Max(0.02f, minSparkInterval);
            float maximum = Mathf.Max(minimum, maxSparkInterval);
            nextSparkTime = Time.time + Random.Range(minimum, maximum);
        }

        if (flickerLight != null)
        {
            // Noise near 0..1 maps onto the intensity range; at speed 11 the sample moves 11 noise
            // units per second, giving a fast irregular flicker.
            float wave = Mathf.PerlinNoise(Time.time * flickerSpeed, noiseOffset);
            flickerLight.intensity = Mathf.Lerp(minLightIntensity, maxLightIntensity, wave);
        }
    }

    public void SetBroken(bool broken)
    {
        isBroken = broken;
        if (sparks != null)
        {
            if (broken)
            {
                // Clearing drops leftover particles before playback; the first burst waits a
                // random interval instead of firing at once.
                sparks.Clear(true);
                if (!sparks.isPlaying) sparks.Play(true);
                float minimum = Mathf.Max(0.02f, minSparkInterval);
                nextSparkTime = Time.time + Random.Range(minimum, Mathf.Max(minSparkInterval, maxSparkInterval));
            }
            else
            {
                // StopEmittingAndClear also removes particles in flight, so sparks vanish the
                // moment the station is repaired.
                sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        if (flickerLight != null)
        {
            flickerLight.enabled = broken;
            // Zeroing intensity too means a later enable does not show a stale flicker value.
            if (!broken) flickerLight.intensity = 0f;
        }
    }

    private void OnEnable()
    {
        if (!isBroken) return;
        if (sparks != null && !sparks.isPlaying) sparks.Play(true);
        if (flickerLight != null) flickerLight.enabled = true;
    }

    private void OnDisable()
    {
        if (sparks != null) sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (flickerLight != null) flickerLight.enabled = false;
    }
}
