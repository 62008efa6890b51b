/*
 * Drives the main menu scene. It switches between the main, level selection, settings and
 * first-launch briefing panels, builds the level list from Build Settings scenes whose names start
 * with Level_, and loads the chosen scene. Completion and briefing state come from
 * OrbitalShiftSaveManager, and a level unlocks only when every level sorted before it is
 * completed. Start wires the buttons, builds the list and reads the OpenLevelSelectionKey flag,
 * which other scenes set, to choose the first panel. Loads go through LoadLevel or
 * ShowFirstLaunchBriefing so that an unseen briefing appears before the first level.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class OrbitalShiftMenuController : MonoBehaviour
{
    /// <summary>
    /// The pause menu writes this key before returning to the menu scene. The main menu reads it once.
    /// </summary>
    public const string OpenLevelSelectionKey = "OrbitalShift.Menu.OpenLevelSelection";

    [Header("Panels")]
    [SerializeField] private GameObject mainPanel;
    [SerializeField] private GameObject levelSelectionPanel;
    [SerializeField] private GameObject settingsPanel;

    [Header("Main menu buttons")]
    [SerializeField] private Button playButton;
    [SerializeField] private Button levelSelectionButton;
    [SerializeField] private Button settingsButton;
    [SerializeField] private Button exitButton;

    [Header("Level selection")]
    [SerializeField] private RectTransform levelListContent;
    [SerializeField] private Button levelEntryTemplate;
    [SerializeField] private Sprite availableLevelSprite;
    [SerializeField] private Sprite lockedLevelSprite;
    [SerializeField] private Sprite completedLevelSprite;
    [SerializeField] private Button levelBackButton;

    [Header("First-launch narrative")]
    [SerializeField] private GameObject firstLaunchBriefingPanel;
    [SerializeField] private Button firstLaunchConfirmButton;

    [Header("Settings")]
    [SerializeField] private Button settingsBackButton;

    /// <summary>
    /// Entries cloned from levelEntryTemplate by the last BuildLevelList call, kept so the next
    /// rebuild can destroy them before cloning new ones.
    /// </summary>
    private readonly List<Button> spawnedLevelButtons = new List<Button>();
    /// <summary>
    /// Read by CloseSettings to choose between reopening level selection and showing the main
    /// panel; OpenSettingsFromMain sets it to false.
    /// </summary>
    private bool returnToLevelSelectionAfterSettings;
    /// <summary>
    /// Scene to load once the briefing is confirmed; null when no briefing is pending.
    /// </summary>
    private string pendingBriefingSceneName;

    private void Start()
    {
        // Time.timeScale is global and survives scene loads, so a pause or result screen that left
        // it at 0 would freeze the menu; the cursor is freed for the same reason after
        // first-person play.
        Time.timeScale = 1f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        AddListener(playButton, PlayFirstAvailableLevel);
        AddListener(levelSelectionButton, OpenLevelSelection);
        AddListener(settingsButton, OpenSettingsFromMain);
        AddListener(exitButton, ExitGame);
        AddListener(levelBackButton, CloseLevelSelection);
        AddListener(settingsBackButton, CloseSettings);
        AddListener(firstLaunchConfirmButton, ConfirmFirstLaunchBriefing);

        if (firstLaunchBriefingPanel != null)
        {
            firstLaunchBriefingPanel.SetActive(false);
        }

        BuildLevelList();

        // The flag is read and then cleared at once, so only the first menu load after it was set
        // opens level selection; later visits start on the main panel.
        bool shouldOpenLevelSelection = PlayerPrefs.GetInt(OpenLevelSelectionKey, 0) == 1;
        PlayerPrefs.SetInt(OpenLevelSelectionKey, 0);
        if (shouldOpenLevelSelection)
        {
            OpenLevelSelection();
            return;
        }

        ShowMainPanel();
    }

    private void OnDestroy()
    {
        Time.timeScale = 1f;
    }

    private void BuildLevelList()
    {
        if (levelListContent == null || levelEntryTemplate == null)
        {
            Debug.LogError("OrbitalShift Menu: level list content or entry template is not assigned.", this);
            return;
        }

        // Destroy removes objects at the end of the frame, so the old entries can still sit under
        // levelListContent while the new ones are added in this call.
        for (int index = 0; index < spawnedLevelButtons.Count; index++)
        {
            if (spawnedLevelButtons[index] != null)
            {
                Destroy(spawnedLevelButtons[index].gameObject);
            }
        }

        spawnedLevelButtons.Clear();

        List<string> levels = GetBuildSettingsLevels();
        if (levels.Count == 0)
        {
            Debug.LogWarning("OrbitalShift Menu: no enabled Level_* scenes were found in Build Settings.", this);
            return;
        }

        levels.Sort(CompareLevelNames);
        for (int index = 0; index < levels.Count; index++)
        {
            string levelName = levels[index];
            bool completed = IsCompleted(levelName);
            // A level is available only if all levels before it in sorted order are completed.
            // Example: with Level_01 completed, Level_02 not and Level_03 completed, Level_03 is
            // locked and shows the locked sprite even though it is completed.
            bool available = ArePreviousLevelsCompleted(levels, index);

            Button entry = Instantiate(levelEntryTemplate, levelListContent);
            entry.gameObject.name = "LevelEntry_" + levelName;
            entry.gameObject.SetActive(true);
            entry.onClick.RemoveAllListeners();
            // Locked entries stay visible but cannot be clicked, and they get no click listener
            // below.
            entry.interactable = available;

            Image image = entry.GetComponent<Image>();
            if (image != null)
            {
                Sprite sprite = completed && available
                    ? completedLevelSprite
                    : available
                        ? availableLevelSprite
                        : lockedLevelSprite;

                // A null sprite leaves the template's own image in place.
                if (sprite != null)
                {
                    image.sprite = sprite;
                }
            }

            Text text = entry.GetComponentInChildren<Text>(true);
            if (text != null)
            {
                text.text = DisplayLevelName(levelName);
                // Locked entries get grey, partly transparent text.
                text.color = available ? Color.white : new Color(0.72f, 0.72f, 0.72f, 0.85f);
            }

            if (available)
            {
                // The lambda calls LoadLevel rather than LoadLevelImmediately, so clicking the
                // first level can still bring up the briefing.
                string capturedSceneName = levelName;
                entry.onClick.AddListener(() => LoadLevel(capturedSceneName));
            }

            spawnedLevelButtons.Add(entry);
        }
    }

    /// <summary>
    /// Collects the file names of build scenes that start with Level_ in any letter case; for
    /// example, a path ending in Level_02.unity yields Level_02. Entries with an empty path are
    /// skipped, and the list is returned sorted by CompareLevelNames.
    /// </summary>
    private static List<string> GetBuildSettingsLevels()
    {
        List<string> result = new List<string>();
        for (int index = 0; index < SceneManager.sceneCountInBuildSettings; index++)
        {
            string path = SceneUtility.GetScenePathByBuildIndex(index);
            if (string.IsNullOrEmpty(path))
            {
                continue;
            }

            string name = System.IO.Path.GetFileNameWithoutExtension(path);
            if (name.StartsWith("Level_", System.StringComparison.OrdinalIgnoreCase))
            {
                result.Add(name);
            }
        }

        result.Sort(CompareLevelNames);
        return result;
    }

    /// <summary>
    /// Orders names by number when both suffixes after Level_ parse as integers, so Level_2 comes
    /// before Level_10 and Level_01 ties with Level_1. If either suffix is not a number, the whole
    /// names are compared ordinally, ignoring case.
    /// </summary>
    private static int CompareLevelNames(string left, string right)
    {
        string leftSuffix = left.StartsWith("Level_", System.StringComparison.OrdinalIgnoreCase)
            ? left.Substring("Level_".Length)
            : left;
        string rightSuffix = right.StartsWith("Level_", System.StringComparison.OrdinalIgnoreCase)
            ? right.Substring("Level_".Length)
            : right;

        if (int.TryParse(leftSuffix, out int leftNumber) && int.TryParse(rightSuffix, out int rightNumber))
        {
            return leftNumber.CompareTo(rightNumber);
        }

        return System.StringComparer.OrdinalIgnoreCase.Compare(left, right);
    }

    /// <summary>
    /// Returns true for index 0 because the loop body never runs; each later index checks
    /// completion of every earlier entry.
    /// </summary>
    private static bool ArePreviousLevelsCompleted(List<string> levels, int index)
    {
        for (int previous = 0; previous < index; previous++)
        {
            if (!IsCompleted(levels[previous]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Strips the Level_ prefix and prepends the fixed on-screen label, keeping leading zeros, so
    /// Level_01 shows 01.
    /// </summary>
    private static string DisplayLevelName(string sceneName)
    {
        string suffix = sceneName.StartsWith("Level_", System.StringComparison.OrdinalIgnoreCase)
            ? sceneName.Substring("Level_".Length)
            : sceneName;
        return "УРОВЕНЬ " + suffix;
    }

    private static bool IsCompleted(string sceneName)
    {
        return OrbitalShiftSaveManager.IsLevelCompleted(sceneName);
    }

    /// <summary>
    /// Before the briefing has been seen, Play opens the briefing for the first sorted level. After
    /// that it loads the first level that is unlocked but not completed; with Level_01 and Level_02
    /// completed and Level_03 not, that is Level_03. The loop finds nothing only when every level
    /// is completed, and then the first level is replayed.
    /// </summary>
    private void PlayFirstAvailableLevel()
    {
        List<string> levels = GetBuildSettingsLevels();
        levels.Sort(CompareLevelNames);

        if (!OrbitalShiftSaveManager.HasSeenFirstLaunchBriefing && levels.Count > 0)
        {
            ShowFirstLaunchBriefing(levels[0]);
            return;
        }

        for (int index = 0; index < levels.Count; index++)
        {
            if (ArePreviousLevelsCompleted(levels, index) && !IsCompleted(levels[index]))
            {
                LoadLevel(levels[index]);
                return;
            }
        }

        if (levels.Count > 0)
        {
            LoadLevel(levels[0]);
            return;
        }

        Debug.LogError("OrbitalShift Menu: no available levels are configured in Build Settings.");
    }

    private void LoadLevel(string sceneName)
    {
        // Catches direct list clicks on Level_01 so the briefing still appears before that level
        // is first played.
        if (string.Equals(sceneName, "Level_01", System.StringComparison.OrdinalIgnoreCase)
            && !OrbitalShiftSaveManager.HasSeenFirstLaunchBriefing)
        {
            ShowFirstLaunchBriefing(sceneName);
            return;
        }

        LoadLevelImmediately(sceneName);
    }

    private void ShowFirstLaunchBriefing(string sceneName)
    {
        // Without the panel or its confirm button, the level loads directly and the briefing is
        // not marked as seen.
        if (firstLaunchBriefingPanel == null || firstLaunchConfirmButton == null)
        {
            Debug.LogError("OrbitalShift Menu: FirstLaunchBriefingPanel or its confirm button is not assigned. Loading the first level without the briefing.", this);
            LoadLevelImmediately(sceneName);
            return;
        }

        // Other panels are hidden so that only the briefing and its confirm button are shown.
        pendingBriefingSceneName = sceneName;
        if (mainPanel != null)
        {
            mainPanel.SetActive(false);
        }

        if (levelSelectionPanel != null)
        {
            levelSelectionPanel.SetActive(false);
        }

        if (settingsPanel != null)
        {
            settingsPanel.SetActive(false);
        }

        firstLaunchBriefingPanel.SetActive(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private void ConfirmFirstLaunchBriefing()
    {
        // Falls back to Level_01 if no scene was stored.
        string sceneName = string.IsNullOrEmpty(pendingBriefingSceneName)
            ? "Level_01"
            : pendingBriefingSceneName;

        // Marking the briefing as seen before loading keeps LoadLevel and PlayFirstAvailableLevel
        // from showing it again.
        OrbitalShiftSaveManager.MarkFirstLaunchBriefingSeen();
        pendingBriefingSceneName = null;
        LoadLevelImmediately(sceneName);
    }

    /// <summary>
    /// Resets the time scale and clears and saves the level selection flag, so the next menu load
    /// starts on the main panel unless a pause or results screen sets the flag again.
    /// </summary>
    private static void LoadLevelImmediately(string sceneName)
    {
        Time.timeScale = 1f;
        PlayerPrefs.SetInt(OpenLevelSelectionKey, 0);
        PlayerPrefs.Save();
        SceneManager.LoadScene(sceneName);
    }

    private void OpenLevelSelection()
    {
        // The list is rebuilt on every open so lock and completion states reflect progress saved
        // since the last build.
        BuildLevelList();

        if (mainPanel != null)
        {
            mainPanel.SetActive(false);
        }

        if (settingsPanel != null)
        {
            settingsPanel.SetActive(false);
        }

        if (firstLaunchBriefingPanel != null)
        {
            firstLaunchBriefingPanel.SetActive(false);
        }

        if (levelSelectionPanel != null)
        {
            levelSelectionPanel.SetActive(true);
        }
    }

    private void CloseLevelSelection()
    {
        ShowMainPanel();
    }

    private void OpenSettingsFromMain()
    {
        // Settings opened from here always return to the main panel.
        returnToLevelSelectionAfterSettings = false;

        if (mainPanel != null)
        {
            mainPanel.SetActive(false);
        }

        if (levelSelectionPanel != null)
        {
            levelSelectionPanel.SetActive(false);
        }

        if (settingsPanel != null)
        {
            settingsPanel.SetActive(true);
        }
    }

    private void CloseSettings()
    {
        if (settingsPanel != null)
        {
            settingsPanel.SetActive(false);
        }

        if (returnToLevelSelectionAfterSettings)
        {
            OpenLevelSelection();
            return;
        }

        ShowMainPanel();
    }

    private void ShowMainPanel()
    {
        if (mainPanel != null)
        {
            mainPanel.SetActive(true);
        }

        if (levelSelectionPanel != null)
        {
            levelSelectionPanel.SetActive(false);
        }

        if (settingsPanel != null)
        {
            settingsPanel.SetActive(false);
        }

        if (firstLaunchBriefingPanel != null)
        {
            firstLaunchBriefingPanel.SetActive(false);
        }
    }

    private static void ExitGame()
    {
        Application.Quit();
    }

    /// <summary>
    /// Removing the action before adding it keeps repeated calls from registering the same method
    /// twice on one button; a null button is ignored.
    /// </summary>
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
