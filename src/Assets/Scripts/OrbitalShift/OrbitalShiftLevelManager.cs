/*
 * Runs one Orbital Shift level. On Start it finds the player motor, the start and finish platform
 * colliders and every object whose name begins with Repair_Station. It then places the player on
 * the start platform and hands itself to the player's repair interaction controller and to the
 * HUD. Each frame, Update checks for victory, meaning every station is registered and the player
 * is on the finish platform. It also counts time without a reachable grapple target and fails the
 * level after the grace period. EndLevel is the single exit: it saves a win, freezes time,
 * disables the player's scripts and shows a results screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public sealed class OrbitalShiftLevelManager : MonoBehaviour
{
    /// <summary>
    /// Seconds without a reachable grapple target before the level fails; the warning fires
    /// earlier, at 1.8 seconds.
    /// </summary>
    private const float NoTargetGracePeriod = 5f;

    /// <summary>
    /// Stations reported through RegisterRepair; the set makes a repeat report of the same station
    /// count only once.
    /// </summary>
    private readonly HashSet<RepairStation> repairedStations = new HashSet<RepairStation>();
    /// <summary>
    /// Every Repair_Station found in Start; its count is the number of repairs needed for victory.
    /// </summary>
    private readonly List<RepairStation> stations = new List<RepairStation>();
    private SpaceflightMotor playerMotor;
    private MagneticGrapple grapple;
    private Transform player;
    private Collider startPlatform;
    private Collider finishPlatform;
    private OrbitalShiftHUD hud;
    /// <summary>
    /// Seconds accumulated while the grapple has no reachable target; reset to zero as soon as one
    /// appears.
    /// </summary>
    private float noTargetTimer;
    private bool noTargetWarningShown;
    /// <summary>
    /// Set once by EndLevel; it stops Update and turns later RegisterRepair, FailLevel and EndLevel
    /// calls into no-ops.
    /// </summary>
    private bool ended;
    public int RepairedCount
    {
        get { return repairedStations.Count; }
    }
    public int TotalRepairStations
    {
        get { return stations.Count; }
    }

    public bool IsLevelEnded
    {
        get { return ended; }
    }

    /// <summary>
    /// Linear scan comparing squared distances, which gives the same ordering as real distances
    /// without a square root. It skips destroyed entries and stations whose IsRepaired is true, and
    /// returns null before Start or when none remain.
    /// </summary>
    public RepairStation NearestUnrepairedStation
    {
        get
        {
            if (player == null)
            {
                return null;
            }

            RepairStation nearest = null;
            float nearestSqr = float.PositiveInfinity;
            foreach (RepairStation station in stations)
            {
                if (station == null || station.IsRepaired)
                {
                    continue;
                }

                float sqr = (station.transform.position - player.position).sqrMagnitude;
                if (sqr < nearestSqr)
                {
                    nearestSqr = sqr;
                    nearest = station;
                }
            }

            return nearest;
        }
    }

    public Transform ExitTransform
    {
        get { return finishPlatform != null ? finishPlatform.transform : null; }
    }

    /// <summary>
    /// Standing point half a unit above the centre of the finish collider's top face; Vector3.zero
    /// when no finish platform was found.
    /// </summary>
    public Vector3 ExitPosition
    {
        get
        {
            return finishPlatform != null
                ? new Vector3(finishPlatform.bounds.center.x,
                              finishPlatform.bounds.max.y + 0.5f,
                              finishPlatform.bounds.center.z)
                : Vector3.zero;
        }
    }

    private void Start()
    {
        startPlatform = FindCollider("StartPlatform_TopOnly");
        finishPlatform = FindCollider("FinishPlatform_TopOnly");
        playerMotor = UnityEngine.Object.FindFirstObjectByType<SpaceflightMotor>();

        // Without these three objects the level can neither spawn the player nor detect the
        // finish, so the manager disables itself and Update never runs.
        if (playerMotor == null || startPlatform == null || finishPlatform == null)
        {
            Debug.LogError("OrbitalShift: Player, StartPlatform_TopOnly или FinishPlatform_TopOnly не найдены.");
            enabled = false;
            return;
        }

        player = playerMotor.transform;
        grapple = playerMotor.GetComponent<MagneticGrapple>();

        // Collects stations by name prefix and adds a RepairStation component to any match that
        // lacks one, so every entry in stations has the component.
        foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
        {
            if (!t.name.StartsWith("Repair_Station"))
            {
                continue;
            }

            var station = t.GetComponent<RepairStation>();
            if (station == null)
            {
                station = t.gameObject.AddComponent<RepairStation>();
            }
            stations.Add(station);
        }
        var interactionController = player.GetComponent<RepairInteractionController>();
        if (interactionController == null)
        {
            interactionController = player.gameObject.AddComponent<RepairInteractionController>();
        }

        // The controller is initialized before the spawn and the HUD lookup, so it has the manager
        // even if the HUD check below disables this component.
        interactionController.Initialize(this);

        SpawnAtStart();

        hud = UnityEngine.Object.FindFirstObjectByType<OrbitalShiftHUD>();
        if (hud == null)
        {
            Debug.LogError("OrbitalShift: на сцене не найден OrbitalShiftHUD на HUD_Canvas.");
            enabled = false;
            return;
        }

        hud.Initialize(this, player);
        // The cursor is locked only once the HUD is ready; the early return above leaves it
        // unchanged.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private static Collider FindCollider(string objectName)
    {
        GameObject platform = GameObject.Find(objectName);
        return platform != null ? platform.GetComponentInChildren<Collider>() : null;
    }

    private void SpawnAtStart()
    {
        Bounds b = startPlatform.bounds;
        // Places the player at the centre of the start collider, 1.05 units above its top face,
        // with the platform's rotation.
        player.SetPositionAndRotation(
            new Vector3(b.center.x, b.max.y + 1.05f, b.center.z),
            startPlatform.transform.rotation);
        // Clears linear velocity, queued forces and, when a rotation motor is present, spin, so no
        // momentum carries into the spawn.
        playerMotor.SetVelocity(Vector3.zero);
        playerMotor.ClearAccumulatedForces();

        var rotationMotor = playerMotor.GetComponent<SpaceflightRotationMotor>();
        if (rotationMotor != null)
        {
            rotationMotor.ResetRotationVelocity();
        }
    }

    public void RegisterRepair(RepairStation station)
    {
        // HashSet.Add returns false for a station already registered, so the HUD refreshes only on
        // a new repair.
        if (ended || station == null || !repairedStations.Add(station))
        {
            return;
        }
        hud?.Refresh();
    }

    private void Update()
    {
        if (ended || player == null)
        {
            return;
        }

        if (RepairMinigameManager.IsAnyOpen)
        {
            // While the repair panel is open, HUD and mission state must remain unchanged underneath it.
            return;
        }

        // Compares registered repairs with the station count; if no stations were found, reaching
        // the finish wins at once.
        if (repairedStations.Count == stations.Count && IsOnFinishPlatform())
        {
            EndLevel(true);
            return;
        }

        // Example: with no target, the timer passes 1.8 s and the traversal warning fires once,
        // then at 5 s the level fails. Regaining a target before then resets both the timer and
        // the warning.
        if (grapple != null && grapple.HasReachableGrappleTarget())
        {
            noTargetTimer = 0f;
            noTargetWarningShown = false;
        }
        else
        {
            noTargetTimer += Time.deltaTime;
            if (!noTargetWarningShown && noTargetTimer >= 1.8f)
            {
                noTargetWarningShown = true;
                OrbitalShiftCorporateFeedback.NotifyTraversalFailure();
            }
        }

        if (noTargetTimer >= NoTargetGracePeriod)
        {
            EndLevel(false, "NO REACHABLE MAGNETIC PLATFORM");
        }
    }

    private bool IsOnFinishPlatform()
    {
        // ClosestPoint returns the player position itself when the player is inside the collider,
        // giving a distance of zero; otherwise the player must be within 1.15 units of the
        // surface.
        return Vector3.Distance(finishPlatform.ClosestPoint(player.position), player.position) <= 1.15f;
    }

    public void FailLevel(string reason)
    {
        if (ended)
        {
            return;
        }

        EndLevel(false, reason);
    }

    private void EndLevel(bool victory, string failureReason = null)
    {
        if (ended)
        {
            return;
        }
        if (victory)
        {
            // Only a win is written to disk, and this happens before the rest of the end state is
            // set up.
            OrbitalShiftSaveManager.MarkLevelCompleted(SceneManager.GetActiveScene().name);
        }

        ended = true;
        if (victory)
        {
            OrbitalShiftAudioManager.Instance?.PlayVictorySound();
        }
        else
        {
            OrbitalShiftAudioManager.Instance?.PlayDefeatSound();
        }

        UnityEngine.Object.FindFirstObjectByType<OrbitalShiftControlsHelp>()?.Hide();
        OrbitalShiftCorporateFeedback.Instance?.HideNotification();

        // Disables every MonoBehaviour on the player object, including the motor, the grapple and
        // the repair interaction controller.
        if (playerMotor != null)
        {
            MonoBehaviour[] components = playerMotor.GetComponents<MonoBehaviour>();
            foreach (MonoBehaviour component in components)
            {
                component.enabled = false;
            }
        }

        // Freezes scaled time for the end screen; RestartLevel and OnDestroy set it back to 1.
        Time.timeScale = 0f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // A results UI in the scene takes precedence; the HUD end screen is used only when none
        // exists.
        var resultsUI = UnityEngine.Object.FindFirstObjectByType<OrbitalShiftResultsUI>();
        if (resultsUI != null)
        {
            resultsUI.Show(victory, failureReason);
            return;
        }
        hud?.ShowEndScreen(victory, failureReason);
    }

    public void RestartLevel()
    {
        // Time.timeScale is global and survives a scene load, so it is reset before the reload.
        Time.timeScale = 1f;
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    private void OnDestroy()
    {
        // Restores time if the manager is destroyed while the level is frozen, so the next scene
        // does not start paused.
        if (Time.timeScale == 0f)
        {
            Time.timeScale = 1f;
        }
    }
}
