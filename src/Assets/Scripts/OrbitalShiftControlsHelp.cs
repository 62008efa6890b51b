using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Shows a concise in-level control reference when Tab is pressed. The reference is
/// hidden while the pause menu is open, while the repair minigame is open and once
/// the level has ended.
/// </summary>
[DefaultExecutionOrder(110)]
[DisallowMultipleComponent]
public sealed class OrbitalShiftControlsHelp : MonoBehaviour
{
    [SerializeField] private GameObject helpPanel;

    private OrbitalShiftLevelManager levelManager;
    private RepairMinigameManager repairMinigame;
    private bool pauseIsOpen;

    private void Start()
    {
        levelManager = FindFirstObjectByType<OrbitalShiftLevelManager>();
        repairMinigame = FindFirstObjectByType<RepairMinigameManager>();

        if (helpPanel != null)
            helpPanel.SetActive(false);
    }

    private void Update()
    {
        // End of level and an open repair minigame force the panel hidden every frame, before the
        // Tab check, so Tab cannot reopen it in those states.
        if (levelManager != null && levelManager.IsLevelEnded)
        {
            Hide();
            return;
        }

        if (repairMinigame != null && repairMinigame.IsOpen)
        {
            Hide();
            return;
        }

        // While paused, Tab does nothing. Closing the pause menu does not reopen a panel that
        // SetPaused hid.
        if (pauseIsOpen || Keyboard.current == null)
            return;

        if (Keyboard.current.tabKey.wasPressedThisFrame)
            Toggle();
    }

    public void SetPaused(bool paused)
    {
        pauseIsOpen = paused;

        if (paused)
            Hide();
    }

    public void Hide()
    {
        if (helpPanel != null)
            helpPanel.SetActive(false);
    }

    private void Toggle()
    {
        if (helpPanel == null)
            return;

        helpPanel.SetActive(!helpPanel.activeSelf);
        // The prompt sound plays on both show and hide.
        OrbitalShiftAudioManager.Instance?.PlayTabPrompt();
    }
}
