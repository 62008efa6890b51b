/*
 * Parses typed command lines and drives the running game through UnityHost. Execute splits a line
 * into words and skips blank lines and lines starting with '#'. It then captures Console output
 * while Run dispatches the command, and turns a thrown BadCommand or any other exception into an
 * 'error:' line. Run checks the word count, then converts words with Number, Key and Find before
 * calling UnityHost or invoking UI components directly; tap, look, click, slide and drag each call
 * UnityHost.Step. Show builds a text snapshot of the scene, the cursor, the active UI and the
 * player. The loadedFrame field, set by the sceneLoaded handler, makes the next Execute step once
 * after a scene load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace OrbitalShift.Example
{
    /// <summary>Runs the example's typed commands (one a line) against the running game.</summary>
    public sealed class CommandRunner
    {
        /// <summary>
        /// Key names accepted by press, release and tap. Key maps any casing to the spelling listed
        /// here, and the unknown-key error lists them in this order.
        /// </summary>
        static readonly string[] Keys = { "a", "d", "e", "f", "g", "q", "r", "s", "w", "space", "escape", "tab", "leftButton", "rightButton" };

        /// <summary>
        /// Marks a user error in a command: Execute prints only its message after 'error:', while
        /// any other exception also gets the command word and the exception type.
        /// </summary>
        sealed class BadCommand : Exception
        {
            public BadCommand(string message) : base(message) { }
        }

        /// <summary>
        /// Frame number of the last scene load, or -1 when none is pending. Execute compares it
        /// with Time.frameCount, so a scene loaded in the current frame gets one Step before the
        /// command runs.
        /// </summary>
        int loadedFrame = -1;

        /// <summary>A newly loaded scene (also one loaded before this runner, with no frame run yet) gets its first
        /// frame before the next command, as Unity shows a scene only after Start ran.</summary>
        public CommandRunner()
        {
            // Frame 0 means no frame has run yet, so a scene that is already loaded counts as
            // loaded now and the first command steps once.
            if (Time.frameCount == 0) loadedFrame = 0;
            // Records the frame of each later load, including loads caused by a command's own
            // effects.
            SceneManager.sceneLoaded += (scene, mode) => loadedFrame = Time.frameCount;
        }

        /// <summary>Runs one command and returns what it printed; a bad command gives a line starting "error:".</summary>
        public string Execute(string line)
        {
            // Splitting on null separators splits on any whitespace, and RemoveEmptyEntries drops
            // the gaps, so '  tap   space ' gives two words; a null line counts as empty.
            string[] words = (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return string.Empty;
            // Console output is redirected into a buffer, so anything written during the command
            // comes back with the command's result; the finally block puts the previous writer
            // back even when the command throws.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Runs the pending first frame of a freshly loaded scene before the command
                // touches it.
                if (loadedFrame == Time.frameCount) UnityHost.Step();
                output.Write(Run(words));
            }
            catch (BadCommand error)
            {
                output.WriteLine("error: " + error.Message);
            }
            catch (Exception error)
            {
                // Unexpected failures keep the command word and exception type, e.g. 'error: click
                // failed: InvalidOperationException: ...'.
                output.WriteLine("error: " + words[0] + " failed: " + error.GetType().Name + ": " + error.Message);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        string Run(string[] w)
        {
            string command = w[0].ToLowerInvariant();
            // Expected word count, command included: show takes 1, look, slide and drag take 3,
            // every other command 2. For example, 'look 10 20' is three words.
            int arguments = command == "show" ? 1 : command == "look" || command == "slide" || command == "drag" ? 3 : 2;
            // Only the listed commands are checked, so an unknown command with any word count
            // falls through to the default error.
            if (w.Length != arguments && Array.IndexOf(new[] { "wait", "press", "release", "tap", "look", "click", "slide", "drag", "show" }, command) >= 0)
                throw new BadCommand(command + " takes " + (arguments - 1) + " argument(s)");
            switch (command)
            {
                // wait needs a finite number of at least 0, so 'wait -1' is rejected by Number.
                case "wait": UnityHost.Advance(Number(w[1], 0f)); break;
                case "press": UnityHost.Press(Key(w[1])); break;
                case "release": UnityHost.Release(Key(w[1])); break;
                // tap presses, lets one frame run so the press is seen, then releases; no frame
                // runs after the release.
                case "tap":
                    string key = Key(w[1]);
                    UnityHost.Press(key);
                    UnityHost.Step();
                    UnityHost.Release(key);
                    break;
                case "look":
                    // float.MinValue as the minimum leaves the range open, so any finite
                    // coordinates pass.
                    UnityHost.MoveMouse(new Vector2(Number(w[1], float.MinValue), Number(w[2], float.MinValue)));
                    UnityHost.Step();
                    break;
                case "click":
                    // Find sees only active objects. click then needs an active, enabled and
                    // interactable Button, and invokes onClick directly rather than through
                    // pointer events.
                    Button button = Find(w[1]).GetComponent<Button>();
                    if (button == null || !button.isActiveAndEnabled) throw new BadCommand(w[1] + " has no active button");
                    if (!button.IsInteractable()) throw new BadCommand(w[1] + " is not interactable");
                    button.onClick.Invoke();
                    UnityHost.Step();
                    break;
                case "slide":
                    Slider slider = Find(w[1]).GetComponent<Slider>();
                    if (slider == null || !slider.isActiveAndEnabled) throw new BadCommand(w[1] + " has no active slider");
                    if (!slider.IsInteractable()) throw new BadCommand(w[1] + " is not interactable");
                    // Assigning value goes through the Slider, which clamps it to its range and
                    // raises onValueChanged.
                    slider.value = Number(w[2], float.MinValue);
                    UnityHost.Step();
                    break;
                case "drag": Drag(Find(w[1]), Find(w[2])); break;
                case "show": return Show();
                default: throw new BadCommand("unknown command '" + w[0] + "' (wait, press, release, tap, look, click, slide, drag, show)");
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses with the invariant culture, so '0.5' works on any machine while '0,5' fails; NaN,
        /// infinities and values below min all become BadCommand.
        /// </summary>
        static float Number(string text, float min)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || float.IsNaN(value) || float.IsInfinity(value) || value < min)
                throw new BadCommand("bad number '" + text + "'");
            return value;
        }

        /// <summary>
        /// The comparison ignores case, so 'SPACE' returns 'space'.
        /// </summary>
        static string Key(string name)
        {
            foreach (string key in Keys)
                if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return key;
            throw new BadCommand("unknown key '" + name + "' (" + string.Join(" ", Keys) + ")");
        }

        static GameObject Find(string name)
        {
            // GameObject.Find returns only active objects and, for duplicate names, just one of
            // them; a path such as 'Parent/Child' narrows the search.
            GameObject found = GameObject.Find(name);
            if (found == null) throw new BadCommand("no active object '" + name + "'");
            return found;
        }

        /// <summary>
        /// Simulates a drag by calling the handle's interfaces directly. All begin handlers run at
        /// the handle's centre, then all drag and end handlers run with the pointer at the target's
        /// centre, then one frame runs. A component that implements several interfaces is called
        /// once in each phase.
        /// </summary>
        static void Drag(GameObject handle, GameObject target)
        {
            var pointer = new PointerEventData(EventSystem.current) { position = Centre(handle) };
            var handlers = new List<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in handle.GetComponents<MonoBehaviour>())
                if (behaviour is IBeginDragHandler || behaviour is IDragHandler || behaviour is IEndDragHandler) handlers.Add(behaviour);
            if (handlers.Count == 0) throw new BadCommand(handle.name + " has no drag handler");
            foreach (MonoBehaviour behaviour in handlers) (behaviour as IBeginDragHandler)?.OnBeginDrag(pointer);
            pointer.position = Centre(target);
            foreach (MonoBehaviour behaviour in handlers) (behaviour as IDragHandler)?.OnDrag(pointer);
            foreach (MonoBehaviour behaviour in handlers) (behaviour as IEndDragHandler)?.OnEndDrag(pointer);
            UnityHost.Step();
        }

        // On an overlay canvas world x, y are screen pixels and a rect is centred on its position.
        static Vector2 Centre(GameObject ui) => new Vector2(ui.transform.position.x, ui.transform.position.y);

        /// <summary>
        /// The first line reads like 'scene Level_01 | time scale 1 | cursor Locked hidden'.
        /// </summary>
        static string Show()
        {
            var text = new StringBuilder();
            text.Append("scene ").Append(SceneManager.GetActiveScene().name).Append(" | time scale ").Append(F(Time.timeScale))
                .Append(" | cursor ").Append(Cursor.lockState).Append(Cursor.visible ? " visible\n" : " hidden\n");
            // Each root transform is walked. FindObjectsSortMode.None gives no order between
            // roots, so root order can vary, while Walk keeps child order beneath each root.
            foreach (Transform transform in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (transform.parent == null) Walk(transform, text);

            // A player line is written only when a SpaceflightMotor exists. GetComponentInChildren
            // with true also finds disabled components, and only the parts present on the rig are
            // listed.
            var motor = Object.FindFirstObjectByType<SpaceflightMotor>();
            if (motor != null)
            {
                text.Append("player ").Append(V(motor.transform.position)).Append(" velocity ").Append(V(motor.Velocity));
                var traversal = motor.GetComponentInChildren<MagneticTraversalController>(true);
                if (traversal != null) text.Append(" traversal ").Append(traversal.State);
                var boots = motor.GetComponentInChildren<MagneticBootsController>(true);
                if (boots != null)
                    text.Append(" boots ").Append(boots.IsDocking ? "docking" : boots.IsTransitioningSurface ? "transitioning" : boots.IsDocked ? "docked" : "undocked");
                var grapple = motor.GetComponentInChildren<MagneticGrapple>(true);
                // Likewise attached wins over in flight and retracting, and none of the three
                // prints 'idle'.
                if (grapple != null)
                    text.Append(" grapple ").Append(grapple.IsAttached ? "attached" : grapple.IsProjectileInFlight ? "in flight" : grapple.IsRetracting ? "retracting" : "idle");
                text.Append('\n');
            }

            List<string> sounds = UnityHost.TakePlayedSounds();
            if (sounds.Count > 0) text.Append("sounds: ").Append(string.Join(", ", sounds)).Append('\n');
            return text.ToString();
        }

        // Active Texts as "Name: text" (a button's label as "Button/Label"), Images with a sprite and Slider values, in hierarchy order.
        static void Walk(Transform node, StringBuilder text)
        {
            // The recursion stops at an inactive node, so nothing under a hidden panel is listed.
            if (!node.gameObject.activeSelf) return;
            var label = node.GetComponent<Text>();
            if (label != null && label.enabled && !string.IsNullOrEmpty(label.text))
            {
                // A Text whose parent has a Button gets the parent's name as prefix, e.g. a child
                // 'Text' of 'ResumeButton' prints 'ResumeButton/Text: ...'.
                bool onButton = node.parent != null && node.parent.GetComponent<Button>() != null;
                text.Append(onButton ? node.parent.name + "/" : string.Empty).Append(node.name).Append(": ").Append(label.text).Append('\n');
            }

            var image = node.GetComponent<Image>();
            if (image != null && image.enabled && image.sprite != null)
            {
                var button = node.GetComponent<Button>();
                // Images are listed only with a sprite; a Button on the same object that is not
                // interactable adds the suffix.
                text.Append(node.name).Append(" [").Append(image.sprite.name).Append(button != null && !button.IsInteractable() ? "] not interactable\n" : "]\n");
            }

            var slider = node.GetComponent<Slider>();
            if (slider != null && slider.enabled) text.Append(node.name).Append(": ").Append(F(slider.value)).Append('\n');

            for (int index = 0; index < node.childCount; index++) Walk(node.GetChild(index), text);
        }

        /// <summary>
        /// At most two decimals in the invariant culture, with trailing zeros dropped: 2f gives
        /// '2', 0.5f gives '0.5', 3.14159f gives '3.14'.
        /// </summary>
        static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Formats a vector as '(x, y, z)' using F, e.g. '(0, 1.05, 9)'.
        /// </summary>
        static string V(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
    }
}
