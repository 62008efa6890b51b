/*
 * Empty component marked obsolete; the attribute points callers to OrbitalShiftLevelManager.
 */
using System;
using UnityEngine;

[Obsolete("Use OrbitalShiftLevelManager.")]
public sealed class OrbitalShiftLevelController : MonoBehaviour
{
}
