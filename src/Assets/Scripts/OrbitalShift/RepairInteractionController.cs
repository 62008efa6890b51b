/*
 * Each frame, this component finds the closest unrepaired repair station in reach of its object.
 * When R is pressed while the cursor is locked, it opens the repair minigame for that station.
 * Initialize supplies the level manager and finds the scene's RepairMinigameManager; until then
 * Update does nothing. The HUD reads CurrentStation to show its prompt.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[DisallowMultipleComponent]
public sealed class RepairInteractionController : MonoBehaviour
{
    [SerializeField, Min(0.5f)] private float interactionRange = 1.5f;
    private OrbitalShiftLevelManager manager;
    private RepairMinigameManager repairMinigame;
    public RepairStation CurrentStation { get; private set; }

    public void Initialize(OrbitalShiftLevelManager levelManager)
    {
        manager = levelManager;
        repairMinigame = UnityEngine.Object.FindFirstObjectByType<RepairMinigameManager>();
        if (repairMinigame == null)
        {
            Debug.LogError("RepairInteractionController: RepairMinigameManager is missing from this level.", this);
        }
    }

    private void Update()
    {
        if (manager == null || manager.IsLevelEnded)
        {
            return;
        }

        // Clearing CurrentStation while the minigame is open hides the HUD prompt and blocks a
        // second open.
        if (repairMinigame != null && repairMinigame.IsOpen)
        {
            CurrentStation = null;
            return;
        }

        CurrentStation = FindNearestStation();
        Keyboard keyboard = Keyboard.current;
        // Requiring a locked cursor ignores R while the cursor is free for UI.
        if (CurrentStation != null && keyboard != null && keyboard.rKey.wasPressedThisFrame &&
            Cursor.lockState == CursorLockMode.Locked)
        {
            // The station is kept in a local because CurrentStation is cleared first, so the
            // prompt disappears in the same frame.
            RepairStation stationToOpen = CurrentStation;
            CurrentStation = null;
            if (repairMinigame != null)
            {
                repairMinigame.OpenFor(stationToOpen, manager);
            }
        }
    }
    private RepairStation FindNearestStation()
    {
        RepairStation[] stations = UnityEngine.Object.FindObjectsByType<RepairStation>(FindObjectsSortMode.None);
        RepairStation best = null;
        // Starting at interactionRange rejects anything farther. With no candidates, null is
        // returned.
        float bestDistance = interactionRange;
        foreach (RepairStation station in stations)
        {
            if (station == null || station.IsRepaired)
            {
                continue;
            }

            Collider collider = station.GetComponentInChildren<Collider>();
            Vector3 nearestPoint = collider != null
                ? collider.ClosestPoint(transform.position)
                : station.transform.position;
            float distance = Vector3.Distance(transform.position, nearestPoint);
            // The tighter of the two ranges wins. For example, with a player range of 1.5, a
            // station range of 1.0 and a distance of 1.2, the station is rejected. Ties keep the
            // first station found, and the search order is unsorted.
            float allowedDistance = Mathf.Min(interactionRange, station.InteractionRange);
            if (distance <= allowedDistance && distance < bestDistance)
            {
                bestDistance = distance;
                best = station;
            }
        }

        return best;
    }
}
