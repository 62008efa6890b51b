/*
 * Builds the level's screen-space overlay canvas and the components that run it. BuildHud creates
 * HUD_Canvas and its UI objects, then adds each controller component to the canvas object and
 * hands it its parts through chained Set calls keyed by name. BuildRepairMinigame and BuildResults
 * add the cable minigame and the result panels, while Pointer, ResultPanel and ResultButton make
 * the repeated pieces. The object names chosen here are the ones the click, slide, drag and show
 * commands in Commands.cs find and print, so renaming an object changes the commands that reach
 * it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace OrbitalShift.Example
{
    public static partial class OrbitalShiftScenes
    {
        /// <summary>
        /// Shared size for one-line HUD texts, 900 by 50.
        /// </summary>
        static readonly Vector2 HudLine = new Vector2(900f, 50f);

        /// <summary>HUD_Canvas (screen-space overlay): objectives and pointers, the repair minigame, result screens,
        /// pause menu with settings, controls help, corporate notifications and the grapple reticle.</summary>
        static void BuildHud(MagneticGrapple grapple)
        {
            // Position MenuScreen / 2 with size MenuScreen centres the canvas on a screen of that
            // size.
            GameObject canvasObject = SceneKit.Ui(null, "HUD_Canvas", MenuScreen / 2f, MenuScreen, typeof(Canvas));
            // Overlay mode is what Commands.Centre relies on when it treats world x and y of UI
            // objects as screen pixels for drag.
            canvasObject.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            Transform canvas = canvasObject.transform;

            // Objectives, pointers and the fallback end screen.
            GameObject endPanel = SceneKit.Ui(canvas, "EndPanel", Vector2.zero, MenuScreen, typeof(Image));
            // The HUD receives both objective texts, the prompt, both pointers with the distance
            // texts from Pointer's out parameter, and the fallback end panel. EndTitle,
            // EndDescription and RestartButton are children of EndPanel, so deactivating the panel
            // hides them too.
            canvasObject.AddComponent<OrbitalShiftHUD>()
                .Set("repairObjective", SceneKit.UiText(canvas, "RepairObjective", new Vector2(-480f, 480f), HudLine, ""))
                .Set("exitObjective", SceneKit.UiText(canvas, "ExitObjective", new Vector2(-480f, 430f), HudLine, ""))
                .Set("interactionPrompt", SceneKit.UiText(canvas, "InteractionPrompt", new Vector2(0f, -160f), HudLine, ""))
                .Set("exitPointer", Pointer(canvas, "ExitPointer", out Text exitDistance)).Set("exitDistance", exitDistance)
                .Set("repairPointer", Pointer(canvas, "RepairPointer", out Text repairDistance)).Set("repairDistance", repairDistance)
                .Set("endPanel", endPanel)
                .Set("endTitle", SceneKit.UiText(endPanel.transform, "EndTitle", new Vector2(0f, 120f), HudLine, ""))
                .Set("endDescription", SceneKit.UiText(endPanel.transform, "EndDescription", new Vector2(0f, 40f), HudLine, ""))
                .Set("restartButton", SceneKit.UiButton(endPanel.transform, "RestartButton", new Vector2(0f, -120f), MenuButtonSize, "ПЕРЕЗАПУСК"));

            // Grapple reticle at the screen centre.
            GameObject reticle = SceneKit.Ui(canvas, "Reticle", Vector2.zero, new Vector2(64f, 64f), typeof(CanvasGroup));
            // The reticle root carries a CanvasGroup, which sets alpha and raycast blocking for
            // the dot, ring, distance label and indicator under it together. The dot and ring go
            // in as one Graphic array. The grapple is the player's, passed in from BuildPlayer.
            canvasObject.AddComponent<GrappleReticleUI>()
                .Set("grapple", grapple)
                .Set("reticleGraphics", new Graphic[]
                {
                    SceneKit.Ui(reticle.transform, "ReticleDot", Vector2.zero, new Vector2(8f, 8f), typeof(Image)).GetComponent<Image>(),
                    SceneKit.Ui(reticle.transform, "ReticleRing", Vector2.zero, new Vector2(48f, 48f), typeof(Image)).GetComponent<Image>()
                })
                .Set("reticleCanvasGroup", reticle.GetComponent<CanvasGroup>())
                .Set("distanceLabel", SceneKit.UiText(reticle.transform, "DistanceLabel", new Vector2(0f, -48f), new Vector2(200f, 40f), ""))
                .Set("reachabilityIndicator", SceneKit.Ui(reticle.transform, "ReachabilityIndicator", new Vector2(0f, 40f), new Vector2(16f, 16f), typeof(Image)).GetComponent<Image>());

            // These are built after the reticle, so their panels are later siblings and draw above
            // it on the overlay.
            BuildRepairMinigame(canvasObject);
            BuildResults(canvasObject);

            // Pause menu and its audio settings (panels and sliders as the menu scene makes them).
            GameObject pause = MenuPanel(canvas, "PausePanel", true, "ПАУЗА");
            // Settings is a separate panel beside the pause panel, not inside it, and it holds the
            // audio settings component with the music and sound sliders.
            GameObject settings = MenuPanel(canvas, "SettingsPanel", true, "НАСТРОЙКИ");
            settings.AddComponent<OrbitalShiftAudioSettings>()
                .Set("musicVolumeSlider", MenuSlider(settings.transform, "MusicVolumeSlider", 80f, "МУЗЫКА"))
                .Set("sfxVolumeSlider", MenuSlider(settings.transform, "SfxVolumeSlider", -40f, "ЗВУКИ"));
            // The pause controller receives both panels and five buttons. The pause panel's
            // RestartButton shares its name with the one on EndPanel, so 'click RestartButton'
            // reaches whichever of the active ones GameObject.Find returns.
            canvasObject.AddComponent<OrbitalShiftPauseMenuController>()
                .Set("pausePanel", pause).Set("settingsPanel", settings)
                .Set("resumeButton", SceneKit.UiButton(pause.transform, "ResumeButton", new Vector2(0f, 150f), MenuButtonSize, "ПРОДОЛЖИТЬ"))
                .Set("levelSelectionButton", SceneKit.UiButton(pause.transform, "LevelSelectionButton", new Vector2(0f, 50f), MenuButtonSize, "ВЫБОР УРОВНЯ"))
                .Set("settingsButton", SceneKit.UiButton(pause.transform, "SettingsButton", new Vector2(0f, -50f), MenuButtonSize, "НАСТРОЙКИ"))
                .Set("restartButton", SceneKit.UiButton(pause.transform, "RestartButton", new Vector2(0f, -150f), MenuButtonSize, "ПЕРЕЗАПУСК"))
                .Set("settingsBackButton", SceneKit.UiButton(settings.transform, "SettingsBackButton", new Vector2(0f, -200f), MenuButtonSize, "НАЗАД"));

            // Tab controls help.
            GameObject help = MenuPanel(canvas, "HelpPanel", true, "УПРАВЛЕНИЕ");
            // The bindings listed here are all among the keys that press, release and tap accept.
            SceneKit.UiText(help.transform, "ControlsText", Vector2.zero, new Vector2(1200f, 500f),
                "Мышь: обзор   ЛКМ: выстрел крюком / подтянуться   ПКМ: отпустить трос   G: вернуть крюк\n" +
                "W/S, A/D, Q/E: наклон, разворот, крен   WASD на поверхности: ходьба   Пробел: оттолкнуться\n" +
                "R: ремонт у станции   Esc: пауза   Tab: эта подсказка");
            canvasObject.AddComponent<OrbitalShiftControlsHelp>().Set("helpPanel", help);

            // Corporate notifications.
            GameObject notification = SceneKit.Ui(canvas, "NotificationPanel", new Vector2(560f, 400f), new Vector2(700f, 120f), typeof(Image), typeof(CanvasGroup));
            // The notification panel sits up and to the right at (560, 400), with its own
            // CanvasGroup so the background and text change together.
            canvasObject.AddComponent<OrbitalShiftCorporateFeedback>()
                .Set("notificationPanel", notification).Set("notificationGroup", notification.GetComponent<CanvasGroup>())
                .Set("notificationText", SceneKit.UiText(notification.transform, "NotificationText", Vector2.zero, new Vector2(660f, 100f), ""));
        }

        /// <summary>
        /// Makes a pointer root with an Arrow image and a distance text 40 below it. The text's
        /// name swaps 'Pointer' for 'Distance', so 'ExitPointer' gives 'ExitDistance', and the text
        /// comes back through the out parameter.
        /// </summary>
        static RectTransform Pointer(Transform canvas, string name, out Text distance)
        {
            GameObject pointer = SceneKit.Ui(canvas, name, Vector2.zero, new Vector2(48f, 48f));
            SceneKit.Ui(pointer.transform, "Arrow", Vector2.zero, new Vector2(32f, 32f), typeof(Image));
            distance = SceneKit.UiText(pointer.transform, name.Replace("Pointer", "Distance"), new Vector2(0f, -40f), new Vector2(160f, 36f), "");
            return (RectTransform)pointer.transform;
        }

        /// <summary>The cable minigame: four subsystem handles on the left (each showing its symbol), four target sockets
        /// on the right (RepairMinigameManager gives each the symbol of the source it belongs to), three cable segments a wire.</summary>
        static void BuildRepairMinigame(GameObject canvasObject)
        {
            // The panel is 1100 by 720, large enough for the rows at x ±380 and the status and
            // cancel lines at y ±320.
            GameObject panel = SceneKit.Ui(canvasObject.transform, "RepairPanel", Vector2.zero, new Vector2(1100f, 720f), typeof(Image));
            // WireLayer covers the whole panel and is the panel's first child, so every wire line
            // drawn in it sits beneath the handles and sockets made after it.
            var wireLayer = (RectTransform)SceneKit.Ui(panel.transform, "WireLayer", Vector2.zero, new Vector2(1100f, 720f)).transform;
            // Start symbol names, one a row, in row order.
            string[] symbols = { "CableCircuit", "MagneticModule", "ServiceSystem", "PowerCircuit" };
            var starts = new Image[4];
            var targets = new Image[4];
            var backgrounds = new Image[4];
            var handles = new RepairWireDragHandle[4];
            var lines = new Image[12];
            for (int i = 0; i < 4; i++)
            {
                // Rows run from top to bottom: y = 210, 70, -70, -210 for i = 0 to 3, with handles
                // at x -380 and sockets at x 380.
                float y = 210f - i * 140f;
                // Names count from 1 (DragHandle_1 to DragHandle_4) while the arrays are 0-based.
                GameObject handle = SceneKit.Ui(panel.transform, "DragHandle_" + (i + 1), new Vector2(-380f, y), new Vector2(110f, 110f), typeof(RepairWireDragHandle));
                handles[i] = handle.GetComponent<RepairWireDragHandle>();
                starts[i] = SceneKit.Ui(handle.transform, "StartSymbol_" + (i + 1), Vector2.zero, new Vector2(96f, 96f), typeof(Image)).GetComponent<Image>();
                starts[i].sprite = new Sprite(symbols[i]);
                // Each socket is a background image with its symbol image as a child; the socket
                // symbol gets no sprite here.
                backgrounds[i] = SceneKit.Ui(panel.transform, "TargetBackground_" + (i + 1), new Vector2(380f, y), new Vector2(110f, 110f), typeof(Image)).GetComponent<Image>();
                targets[i] = SceneKit.Ui(backgrounds[i].transform, "TargetSymbol_" + (i + 1), Vector2.zero, new Vector2(96f, 96f), typeof(Image)).GetComponent<Image>();
            }
            // Three segments a wire: index i is wire i / 3 + 1, segment i % 3 + 1, so lines[7] is
            // WireLine_3_2. The manager receives the array in this order.
            for (int i = 0; i < 12; i++)
                lines[i] = SceneKit.Ui(wireLayer, "WireLine_" + (i / 3 + 1) + "_" + (i % 3 + 1), Vector2.zero, new Vector2(10f, 10f), typeof(Image)).GetComponent<Image>();

            // The manager is added only after every part exists, so each reference handed to it is
            // already built.
            var minigame = canvasObject.AddComponent<RepairMinigameManager>()
                .Set("panel", panel).Set("wireLayer", wireLayer)
                .Set("statusLabel", SceneKit.UiText(panel.transform, "StatusLabel", new Vector2(0f, 320f), HudLine, ""))
                .Set("cancelButton", SceneKit.UiButton(panel.transform, "CancelButton", new Vector2(0f, -320f), MenuButtonSize, "ОТМЕНА"))
                .Set("startSymbols", starts).Set("targetSymbols", targets).Set("targetBackgrounds", backgrounds)
                .Set("wireLines", lines).Set("dragHandles", handles);
            // Each handle gets the manager and its 0-based index, which matches its place in
            // dragHandles. This can only run once the manager exists.
            for (int i = 0; i < 4; i++)
                handles[i].Configure(minigame, i);
        }

        /// <summary>Victory, defeat and campaign-ending panels; each has a ResultCard with its title and description.</summary>
        static void BuildResults(GameObject canvasObject)
        {
            Transform canvas = canvasObject.transform;
            GameObject victory = ResultPanel(canvas, "VictoryPanel", "МИССИЯ ВЫПОЛНЕНА", "Все ремонтные станции восстановлены. Вы добрались до выхода.");
            GameObject defeat = ResultPanel(canvas, "DefeatPanel", "МИССИЯ ПРОВАЛЕНА", "Не удалось завершить задание.");
            // Only the defeat card gets the extra CorporateRemark text, found by the 'ResultCard'
            // name that ResultPanel gives every card.
            SceneKit.UiText(defeat.transform.Find("ResultCard"), "CorporateRemark", new Vector2(0f, -60f), HudLine, "");
            GameObject ending = ResultPanel(canvas, "CampaignEndingPanel", "КАМПАНИЯ ЗАВЕРШЕНА",
                "Все станции сектора снова работают. Корпорация благодарит вас и напоминает о сверхурочных.");
            // Victory and defeat cards each place restart at x 240 and level selection at x -240,
            // while the ending card has a single centred continue button.
            canvasObject.AddComponent<OrbitalShiftResultsUI>()
                .Set("victoryPanel", victory).Set("defeatPanel", defeat).Set("campaignEndingPanel", ending)
                .Set("campaignEndingContinueButton", ResultButton(ending, "CampaignEndingContinueButton", 0f, "ПРОДОЛЖИТЬ"))
                .Set("victoryRestartButton", ResultButton(victory, "VictoryRestartButton", 240f, "ПЕРЕЗАПУСК"))
                .Set("victoryLevelSelectionButton", ResultButton(victory, "VictoryLevelSelectionButton", -240f, "ВЫБОР УРОВНЯ"))
                .Set("defeatRestartButton", ResultButton(defeat, "DefeatRestartButton", 240f, "ПЕРЕЗАПУСК"))
                .Set("defeatLevelSelectionButton", ResultButton(defeat, "DefeatLevelSelectionButton", -240f, "ВЫБОР УРОВНЯ"));
        }

        /// <summary>
        /// Makes a full-screen backdrop of size MenuScreen holding a 1000 by 560 card, with the
        /// title at y 180 and the description at y 60; ResultButton later puts buttons at y -200.
        /// </summary>
        static GameObject ResultPanel(Transform canvas, string name, string title, string description)
        {
            GameObject panel = SceneKit.Ui(canvas, name, Vector2.zero, MenuScreen, typeof(Image));
            GameObject card = SceneKit.Ui(panel.transform, "ResultCard", Vector2.zero, new Vector2(1000f, 560f), typeof(Image));
            SceneKit.UiText(card.transform, "ResultTitle", new Vector2(0f, 180f), HudLine, title);
            SceneKit.UiText(card.transform, "ResultDescription", new Vector2(0f, 60f), HudLine, description);
            return panel;
        }

        /// <summary>
        /// Finds the card by name under the panel, so it depends on ResultPanel naming it
        /// 'ResultCard'.
        /// </summary>
        static Button ResultButton(GameObject panel, string name, float x, string label) =>
            SceneKit.UiButton(panel.transform.Find("ResultCard"), name, new Vector2(x, -200f), MenuButtonSize, label);
    }
}
