using UnityEngine;

/// <summary>
/// Converts requested movement into a movement that the capsule can travel without leaving the magnetic surface.
/// </summary>
[DisallowMultipleComponent]
public sealed class MagneticEdgeGuard : MonoBehaviour
{
    /// <summary>
    /// Reduces a requested velocity so it cannot travel a distance that exceeds the measured safe support range.
    ///
    /// A small margin is subtracted by the caller. This cap lets the player move normally on expanded surfaces
    /// while preventing large high-speed steps from leaving the surface.
    /// </summary>
    public Vector3 ConstrainVelocity(
        Vector3 requestedVelocity,
        float safeMoveDistance,
        float deltaTime)
    {
        if (requestedVelocity.sqrMagnitude < 0.0001f)
        {
            return Vector3.zero;
        }

        if (safeMoveDistance <= 0.0f || deltaTime <= 0.0f)
        {
            return Vector3.zero;
        }

        var requestedDistance = requestedVelocity.magnitude * deltaTime;

        if (requestedDistance <= safeMoveDistance)
        {
            return requestedVelocity;
        }

        var scale = safeMoveDistance / requestedDistance;

        return requestedVelocity * Mathf.Clamp01(scale);
    }
}
