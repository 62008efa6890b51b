/*
 * Draws a sagging, colliding rope between two points using Verlet integration: each step pins both
 * ends to the given start and end points, moves the inner particles by their implied velocity plus
 * a small downward pull, then runs repeated passes of segment-length correction and collision
 * push-out. The particle arrays persist between calls, so motion carries over from one step to the
 * next. Reset (or the first Simulate after Hide) lays the particles in a straight line, and Render
 * copies the current positions into the line renderer.
 */
using UnityEngine;

/// <summary>
/// Visual Verlet rope. The two endpoints are fixed every solver pass, so the
/// middle particles can sag and collide without ever moving the player.
/// </summary>
public sealed class MagneticCableSimulation
{
    private readonly LineRenderer renderer;
    private readonly Vector3[] positions;
    private readonly Vector3[] previousPositions;
    /// <summary>
    /// Fixed-size buffer for sphere-cast hits, reused for every particle so casts do not allocate;
    /// hits beyond eight are dropped by the query.
    /// </summary>
    private readonly RaycastHit[] hitBuffer = new RaycastHit[8];
    private readonly int solverIterations;
    private readonly float particleRadius;
    private readonly float damping;
    private readonly LayerMask collisionMask;
    private readonly Transform ownerRoot;

    private float cableLength;
    /// <summary>
    /// Cleared by Hide, which makes the next Simulate call Reset and start again from a straight
    /// line.
    /// </summary>
    private bool initialized;

    public MagneticCableSimulation(
        LineRenderer lineRenderer,
        Transform owner,
        int particleCount,
        int iterations,
        float radius,
        float velocityDamping,
        LayerMask obstacles)
    {
        renderer = lineRenderer;
        ownerRoot = owner;
        // At least four particles are kept so there is always at least one inner particle; a
        // request for 2 gives 4.
        int resolvedCount = Mathf.Max(4, particleCount);
        positions = new Vector3[resolvedCount];
        previousPositions = new Vector3[resolvedCount];
        solverIterations = Mathf.Clamp(iterations, 1, 32);
        particleRadius = Mathf.Max(0.005f, radius);
        damping = Mathf.Clamp01(velocityDamping);
        collisionMask = obstacles;

        if (renderer != null)
        {
            renderer.useWorldSpace = true;
            renderer.positionCount = resolvedCount;
            renderer.enabled = false;
        }
    }

    /// <summary>
    /// The rest length is never shorter than the straight gap; with start and end 10 apart and
    /// length 6 it becomes 10. Particles are spaced evenly, so with 28 particles particle i sits at
    /// fraction i/27 along the line.
    /// </summary>
    public void Reset(Vector3 start, Vector3 end, float length)
    {
        cableLength = Mathf.Max(Vector3.Distance(start, end), length);
        for (int i = 0; i < positions.Length; i++)
        {
            float t = i / (float)(positions.Length - 1);
            Vector3 point = Vector3.Lerp(start, end, t);
            positions[i] = point;
            // Setting the previous position equal to the current one gives every particle zero
            // starting velocity.
            previousPositions[i] = point;
        }

        initialized = true;
        Render();
    }

    public void Simulate(Vector3 start, Vector3 end, float length, float deltaTime)
    {
        if (deltaTime <= 0f)
            return;

        if (!initialized)
            Reset(start, end, length);

        cableLength = Mathf.Max(Vector3.Distance(start, end), length);
        int lastIndex = positions.Length - 1;
        positions[0] = start;
        positions[lastIndex] = end;

        float stepSquared = deltaTime * deltaTime;
        for (int i = 1; i < lastIndex; i++)
        {
            Vector3 current = positions[i];
            // Velocity is implied by the last two positions; with damping 0.025 each step keeps
            // 97.5% of the previous motion.
            Vector3 velocity = (current - previousPositions[i]) * (1f - damping);
            previousPositions[i] = current;
            positions[i] = current + velocity + Vector3.down * (0.15f * stepSquared);
        }

        // Even split of the rest length; 10 units over 28 particles gives 27 segments of about
        // 0.37.
        float segmentLength = cableLength / lastIndex;
        for (int solverPass = 0; solverPass < solverIterations; solverPass++)
        {
            // Ends are re-pinned before each pass because the previous pass's collision step could
            // only move inner particles, but keeping them fixed here means the constraint always
            // pulls against the true endpoints.
            positions[0] = start;
            positions[lastIndex] = end;

            for (int i = 0; i < lastIndex; i++)
            {
                Vector3 delta = positions[i + 1] - positions[i];
                float distance = delta.magnitude;
                if (distance < 0.00001f)
                    continue;

                // Fraction of the gap that is too long or short; a 0.5 gap with a 0.37 target
                // moves the pair by 26% of delta in total.
                Vector3 correction = delta * ((distance - segmentLength) / distance);
                if (i == 0)
                {
                    // The first particle is pinned, so the whole correction goes to its neighbour.
                    positions[i + 1] -= correction;
                }
                else if (i + 1 == lastIndex)
                {
                    // The last particle is pinned, so the whole correction goes to the particle
                    // before it.
                    positions[i] += correction;
                }
                else
                {
                    positions[i] += correction * 0.5f;
                    positions[i + 1] -= correction * 0.5f;
                }
            }

            positions[0] = start;
            positions[lastIndex] = end;

            for (int i = 1; i < lastIndex; i++)
                ResolveParticleCollision(i);
        }

        positions[0] = start;
        positions[lastIndex] = end;
        Render();
    }

    /// <summary>
    /// First sweeps a sphere from the particle's previous position toward its new one and stops it
    /// just in front of the nearest hit, then pushes it out of anything it still overlaps, skipping
    /// the owner's own colliders in both stages.
    /// </summary>
    private void ResolveParticleCollision(int index)
    {
        Vector3 position = positions[index];
        Vector3 previous = previousPositions[index];

        Vector3 displacement = position - previous;
        float displacementMagnitude = displacement.magnitude;
        if (displacementMagnitude > 0.00001f)
        {
            int hitCount = Physics.SphereCastNonAlloc(
                previous,
                particleRadius,
                displacement / displacementMagnitude,
                hitBuffer,
                displacementMagnitude,
                collisionMask,
                QueryTriggerInteraction.Ignore);

            float closestDistance = float.PositiveInfinity;
            RaycastHit closestHit = default;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit candidate = hitBuffer[i];
                // Zero-distance hits mean the sphere already started inside that collider; these
                // are left to the overlap stage below.
                if (candidate.collider == null || IsOwnerCollider(candidate.collider) || candidate.distance <= 0f)
                    continue;
                if (candidate.distance < closestDistance)
                {
                    closestDistance = candidate.distance;
                    closestHit = candidate;
                }
            }

            if (closestDistance < float.PositiveInfinity)
            {
                Vector3 normal = closestHit.normal.sqrMagnitude > 0.0001f
                    ? closestHit.normal.normalized
                    : (previous - closestHit.point).normalized;
                position = closestHit.point + normal * (particleRadius + 0.002f);
                Vector3 movement = position - previous;
                float outwardProjection = Vector3.Dot(movement, normal);
                // Rewriting the previous position removes the inward part of the implied velocity,
                // so on the next step the particle slides along the surface instead of driving
                // back into it.
                if (outwardProjection < 0f)
                    previous = position - (movement - normal * outwardProjection);
            }
        }

        Collider[] overlaps = Physics.OverlapSphere(
            position,
            particleRadius,
            collisionMask,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < overlaps.Length; i++)
        {
            Collider candidate = overlaps[i];
            if (candidate == null || IsOwnerCollider(candidate))
                continue;

            Vector3 closest = candidate.ClosestPoint(position);
            Vector3 offset = position - closest;
            float distance = offset.magnitude;
            if (distance >= particleRadius)
                continue;

            Vector3 normal = distance > 0.0001f
                ? offset / distance
                : (position - candidate.bounds.center).normalized;
            position = closest + normal * (particleRadius + 0.002f);
        }

        positions[index] = position;
        previousPositions[index] = previous;
    }

    /// <summary>
    /// Treats the owner transform and all of its children as part of the owner so the cable never
    /// collides with the player that holds it.
    /// </summary>
    private bool IsOwnerCollider(Collider candidate)
    {
        if (ownerRoot == null || candidate == null)
            return false;

        Transform candidateTransform = candidate.transform;
        return candidateTransform == ownerRoot || candidateTransform.IsChildOf(ownerRoot);
    }

    /// <summary>
    /// Does nothing until the particles have been laid out by Reset, so it never draws stale or
    /// empty positions.
    /// </summary>
    public void Render()
    {
        if (renderer == null || !initialized)
            return;

        renderer.positionCount = positions.Length;
        renderer.SetPositions(positions);
        renderer.enabled = true;
    }

    public void Hide()
    {
        initialized = false;
        if (renderer != null)
            renderer.enabled = false;
    }
}
