/*
 * Shows the end-of-level result. Show is called with the outcome; it turns on one of the victory,
 * defeat or campaign-ending panels, frees the cursor and suppresses first-person pointer capture.
 * On defeat it fills the defeat card's description and a random remark from
 * OrbitalShiftCorporateFeedback. A first win on Level_03 shows the campaign-ending panel in place
 * of the victory panel until OrbitalShiftSaveManager records the ending as seen. Each button
 * restores timeScale and pointer capture before reloading the current scene or loading the Menu
 * scene.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class OrbitalShiftResultsUI : MonoBehaviour
{
    [Header("Result panels")]
    [SerializeField] private GameObject victoryPanel;
    [SerializeField] private GameObject defeatPanel;

    [Header("Campaign ending - Level_03 only")]
    [SerializeField] private GameObject campaignEndingPanel;
    [SerializeField] private Button campaignEndingContinueButton;

    [Header("Victory buttons")]
    [SerializeField] private Button victoryRestartButton;
    [SerializeField] private Button victoryLevelSelectionButton;

    [Header("Defeat buttons")]
    [SerializeField] private Button defeatRestartButton;
    [SerializeField] private Button defeatLevelSelectionButton;

    private string currentSceneName;

    private void Awake()
    {
        // The scene name is captured in Awake so that restart and the Level_03 check use the scene
        // this UI belongs to.
        currentSceneName = SceneManager.GetActiveScene().name;

        if (victoryPanel != null)
        {
            victoryPanel.SetActive(false);
        }

        if (defeatPanel != null)
        {
            defeatPanel.SetActive(false);
        }

        if (campaignEndingPanel != null)
        {
            campaignEndingPanel.SetActive(false);
        }

        AddListener(campaignEndingContinueButton, ContinueAfterCampaignEnding);

        AddListener(victoryRestartButton, RestartCurrentLevel);
        AddListener(defeatRestartButton, RestartCurrentLevel);

        AddListener(victoryLevelSelectionButton, OpenLevelSelection);
        AddListener(defeatLevelSelectionButton, OpenLevelSelection);
    }

    private void OnDestroy()
    {
        FirstPersonLookController.SetPointerCaptureSuppressed(false);
    }

    public void Show(bool victory, string failureReason = null)
    {
        // The description is replaced only for a defeat with a non-empty reason; otherwise the
        // panel keeps its existing text.
        if (!victory && !string.IsNullOrEmpty(failureReason) && defeatPanel != null)
        {
            var descriptionTransform = defeatPanel.transform.Find("ResultCard/ResultDescription");
            var descriptionText = descriptionTransform != null ? descriptionTransform.GetComponent<Text>() : null;
            if (descriptionText != null)
            {
                // Two known English reasons map to fixed localized texts; any other reason is
                // shown as given.
                descriptionText.text = failureReason switch
                {
                    "SUIT ENERGY DEPLETED" => "ЭНЕРГИЯ КОСТЮМА ИСЧЕРПАНА",
                    "NO REACHABLE MAGNETIC PLATFORM" => "НЕТ ДОСТУПНЫХ МАГНИТНЫХ ПОВЕРХНОСТЕЙ",
                    _ => failureReason,
                };
            }
        }


        // The remark lives under the defeat panel. On victory it is cleared and hidden; on defeat
        // it gets a new random remark on each call.
        Transform remarkTransform = defeatPanel != null
            ? defeatPanel.transform.Find("ResultCard/CorporateRemark")
            : null;
        Text corporateRemark = remarkTransform != null ? remarkTransform.GetComponent<Text>() : null;
        if (corporateRemark != null)
        {
            corporateRemark.text = victory
                ? string.Empty
                : OrbitalShiftCorporateFeedback.GetRandomDeathRemark();
            corporateRemark.gameObject.SetActive(!victory);
        }

        FirstPersonLookController.SetPointerCaptureSuppressed(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        if (victoryPanel != null)
        {
            victoryPanel.SetActive(victory);
        }

        // Example: a win on Level_03 before the ending has been seen shows only the
        // campaign-ending panel, while a later win there, or a win on any other level, shows the
        // victory panel. If the campaign panel is not assigned, the victory panel is shown
        // instead.
        bool showCampaignEnding = victory
            && string.Equals(currentSceneName, "Level_03", System.StringComparison.OrdinalIgnoreCase)
            && !OrbitalShiftSaveManager.HasSeenCampaignEnding
            && campaignEndingPanel != null;

        if (campaignEndingPanel != null)
        {
            campaignEndingPanel.SetActive(showCampaignEnding);
        }

        if (victoryPanel != null)
        {
            // This overrides the earlier SetActive(victory) so the victory panel stays hidden
            // while the campaign ending is shown.
            victoryPanel.SetActive(victory && !showCampaignEnding);
        }

        if (defeatPanel != null)
        {
            defeatPanel.SetActive(!victory);
        }
    }

    private void ContinueAfterCampaignEnding()
    {
        // Recording the ending as seen keeps later Level_03 wins on the normal victory panel. The
        // flag is cleared so the menu opens on its main panel.
        OrbitalShiftSaveManager.MarkCampaignEndingSeen();
        Time.timeScale = 1f;
        FirstPersonLookController.SetPointerCaptureSuppressed(false);
        PlayerPrefs.SetInt(OrbitalShiftMenuController.OpenLevelSelectionKey, 0);
        PlayerPrefs.Save();
        SceneManager.LoadScene("Menu");
    }

    private void RestartCurrentLevel()
    {
        Time.timeScale = 1f;
        FirstPersonLookController.SetPointerCaptureSuppressed(false);
        SceneManager.LoadScene(currentSceneName);
    }

    private void OpenLevelSelection()
    {
        Time.timeScale = 1f;
        FirstPersonLookController.SetPointerCaptureSuppressed(false);
        // The flag is saved before loading so the menu's Start opens level selection.
        PlayerPrefs.SetInt(OrbitalShiftMenuController.OpenLevelSelectionKey, 1);
        PlayerPrefs.Save();
        SceneManager.LoadScene("Menu");
    }

    /// <summary>
    /// Removing the action before adding it keeps repeated calls from registering the same method
    /// twice on a button; a null button is ignored.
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
