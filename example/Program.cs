// The host's part, and no more: loads the plug-ins as BepInEx's chain loader would, opens the
// game's menu, then plays it from typed input, one action a line, in frames of 1/60 s.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PickYourNumber.Example
{
    static class Program
    {
        /// <summary>
        /// One frame of game time, and the step every Time.Step advances by. A wait of 0.5 s
        /// becomes (int)(0.5 / Frame), about 30 frames, because the cast truncates any fraction.
        /// </summary>
        const float Frame = 1f / 60f;

        static void Main(string[] args)
        {
            // This is read before anything is made, so the mod's component exists and its Awake
            // has run before the Plugin's component is added below.
            bool together = args.Contains("--together");
            if (together)
            {
                LoadMod();
            }
            new GameObject("Pick Your Number and Age").AddComponent<Plugin>();
            if (!args.Contains("--new-profile"))
            {
                // The pref is set before the menu object is made, so PreRunScript can see it from
                // its Awake on. The stub's PlayerPrefs live in memory only, so a fresh process
                // starts with every int at 0.
                PlayerPrefs.SetInt("didbasiccourse", 1);
            }
            new GameObject("Menu").AddComponent<PreRunScript>();
            // The pointer starts at screen centre, which is also where a root transform sits.
            Input.mousePosition = new Vector2(960f, 540f);

            string line;
            while (!Application.quitting && (line = Console.ReadLine()) != null)
            {
                // The line is split only at its first space, so a click label may itself hold
                // spaces.
                string[] words = line.Trim().Split(' ', 2);
                string action = words[0], arg = words.Length > 1 ? words[1].Trim() : "";
                // By default an action gets two frames. Input queued here is read during the first
                // Time.Step and cleared at its end. The second frame runs Start and Update on any
                // components the first frame created.
                int frames = 2;
                switch (action)
                {
                    // A blank line runs no frames and prints nothing.
                    case "": continue;
                    case "character": PreRunScript.characterSelected = int.Parse(arg); break;
                    // With --together, a start goes through the mod's ready-up instead of calling
                    // PreRunScript directly.
                    case "start": if (together) Ready(false); else PreRunScript.instance.StartRun(); break;
                    case "load": Ready(true); break;
                    case "backspace": Input.keysDown.Add(KeyCode.Backspace); break;
                    case "enter": Input.keysDown.Add(KeyCode.Return); break;
                    case "esc": Input.keysDown.Add(KeyCode.Escape); break;
                    case "wait": frames = (int)(float.Parse(arg) / Frame); break;
                    // Destroy only queues the object, and it goes at the end of the first of the
                    // two frames run below.
                    case "close": UnityEngine.Object.Destroy(PreRunScript.instance.gameObject); break;
                    // Click runs its own 61 frames and returns what is left to run: 1 for the
                    // release frame, or 0 when no key matched.
                    case "click": frames = Click(arg); break;
                    default:
                        // A single digit maps onto the row keys, so "7" gives Alpha0 + 7, and
                        // "kp7" maps to Keypad0 + 7. Anything else is reported and skipped without
                        // running frames.
                        if (action.Length == 1 && char.IsDigit(action[0])) Input.keysDown.Add(KeyCode.Alpha0 + (action[0] - '0'));
                        else if (action.Length == 3 && action.StartsWith("kp") && char.IsDigit(action[2])) Input.keysDown.Add(KeyCode.Keypad0 + (action[2] - '0'));
                        else { Console.WriteLine($"Unknown action: {line}"); continue; }
                        break;
                }
                Run(frames);
                // Nothing is shown once the game has quit.
                if (!Application.quitting)
                {
                    Show();
                }
            }
        }

        static void Run(int frames)
        {
            // The loop stops early when a frame quits the game, so no frame ever runs past the
            // quit.
            for (int i = 0; i < frames && !Application.quitting; i++)
            {
                Time.Step(Frame);
            }
            if (Application.quitting)
            {
                // The time is printed with two decimals, and the tests read it back from this
                // line.
                Console.WriteLine($"The game quit at {Time.unscaledTime:0.00} s.");
            }
        }

        // Puts the mouse on the key's centre, gives the hand a second to get there, then clicks.
        static int Click(string label)
        {
            // A key's label sits at the key's centre.
            Transform key = Keypad()?.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)
                .FirstOrDefault(t => t.text.Trim() == label)?.transform;
            // Nothing is clicked when no keypad is open, or when no label matches exactly after
            // trimming.
            if (key == null)
            {
                Console.WriteLine($"No key labelled {label}.");
                return 0;
            }
            Input.mousePosition = RectTransformUtility.WorldToScreenPoint(null, key.position);
            // Sixty frames of 1/60 s each make the one second named above.
            Run(60);
            // The button goes down in one frame and up in the next, because Time.Step clears both
            // sets after every frame.
            Input.buttonsDown.Add(0);
            Run(1);
            Input.buttonsUp.Add(0);
            return 1;
        }

        /// <summary>
        /// This gives null when no live RectTransform is named Keypad, because FindObjectsOfType
        /// skips destroyed objects.
        /// </summary>
        static Transform Keypad() =>
            UnityEngine.Object.FindObjectsOfType<RectTransform>().FirstOrDefault(t => t.gameObject.name == "Keypad");

        // What the player sees: the keypad while it is open, else the run's character.
        static void Show()
        {
            Transform pad = Keypad();
            if (pad != null)
            {
                string Text(int child) => pad.GetChild(child).GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)[0].text;
                // This prints the first text found under the first, second and last children, in
                // that order. The tests look for the entered number among these lines.
                Console.WriteLine($"| {Text(0)}\n| {Text(1)}\n| {Text(pad.childCount - 1)}");
            }
            else if (WoundView.view != null)
            {
                // cInfo is read as height at 0, age at 1 and number at 2.
                int[] c = WoundView.view.cInfo;
                Console.WriteLine($"Run: number {c[2]}, age {c[1]}, height {c[0]} cm");
            }
            else
            {
                Console.WriteLine("Menu");
            }
        }

        // Only with --together is the mod's assembly loaded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void LoadMod() => new GameObject("Multiplayer mod").AddComponent<Together.MultiplayerMod>();

        /// <summary>
        /// Like LoadMod, this is kept out of Main so that compiling Main never touches the mod's
        /// types. The program then runs without that assembly when --together is absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Ready(bool load) => Together.CharacterSelectWait.OnStartOrLoadClicked(load);
    }
}
