/*
 * Decides whether magnetic boots or a grappling hook may attach to a collider's object, optionally
 * face by face. The static helpers resolve the MagneticSurface from a collider or its parents and
 * require it to be active and enabled before asking the instance. The instance checks the
 * object-level switch first. Only when face rules are on does it also match the contact's world
 * normal against the rules' local normals within an angular tolerance. With face rules on and no
 * matching enabled rule, the face is refused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Authorizes stable magnetic attachment on an object or on specific box-mesh faces.
///
/// Add this to every object whose top/bottom and walls should support magnetic boots. Face rules are optional;
/// without them every face uses the object-level authorization switches.
/// </summary>
[DisallowMultipleComponent]
public sealed class MagneticSurface : MonoBehaviour
{
    [Serializable]
    public sealed class MagneticFaceRule
    {
        [Tooltip("Face normal in this object's local space. Examples: top=(0,1,0), right=(1,0,0).")]
        public Vector3 localNormal = Vector3.up;
        [Tooltip("The player may attach magnetic boots to this face.")]
        public bool supportsMagneticBoots = true;
        [Tooltip("The grappling hook may attach to this face.")]
        public bool supportsGrapple = true;
    }

    [Header("Global Magnetic Properties")]
    [SerializeField] private bool supportsMagneticBoots = true;
    [SerializeField] private bool supportsGrapple = true;
    /// <summary>
    /// Half-angle in degrees of the cone around each rule normal that still counts as that face.
    /// </summary>
    [SerializeField, Range(1.0f, 45.0f)] private float faceNormalTolerance = 20.0f;

    [Header("Per-Face Restrictions")]
    [SerializeField] private bool useFaceRules = false;
    [SerializeField] private List<MagneticFaceRule> faceRules = new List<MagneticFaceRule>();

    public bool SupportsMagneticBoots => supportsMagneticBoots;
    public bool SupportsGrapple => supportsGrapple;
    public bool UsesFaceRules => useFaceRules;

    /// <summary>
    /// Returns the surface on the collider's own GameObject, or else the nearest one up the parent
    /// chain, so a child collider uses its parent's settings. A null collider or no surface gives
    /// null.
    /// </summary>
    public static MagneticSurface Find(Collider targetCollider)
    {
        if (targetCollider == null)
        {
            return null;
        }

        var surface = targetCollider.GetComponent<MagneticSurface>();
        return surface != null ? surface : targetCollider.GetComponentInParent<MagneticSurface>();
    }

    public static bool SupportsMagneticBootsAt(Collider targetCollider, Vector3 worldNormal)
    {
        var surface = Find(targetCollider);
        return surface != null &&
            surface.isActiveAndEnabled &&
            surface.SupportsMagneticBootsOnFace(worldNormal);
    }

    public static bool SupportsGrappleAt(Collider targetCollider, Vector3 worldNormal)
    {
        var surface = Find(targetCollider);
        return surface != null &&
            surface.isActiveAndEnabled &&
            surface.SupportsGrappleOnFace(worldNormal);
    }

    /// <summary>
    /// Checks only the object-level boots switch; unlike SupportsMagneticBootsAt it ignores face
    /// rules.
    /// </summary>
    public static bool SupportsBoots(Collider targetCollider)
    {
        var surface = Find(targetCollider);
        return surface != null && surface.isActiveAndEnabled && surface.SupportsMagneticBoots;
    }

    public bool SupportsMagneticBootsOnFace(Vector3 worldNormal)
    {
        if (!supportsMagneticBoots)
        {
            return false;
        }

        // With face rules off, the object switch alone decides; with them on, a matching rule must
        // also allow boots.
        return !useFaceRules || IsFaceEnabled(worldNormal, true);
    }

    public bool SupportsGrappleOnFace(Vector3 worldNormal)
    {
        if (!supportsGrapple)
        {
            return false;
        }

        return !useFaceRules || IsFaceEnabled(worldNormal, false);
    }

    private bool IsFaceEnabled(Vector3 worldNormal, bool boots)
    {
        // A zero-length normal or a null rule list refuses the face rather than matching anything.
        if (worldNormal.sqrMagnitude < 0.0001f || faceRules == null)
        {
            return false;
        }

        // The transpose of localToWorld undoes the normal transform, so it carries a world normal
        // back into local space, scale included; MultiplyVector ignores translation.
        var comparisonNormal = transform.localToWorldMatrix
            .transpose
            .MultiplyVector(worldNormal.normalized)
            .normalized;

        // At the default 20 degrees the cosine is about 0.94. On an unrotated object, a world
        // normal of (0,1,0) against rule (0,1,0) gives a dot of 1 and matches, while a 30 degree
        // tilt gives about 0.87 and is refused.
        var minimumCos = Mathf.Cos(faceNormalTolerance * Mathf.Deg2Rad);

        for (var i = 0; i < faceRules.Count; i++)
        {
            var rule = faceRules[i];
            if (rule == null || rule.localNormal.sqrMagnitude < 0.0001f)
            {
                continue;
            }

            var enabled = boots ? rule.supportsMagneticBoots : rule.supportsGrapple;
            // Rules are checked in order and the first enabled rule within tolerance wins. A rule
            // disabled for this attachment type is skipped rather than acting as a veto, so
            // another rule with a similar normal can still allow the face.
            if (enabled && Vector3.Dot(comparisonNormal, rule.localNormal.normalized) >= minimumCos)
            {
                return true;
            }
        }

        return false;
    }
}
