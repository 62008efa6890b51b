/*
 * Runs the in-level pause menu. Escape toggles between play and a paused state that sets
 * Time.timeScale to 0, frees the cursor and has FirstPersonLookController suppress pointer
 * capture. Update gives Escape to the first matching case in this order: ignored after the level
 * ends, cancels an open repair minigame, closes settings, then pauses or resumes. Leaving for
 * level selection sets OrbitalShiftMenuController.OpenLevelSelectionKey so the menu opens there,
 * and every exit path restores timeScale to 1 because it persists across scene loads.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Execution order 100 runs this Update after scripts that use the default order 0.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(100)]
public sealed class OrbitalShiftPauseMenuController : MonoBehaviour
{
    [Header("Panels")]
    [SerializeField] private GameObject pausePanel;
    [SerializeField] private GameObject settingsPanel;

    [Header("Pause buttons")]
    [SerializeField] private Button resumeButton;
    [SerializeField] private Button levelSelectionButton;
    [SerializeField] private Button settingsButton;
    [SerializeField] private Button restartButton;
    private OrbitalShiftControlsHelp controlsHelp;
    private RepairMinigameManager repairMinigame;

    [Header("Settings")]
    [SerializeField] private Button settingsBackButton;

    private OrbitalShiftLevelManager levelManager;
    private bool isPaused;

    public bool IsPaused => isPaused;

    private void Start()
    {
        // References are looked up once; any of them may be null, and each use checks for that.
        levelManager = FindFirstObjectByType<OrbitalShiftLevelManager>();
        controlsHelp = FindFirstObjectByType<OrbitalShiftControlsHelp>();
        repairMinigame = FindFirstObjectByType<RepairMinigameManager>();
        // Clears any pointer-capture suppression left over from a previous scene.
        FirstPersonLookController.SetPointerCaptureSuppressed(false);

        AddListener(resumeButton, Resume);
        AddListener(levelSelectionButton, OpenLevelSelection);
        AddListener(settingsButton, OpenSettings);
        AddListener(restartButton, RestartLevel);
        AddListener(settingsBackButton, CloseSettings);

        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }

        if (settingsPanel != null)
        {
            settingsPanel.SetActive(false);
        }

        Time.timeScale = 1f;
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame)
        {
            return;
        }

        // After the level ends, Escape does nothing, leaving the results screen in control.
        if (levelManager != null && levelManager.IsLevelEnded)
        {
            return;
        }

        // An open repair minigame takes Escape first, so the key cancels the minigame instead of
        // pausing.
        if (repairMinigame != null && repairMinigame.IsOpen)
        {
            repairMinigame.Cancel();
            return;
        }

        if (settingsPanel != null && settingsPanel.activeSelf)
        {
            CloseSettings();
            return;
        }

        if (isPaused)
        {
            Resume();
        }
        else
        {
            Pause();
        }
    }

    /// <summary>
    /// Restores pointer capture and the time scale when the object is destroyed, for example on
    /// restart or when leaving while paused.
    /// </summary>
    private void OnDestroy()
    {
        FirstPersonLookController.SetPointerCaptureSuppressed(false);
        Time.timeScale = 1f;
    }

    private void Pause()
    {
        // Time.timeScale 0 stops physics and scaled-time updates until Resume or an exit path sets
        // it back to 1.
        isPaused = true;
        controlsHelp?.SetPaused(true);
        FirstPersonLookController.SetPointerCaptureSuppressed(true);
        Time.timeScale = 0f;

        if (settingsPanel != null)
        {
            settingsPanel.SetActive(false);
        }

        if (pausePanel != null)
        {
            pausePanel.SetActive(true);
        }

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private void Resume()
    {
        isPaused = false;
        controlsHelp?.SetPaused(false);
        FirstPersonLookController.SetPointerCaptureSuppressed(false);
        Time.timeScale = 1f;

        if (settingsPanel != null)
        {
            settingsPanel.SetActive(false);
        }

        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }

        // Locks and hides the cursor again for first-person control.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private void OpenSettings()
    {
        // Pausing first makes sure time is stopped and the cursor is freed even if settings opens
        // without the pause panel.
        if (!isPaused)
        {
            Pause();
        }

        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }

        if (settingsPanel != null)
        {
            settingsPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Returns to the pause panel; the game stays paused.
    /// </summary>
    private void CloseSettings()
    {
        if (settingsPanel != null)
        {
            settingsPanel.SetActive(false);
        }

        if (pausePanel != null)
        {
            pausePanel.SetActive(true);
        }
    }

    private void OpenLevelSelection()
    {
        Time.timeScale = 1f;
        // The flag is saved before loading so the menu's Start reads 1 and opens level selection.
        PlayerPrefs.SetInt(OrbitalShiftMenuController.OpenLevelSelectionKey, 1);
        PlayerPrefs.Save();
        SceneManager.LoadScene("Menu");
    }

    private void RestartLevel()
    {
        Time.timeScale = 1f;
        // Reloads the active scene by name, which resets its state.
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    private static void AddListener(Button button, UnityAction action)
    {
        if (button == null)
        {
            return;
        }

        button.onClick.RemoveListener(action);
        button.onClick.AddListener(action);
    }
}
