/*
 * Builds the main menu scene in code: a camera, an Input System event system, a screen-space
 * overlay canvas and one OrbitalShiftMenuController that is handed every panel, button, slider and
 * sprite by name through chained Set calls. MenuPanel builds four full-screen panels as siblings
 * under the canvas, and only the main one starts active. MenuSlider pairs each volume slider with
 * a text label on the settings panel. MenuList stacks the level list's active entries again every
 * frame.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace OrbitalShift.Example
{
    public static partial class OrbitalShiftScenes
    {
        /// <summary>
        /// The 1920×1080 reference screen sizes the canvas and every panel. Buttons are 420×80, so
        /// the main panel's buttons at y 120, 20, -80 and -180 sit 100 apart with a 20-unit gap
        /// between them.
        /// </summary>
        static readonly Vector2 MenuScreen = new Vector2(1920f, 1080f), MenuButtonSize = new Vector2(420f, 80f);

        /// <summary>The main menu: panels, buttons, level list, first-launch briefing, audio settings.</summary>
        static void BuildMenu()
        {
            BuildAudioManager();
            var camera = new GameObject("Main Camera", typeof(Camera));
            camera.transform.position = new Vector3(0f, 1f, -10f);
            new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));

            // The canvas position is half the screen size, (960, 540), the centre of a 1920×1080
            // screen.
            GameObject canvasObject = SceneKit.Ui(null, "Canvas", MenuScreen / 2f, MenuScreen, typeof(Canvas));
            canvasObject.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            Transform canvas = canvasObject.transform;
            var menu = SceneKit.Ui(canvas, "OrbitalShiftMenu", Vector2.zero, MenuScreen, typeof(OrbitalShiftMenuController)).GetComponent<OrbitalShiftMenuController>();

            GameObject main = MenuPanel(canvas, "MainPanel", true, "ORBITAL SHIFT");
            menu.Set("mainPanel", main)
                .Set("playButton", SceneKit.UiButton(main.transform, "PlayButton", new Vector2(0f, 120f), MenuButtonSize, "ИГРАТЬ"))
                .Set("levelSelectionButton", SceneKit.UiButton(main.transform, "LevelSelectionButton", new Vector2(0f, 20f), MenuButtonSize, "ВЫБОР УРОВНЯ"))
                .Set("settingsButton", SceneKit.UiButton(main.transform, "SettingsButton", new Vector2(0f, -80f), MenuButtonSize, "НАСТРОЙКИ"))
                .Set("exitButton", SceneKit.UiButton(main.transform, "ExitButton", new Vector2(0f, -180f), MenuButtonSize, "ВЫХОД"));

            GameObject levels = MenuPanel(canvas, "LevelSelectionPanel", false, "ВЫБОР УРОВНЯ");
            // The list content is 600×600 at y 180. Its MenuList places the active entries
            // downward from its own origin, 100 apart.
            GameObject content = SceneKit.Ui(levels.transform, "LevelListContent", new Vector2(0f, 180f), new Vector2(600f, 600f), typeof(MenuList));
            Button template = SceneKit.UiButton(levels.transform, "LevelEntryTemplate", new Vector2(0f, 180f), MenuButtonSize, "УРОВЕНЬ");
            // The template stays inactive so it never shows. Its parent is the level panel, not
            // LevelListContent, so MenuList never stacks it.
            template.gameObject.SetActive(false);
            menu.Set("levelSelectionPanel", levels)
                .Set("levelListContent", (RectTransform)content.transform)
                .Set("levelEntryTemplate", template)
                .Set("completedLevelSprite", new Sprite("LevelCompleted"))
                .Set("availableLevelSprite", new Sprite("LevelAvailable"))
                .Set("lockedLevelSprite", new Sprite("LevelLocked"))
                .Set("levelBackButton", SceneKit.UiButton(levels.transform, "LevelBackButton", new Vector2(0f, -400f), MenuButtonSize, "НАЗАД"));

            GameObject settings = MenuPanel(canvas, "SettingsPanel", false, "НАСТРОЙКИ");
            // The audio settings component sits on the settings panel itself and gets two sliders,
            // music at y 80 and sound effects at y -40.
            settings.AddComponent<OrbitalShiftAudioSettings>()
                .Set("musicVolumeSlider", MenuSlider(settings.transform, "MusicVolumeSlider", 80f, "МУЗЫКА"))
                .Set("sfxVolumeSlider", MenuSlider(settings.transform, "SfxVolumeSlider", -40f, "ЗВУКИ"));
            menu.Set("settingsPanel", settings)
                .Set("settingsBackButton", SceneKit.UiButton(settings.transform, "SettingsBackButton", new Vector2(0f, -200f), MenuButtonSize, "НАЗАД"));

            GameObject briefing = MenuPanel(canvas, "FirstLaunchBriefingPanel", false, "БРИФИНГ");
            SceneKit.UiText(briefing.transform, "BriefingText", new Vector2(0f, 100f), new Vector2(1200f, 300f),
                "Оперативник, орбитальные станции вышли из строя. Почини ремонтные узлы на каждом уровне и доберись до финишной платформы. Корпорация верит в тебя. Почти.");
            menu.Set("firstLaunchBriefingPanel", briefing)
                .Set("firstLaunchConfirmButton", SceneKit.UiButton(briefing.transform, "FirstLaunchConfirmButton", new Vector2(0f, -200f), MenuButtonSize, "ПРИНЯТЬ"));
        }

        static GameObject MenuPanel(Transform canvas, string name, bool active, string title)
        {
            GameObject panel = SceneKit.Ui(canvas, name, Vector2.zero, MenuScreen);
            SceneKit.UiText(panel.transform, "Title", new Vector2(0f, 380f), new Vector2(1200f, 120f), title);
            panel.SetActive(active);
            return panel;
        }

        static Slider MenuSlider(Transform parent, string name, float y, string label)
        {
            // The label takes the slider's name, so MusicVolumeSlider gets MusicVolumeLabel. If
            // both are centred on their positions, the 300-wide label at x -420 spans -570 to -270
            // and the 600-wide slider at x 100 spans -200 to 400.
            SceneKit.UiText(parent, name.Replace("Slider", "Label"), new Vector2(-420f, y), new Vector2(300f, 60f), label);
            return SceneKit.Ui(parent, name, new Vector2(100f, y), new Vector2(600f, 40f), typeof(Slider)).GetComponent<Slider>();
        }

        /// <summary>Stacks the active children top-down, as a vertical layout group would.</summary>
        sealed class MenuList : MonoBehaviour
        {
            [SerializeField] float spacing = 100f;

            /// <summary>
            /// LateUpdate runs after every Update of the frame, so entries added or shown during
            /// Update are placed in the same frame.
            /// </summary>
            void LateUpdate()
            {
                for (int index = 0, row = 0; index < transform.childCount; index++)
                {
                    Transform child = transform.GetChild(index);
                    // Row counts only active RectTransform children, so hidden entries leave no
                    // gap. With children A active, B inactive and C active, A goes to y 0 and C to
                    // y -100, and x is always reset to 0.
                    if (child.gameObject.activeSelf && child is RectTransform rect)
                    {
                        rect.anchoredPosition = new Vector2(0f, -row++ * spacing);
                    }
                }
            }
        }
    }
}
