using UnityEngine;

/// <summary>
/// Optional per-surface impact response. Tire, rubber and magnetic hook contacts can opt into
/// mild bounce by adding this marker; existing surfaces without it keep their damping unchanged.
/// </summary>
[DisallowMultipleComponent]
public class ImpactSurface : MonoBehaviour
{
    [Header("Bounce")]
    [SerializeField, Range(0f, 1f)] private float maxRestitution = 0.35f;
    [SerializeField, Min(0f)] private float bounceStartSpeed = 0.8f;
    [SerializeField, Min(0.01f)] private float fullBounceSpeed = 3f;

    public float EvaluateRestitution(float impactSpeed)
    {
        if (impactSpeed <= bounceStartSpeed)
            return 0f;

        float safeFullBounceSpeed = Mathf.Max(fullBounceSpeed, bounceStartSpeed + 0.01f);
        float normalizedImpact = Mathf.InverseLerp(bounceStartSpeed, safeFullBounceSpeed, impactSpeed);
        return maxRestitution * normalizedImpact;
    }
}
