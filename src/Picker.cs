/*
 * Shows a full-screen keypad overlay that collects a number, an age and a height in that order
 * before the menu continues, and holds a hidden full-screen clip that ends the game. Picker.Open
 * builds the overlay from a loaded keypad prefab and records the instance in a static field. Each
 * frame, Update moves a hand sprite that acts as the cursor, handles hover, clicks and keyboard
 * input, and feeds Press, Confirm, Skip and Back. Each confirmed or skipped stage writes Plugin's
 * pending values and moves on; after the third stage, Proceed closes the overlay and calls the
 * menu's callback. Jumpscare is preloaded when secrets are on, started by a digit sequence, and
 * released with the picker unless it is running; Wav decodes its sound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace PickYourNumber
{
    // Walks number -> age -> height, then hands back to the menu.
    internal class Picker : MonoBehaviour
    {
        /// <summary>
        /// Scales both the cloned keypad and the hand sprite by the same factor, so the hand stays
        /// in proportion to the keys.
        /// </summary>
        private const float Scale = 0.82f;
        /// <summary>
        /// Holds the one open picker. It is set only after Build and MakeHand succeed in Open, and
        /// cleared in Close and OnDestroy. Update checks current != this after each action to see
        /// whether that action closed the picker, and if so skips the rest of the frame.
        /// </summary>
        private static Picker current;

        /// <summary>
        /// True from a successful Open until the overlay is closed or destroyed.
        /// </summary>
        public static bool IsOpen
        {
            get { return current != null; }
        }

        private PreRunScript menu;
        private Action done;
        /// <summary>
        /// Stage 0, 1 or 2. It indexes mins, maxs, saved, picked, StageNames and StageWords alike.
        /// </summary>
        private int stage;
        private TMPro.TextMeshProUGUI header;
        private TMPro.TextMeshProUGUI display;
        private TMPro.TextMeshProUGUI tipText;
        private string typed = "";
        /// <summary>
        /// typed holds the current stage's digits. seq holds recent digits for the hidden sequence
        /// and is reset by the clear key, Backspace and every EnterStage.
        /// </summary>
        private string seq = "";
        /// <summary>
        /// Unscaled time until which Refresh shows the display in red after a rejected Confirm.
        /// </summary>
        private float flashUntil;
        private readonly List<PadButton> buttons = new List<PadButton>();
        /// <summary>
        /// Keeps the text typed on each stage, so moving back and forth restores it. Null means the
        /// stage was never left, and EnterStage then offers the stored last value instead.
        /// </summary>
        private readonly string[] saved = new string[3];
        /// <summary>
        /// -1 means skipped or not yet chosen, the same value Skip passes on.
        /// </summary>
        private readonly int[] picked = { -1, -1, -1 };

        private RectTransform rootRect;
        private RectTransform hand;
        private Image handImg;
        private Sprite[] handFrames;
        private Vector2 handPos;
        private Vector2 handVel;
        /// <summary>
        /// Restored in OnDestroy only when a hand exists, since only MakeHand hides the cursor.
        /// </summary>
        private bool cursorWasVisible = true;

        private static readonly Color HandColor = new Color(1f, 1f, 1f, 0.8235294f);
        private static readonly string[] StageNames = { "NUMBER", "AGE", "HEIGHT" };
        private static readonly string[] StageWords = { "number", "age", "height" };
        /// <summary>
        /// Filled in Build from Plugin's ranges. The height range depends on the selected
        /// character.
        /// </summary>
        private int[] mins;
        private int[] maxs;

        /// <summary>
        /// Returns false, so the caller can go on as normal, when the prefab is missing or Build
        /// rejects its layout; in the second case the holder is destroyed so no empty overlay
        /// stays. With a 1920x1080 reference and a match of 0.5, every offset below is in reference
        /// units, scaled by a blend of screen width and height.
        /// </summary>
        public static bool Open(PreRunScript menu, Action done)
        {
            GameObject keypadPrefab = Resources.Load<GameObject>("Special/LifepodMinigame");
            if (keypadPrefab == null)
            {
                Plugin.Log.LogWarning("Keypad art not found, starting normally.");
                return false;
            }

            GameObject holder = new GameObject("PickYourNumber");
            Canvas canvas = holder.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above ordinary canvases but below the Jumpscare canvas, which uses 32767.
            canvas.sortingOrder = 30000;
            CanvasScaler scaler = holder.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            holder.AddComponent<GraphicRaycaster>();

            // Stretched to the whole canvas at 0.88 alpha, so the menu behind is almost hidden.
            GameObject dim = new GameObject("Dim");
            dim.transform.SetParent(holder.transform, false);
            Image shade = dim.AddComponent<Image>();
            shade.color = new Color(0f, 0f, 0f, 0.88f);
            RectTransform dimRect = dim.GetComponent<RectTransform>();
            dimRect.anchorMin = Vector2.zero;
            dimRect.anchorMax = Vector2.one;
            dimRect.offsetMin = Vector2.zero;
            dimRect.offsetMax = Vector2.zero;

            GameObject padClone = Instantiate(keypadPrefab, holder.transform, false);
            padClone.name = "Keypad";
            RectTransform padRect = padClone.GetComponent<RectTransform>();
            padRect.localScale = new Vector3(Scale, Scale, 1f);
            padRect.anchoredPosition = new Vector2(0f, 40f);

            // The picker lives on the holder, so Close destroying gameObject removes the whole
            // overlay and runs OnDestroy.
            Picker picker = holder.AddComponent<Picker>();
            picker.menu = menu;
            picker.done = done;
            picker.rootRect = holder.GetComponent<RectTransform>();

            if (!picker.Build(padClone.transform))
            {
                Destroy(holder);
                return false;
            }
            // MakeHand may leave no hand if a frame is missing. The picker still works then,
            // because PointerScreen falls back to the mouse position.
            picker.MakeHand(holder.transform);
            current = picker;
            // The clip loads only when secrets are on; OnDestroy's Release frees it if the
            // sequence never fires.
            if (Plugin.Secrets.Value)
            {
                Jumpscare.Preload();
            }
            return true;
        }

        /// <summary>
        /// A key's label is taken to be its first child. Returns null for a childless transform,
        /// and callers check for that.
        /// </summary>
        private static TMPro.TextMeshProUGUI TextOf(Transform t)
        {
            return t.childCount > 0 ? t.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>() : null;
        }

        /// <summary>
        /// Order matters: Under searches from the last added button backwards, so later buttons win
        /// where they overlap.
        /// </summary>
        private void AddButton(GameObject g, Action onClick)
        {
            PadButton b = new PadButton();
            b.Rect = g.GetComponent<RectTransform>();
            b.Img = g.GetComponent<Image>();
            b.Click = onClick;
            buttons.Add(b);
        }

        /// <summary>
        /// Expects this child layout: 0 header, 1 display, 2 clear key, 3 to 12 digit keys. Fewer
        /// than 13 children, or a header or display without text, is rejected. Raycasting is
        /// switched off on every graphic because Under resolves clicks against the hand's point,
        /// not through the UI event system.
        /// </summary>
        private bool Build(Transform pad)
        {
            if (pad.childCount < 13)
            {
                return false;
            }
            foreach (Graphic g in pad.GetComponentsInChildren<Graphic>(true))
            {
                g.raycastTarget = false;
            }
            header = TextOf(pad.GetChild(0));
            display = TextOf(pad.GetChild(1));
            if (header == null || display == null)
            {
                return false;
            }
            // The words can shrink rather than spill over the edge.
            header.enableAutoSizing = true;
            header.fontSizeMax = 36f;
            header.fontSizeMin = 14f;

            Transform clearKey = pad.GetChild(2);
            // The clear key empties typed and seq but leaves saved alone, and uses the "0" beep.
            AddButton(clearKey.gameObject, delegate { Beep("0"); typed = ""; seq = ""; });
            for (int i = 3; i < 13; i++)
            {
                Transform key = pad.GetChild(i);
                TMPro.TextMeshProUGUI label = TextOf(key);
                if (label == null)
                {
                    continue;
                }
                // Captured in a local per pass, so each delegate presses its own key's text. Press
                // ignores any label that is not a single digit.
                string digit = label.text.Trim();
                AddButton(key.gameObject, delegate { Press(digit); });
            }

            // Skip and Confirm are clones of the clear key, so they share its art. They sit side
            // by side below the pad, at x -180 and 180.
            GameObject skip = Instantiate(clearKey.gameObject, pad, false);
            skip.name = "Skip";
            Shape(skip, new Vector2(-180f, -470f), new Vector2(330f, 110f), "SKIP", 46f);
            AddButton(skip, Skip);

            GameObject confirm = Instantiate(clearKey.gameObject, pad, false);
            confirm.name = "Confirm";
            Shape(confirm, new Vector2(180f, -470f), new Vector2(330f, 110f), "CONFIRM", 46f);
            AddButton(confirm, Confirm);

            // Cloned from the header so it takes the same font. Its background image is hidden,
            // leaving only grey text.
            GameObject tip = Instantiate(pad.GetChild(0).gameObject, pad, false);
            tip.name = "Tip";
            RectTransform tipRect = tip.GetComponent<RectTransform>();
            tipRect.anchoredPosition = new Vector2(0f, -585f);
            Image tipBack = tip.GetComponent<Image>();
            if (tipBack != null)
            {
                tipBack.enabled = false;
            }
            tipText = TextOf(tip.transform);
            if (tipText != null)
            {
                tipText.enableAutoSizing = true;
                tipText.fontSizeMax = 24f;
                tipText.fontSizeMin = 12f;
                tipText.color = new Color(0.75f, 0.75f, 0.75f);
            }

            // Index 0 is used as the minimum and index 1 as the maximum.
            int[] height = Plugin.HeightRange(PreRunScript.characterSelected);
            mins = new[] { Plugin.Min, Plugin.MinAge, height[0] };
            maxs = new[] { Plugin.Max, Plugin.MaxAge, height[1] };
            // Sets the header and display before the first frame is drawn.
            EnterStage(0);
            return true;
        }

        private int LastFor(int s)
        {
            // 0 reads the number and 1 the age; any other value reads the height.
            return s == 0 ? Plugin.LastNumber.Value : s == 1 ? Plugin.LastAge.Value : Plugin.LastHeight.Value;
        }

        /// <summary>
        /// The text shown comes from saved first. Failing that, it is the stored last value if that
        /// is in the current range, otherwise empty. For example, with an age range of 18 to 99, a
        /// last age of 25 shows "25y" and Enter accepts it at once, while 120 shows "_y".
        /// </summary>
        private void EnterStage(int s)
        {
            stage = s;
            string back = saved[s];
            if (back == null)
            {
                // Offer your last one, so you can just press Confirm to use it again.
                int last = LastFor(s);
                back = last >= mins[s] && last <= maxs[s] ? last.ToString() : "";
            }
            typed = back;
            seq = "";
            flashUntil = 0f;
            // For example, stage 1 with 18 and 99 gives "PICK YOUR AGE  (18 - 99)".
            header.text = "PICK YOUR " + StageNames[s] + "  (" + mins[s] + " - " + maxs[s] + ")";
            if (tipText != null)
            {
                string esc = s == 0 ? "Esc = back" : "Esc = back to your " + StageWords[s - 1];
                tipText.text = "Step " + (s + 1) + " of 3.  Type with the keypad or your keyboard.  Enter = confirm,  "
                    + esc + ".\nSkip lets the game pick a random " + StageWords[s] + ", like normal.";
            }
            Refresh();
        }

        /// <summary>
        /// Copies all three entries of picked to Plugin each time, not just the current one. After
        /// stage 2, Proceed closes the picker and hands control back to the menu.
        /// </summary>
        private void Next(int value)
        {
            picked[stage] = value;
            saved[stage] = typed;
            Plugin.Pending = picked[0];
            Plugin.PendingAge = picked[1];
            Plugin.PendingHeight = picked[2];
            if (stage < 2)
            {
                EnterStage(stage + 1);
                return;
            }
            Proceed();
        }

        private void MakeHand(Transform root)
        {
            // Character 2 uses the "alt" sprite set. Frames 0 and 1 are idle poses, chosen at
            // random, and frame 2 is the click pose.
            string suffix = PreRunScript.characterSelected == 2 ? "alt" : "";
            handFrames = new[]
            {
                Hands.Get("handPointIdle1" + suffix),
                Hands.Get("handPointIdle2" + suffix),
                Hands.Get("handPointClick" + suffix)
            };
            // With any frame missing, no hand is built and the system cursor stays as it was.
            if (handFrames[0] == null || handFrames[1] == null || handFrames[2] == null)
            {
                return;
            }

            GameObject h = new GameObject("Hand");
            h.transform.SetParent(root, false);
            // Drawn after the dim layer and the keypad, so it stays on top.
            h.transform.SetAsLastSibling();
            handImg = h.AddComponent<Image>();
            handImg.raycastTarget = false;
            handImg.color = HandColor;
            handImg.sprite = handFrames[UnityEngine.Random.Range(0, 2)];

            hand = h.GetComponent<RectTransform>();
            hand.anchorMin = hand.anchorMax = new Vector2(0.5f, 0.5f);
            // The pivot is the point hand.position refers to, and PointerScreen uses that point
            // for hover and clicks.
            hand.pivot = new Vector2(0.25420797f, 0.86340046f);
            hand.sizeDelta = new Vector2(768.0077f, 1890.0189f);
            hand.localScale = new Vector3(Scale, Scale, 1f);
            // Starts at the mouse, so the hand does not glide in from the centre.
            handPos = MouseLocal();
            hand.anchoredPosition = handPos;

            // The hand is the cursor now; the system one would fight it.
            cursorWasVisible = Cursor.visible;
            Cursor.visible = false;
        }

        /// <summary>
        /// Converts the mouse's screen pixels into the root canvas's local space. A null camera
        /// suits a screen-space overlay canvas. The call's success result is not checked.
        /// </summary>
        private Vector2 MouseLocal()
        {
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, Input.mousePosition, null, out local);
            return local;
        }

        // Where the hand points, in screen pixels, so hovering a
        // button means putting the fingertip on it.
        private Vector2 PointerScreen()
        {
            // Without a hand, the raw mouse position is used instead.
            return hand != null
                ? RectTransformUtility.WorldToScreenPoint(null, hand.position)
                : (Vector2)Input.mousePosition;
        }

        /// <summary>
        /// Sets position, size and label. Auto-sizing lets the text shrink from fontSize down to 14
        /// to fit.
        /// </summary>
        private static void Shape(GameObject g, Vector2 pos, Vector2 size, string label, float fontSize)
        {
            RectTransform r = g.GetComponent<RectTransform>();
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            TMPro.TextMeshProUGUI t = TextOf(g.transform);
            if (t != null)
            {
                t.text = label;
                t.enableAutoSizing = true;
                t.fontSizeMax = fontSize;
                t.fontSizeMin = 14f;
            }
        }

        private static void Beep(string n)
        {
            // Any exception from Sound.Play is swallowed, so input handling carries on without the
            // sound.
            try { Sound.Play("beep" + n, Vector2.zero); } catch (Exception) { }
        }

        /// <summary>
        /// Order: reject non-digits, beep, check the hidden sequence, then apply the length limit.
        /// The sequence check comes first, so it still sees digits when the display is full.
        /// </summary>
        private void Press(string n)
        {
            if (n.Length != 1 || n[0] < '0' || n[0] > '9')
            {
                return;
            }
            Beep(n);

            // Only on the number page.
            if (stage == 0 && Plugin.Secrets.Value)
            {
                // Digits ending in "2296" set off the hidden extra.
                seq += n;
                // Keeps only the last 8 digits, which is enough to test the four-digit ending
                // while bounding growth.
                if (seq.Length > 8)
                {
                    seq = seq.Substring(seq.Length - 8);
                }
                if (seq.EndsWith("2296"))
                {
                    // Close clears current before Run, so Update sees current != this and stops
                    // for the frame. Run sets running before OnDestroy fires, so Release then
                    // leaves the clip alone.
                    Close();
                    Jumpscare.Run();
                    return;
                }
            }

            // The digit count of the maximum; for example, a maximum of 220 allows 3 digits.
            int limit = maxs[stage].ToString().Length;
            if (typed.Length >= limit)
            {
                return;
            }
            // Refuses a leading zero, so typed never starts with 0.
            if (typed.Length == 0 && n == "0")
            {
                return;
            }
            typed += n;
        }

        /// <summary>
        /// Returns -1 for empty or unparsable text, which fails Valid whenever the minimum is zero
        /// or more.
        /// </summary>
        private int Value()
        {
            int v;
            return int.TryParse(typed, out v) ? v : -1;
        }

        private bool Valid()
        {
            int v = Value();
            return v >= mins[stage] && v <= maxs[stage];
        }

        /// <summary>
        /// Invalid input flashes red for 1.2 seconds with a beep. Valid input is stored as the last
        /// value for next time, logged, and passed to Next.
        /// </summary>
        private void Confirm()
        {
            if (!Valid())
            {
                flashUntil = Time.unscaledTime + 1.2f;
                Beep("0");
                return;
            }
            int v = Value();
            if (stage == 0)
            {
                Plugin.LastNumber.Value = v;
            }
            else if (stage == 1)
            {
                Plugin.LastAge.Value = v;
            }
            else
            {
                Plugin.LastHeight.Value = v;
            }
            Plugin.Log.LogInfo("Picked " + StageWords[stage] + " " + v + ".");
            Next(v);
        }

        // -1 is the menu's own "surprise me".
        private void Skip()
        {
            // Leaves the stored last values alone; Next still saves whatever was typed.
            Plugin.Log.LogInfo("Skipped the " + StageWords[stage] + ". The game picks it.");
            Next(-1);
        }

        /// <summary>
        /// On a later stage it keeps the typed text and steps back one stage. On stage 0 it resets
        /// all pending values to -1 and closes without calling done.
        /// </summary>
        private void Back()
        {
            if (stage > 0)
            {
                saved[stage] = typed;
                EnterStage(stage - 1);
                return;
            }
            Plugin.Pending = -1;
            Plugin.PendingAge = -1;
            Plugin.PendingHeight = -1;
            Close();
        }

        private void Proceed()
        {
            // done is read before Close. The callback runs only while the menu still exists.
            Action cont = done;
            Close();
            if (menu != null && cont != null)
            {
                cont();
            }
        }

        private void Close()
        {
            // Clears current at once, so the checks in Update see it in the same frame; Destroy
            // takes effect at the end of the frame.
            if (current == this)
            {
                current = null;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// "_" stands for empty input. The suffix follows the stage: "#" before a number, "y" after
        /// an age, "cm" after a height. Red while flashing, grey while partly typed and out of
        /// range: with an age range of 18 to 99, typing "1" shows a grey "1y" until "18".
        /// </summary>
        private void Refresh()
        {
            if (display == null)
            {
                return;
            }
            string shown = typed.Length == 0 ? "_" : typed;
            string text = stage == 0 ? "#" + shown : stage == 1 ? shown + "y" : shown + "cm";
            if (Time.unscaledTime < flashUntil)
            {
                display.text = "<color=#ff5050>" + text + "</color>";
            }
            else if (typed.Length > 0 && !Valid())
            {
                display.text = "<color=#bbbbbb>" + text + "</color>";
            }
            else
            {
                display.text = text;
            }
        }

        private PadButton Under(Vector2 screen)
        {
            // Later children are drawn later, so search backwards.
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                PadButton b = buttons[i];
                // Inactive buttons are skipped. Returns null when no button contains the point.
                if (b.Rect != null && b.Rect.gameObject.activeInHierarchy
                    && RectTransformUtility.RectangleContainsScreenPoint(b.Rect, screen, null))
                {
                    return b;
                }
            }
            return null;
        }

        // Follows the mouse with a bit of lag, and tilts a little with
        // how fast it is moving.
        private void MoveHand()
        {
            if (hand == null)
            {
                return;
            }
            // dt is capped at 0.05 so a long frame cannot jump the hand. The follow factor dt*10
            // is about 0.17 at 60 fps. Example: a move of 20 units at dt 1/60 gives 20/2 = 10;
            // blended from 0 by half, that is 5, so the hand tilts 2.5 degrees. The tilt is
            // clamped to ±30.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            Vector2 prev = handPos;
            handPos = Vector2.Lerp(handPos, MouseLocal(), dt * 10f);
            handVel = Vector2.Lerp(handVel, dt > 0f ? (handPos - prev) / (dt * 120f) : Vector2.zero, 0.5f);
            hand.anchoredPosition = handPos;
            hand.localEulerAngles = new Vector3(0f, 0f, Mathf.Clamp(handVel.x * 0.5f, -30f, 30f));

            // The click pose shows while the button is held, and a random idle pose returns on
            // release.
            if (Input.GetMouseButtonDown(0))
            {
                handImg.sprite = handFrames[2];
            }
            if (Input.GetMouseButtonUp(0))
            {
                handImg.sprite = handFrames[UnityEngine.Random.Range(0, 2)];
            }
        }

        /// <summary>
        /// Closes if the menu is gone. The order is: hand, button tints, mouse click, digit keys,
        /// Backspace, Enter or Escape, then Refresh. The pressed grey lasts 0.12 seconds and takes
        /// precedence over the gold hover tint.
        /// </summary>
        private void Update()
        {
            if (menu == null)
            {
                Close();
                return;
            }

            MoveHand();
            Vector2 screen = PointerScreen();
            PadButton hover = Under(screen);
            float now = Time.unscaledTime;
            foreach (PadButton b in buttons)
            {
                if (b.Img == null)
                {
                    continue;
                }
                if (now < b.PressedUntil)
                {
                    b.Img.color = new Color(0.6f, 0.6f, 0.6f);
                }
                else if (b == hover)
                {
                    b.Img.color = new Color(1f, 0.85f, 0.45f);
                }
                else
                {
                    b.Img.color = Color.white;
                }
            }

            // A click fires on mouse down, on whichever button lies under the hand's point at that
            // moment.
            if (Input.GetMouseButtonDown(0) && hover != null)
            {
                hover.PressedUntil = now + 0.12f;
                hover.Click();
                if (current != this)
                {
                    return;
                }
            }

            for (int i = 0; i <= 9; i++)
            {
                // The main row, and the keypad, which reads the same here.
                if (Input.GetKeyDown(KeyCode.Alpha0 + i) || Input.GetKeyDown(KeyCode.Keypad0 + i))
                {
                    Press(i.ToString());
                    if (current != this)
                    {
                        return;
                    }
                }
            }
            // Backspace also clears seq, so the hidden sequence must be typed without corrections.
            if (Input.GetKeyDown(KeyCode.Backspace) && typed.Length > 0)
            {
                Beep("0");
                typed = typed.Substring(0, typed.Length - 1);
                seq = "";
            }
            // Enter and Escape are exclusive within a frame; Enter wins.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                Confirm();
                if (current != this)
                {
                    return;
                }
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                Back();
                if (current != this)
                {
                    return;
                }
            }
            Refresh();
        }

        /// <summary>
        /// Also runs when the holder is destroyed from elsewhere. It restores the cursor only if
        /// MakeHand hid it, and releases the preloaded clip unless it is running.
        /// </summary>
        private void OnDestroy()
        {
            if (current == this)
            {
                current = null;
            }
            if (hand != null)
            {
                Cursor.visible = cursorWasVisible;
            }
            Jumpscare.Release();
        }
    }

    // The hidden extra: a full-screen clip with its sound, then the game quits.
    internal class Jumpscare : MonoBehaviour
    {
        /// <summary>
        /// running is set in Run and never reset here, so Run acts at most once; Preload and
        /// Release do nothing after that.
        /// </summary>
        private static Jumpscare inst;
        private static bool running;

        private Canvas canvas;
        private UnityEngine.UI.RawImage screen;
        private UnityEngine.Video.VideoPlayer vp;
        private AudioSource src;
        /// <summary>
        /// prepared is set by OnPrepared, failed by OnError and active by Go; quitting lets Quit
        /// run only once.
        /// </summary>
        private bool prepared;
        private bool failed;
        private bool active;
        private bool quitting;

        private float started;
        private float limit;   // seconds, measured from when it was shown

        // Loads ahead of time, so the first go is not stalled by
        // loading and decoding the video and audio.
        internal static void Preload()
        {
            // Load errors are swallowed, but inst is kept, so Go later handles a missing player or
            // sound.
            if (inst != null || running)
            {
                return;
            }
            try { inst = Create(); inst.Load(); }
            catch (Exception) { }
        }

        // Unless it is running, let the clip go with the picker.
        internal static void Release()
        {
            if (running || inst == null)
            {
                return;
            }
            // Destroying the object also removes its VideoPlayer and AudioSource.
            Destroy(inst.gameObject);
            inst = null;
        }

        internal static void Run()
        {
            if (running)
            {
                return;
            }
            running = true;
            // Without a preload, the clip is built and loaded now, and Go runs straight away while
            // preparation continues.
            if (inst == null)
            {
                inst = Create();
                try { inst.Load(); }
                catch (Exception) { }
            }
            inst.Go();
        }

        private static Jumpscare Create()
        {
            // Survives scene loads. The canvas stays disabled until Go.
            GameObject go = new GameObject("PYN_Overlay");
            DontDestroyOnLoad(go);

            Canvas c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Far above the pick walk, which is itself dropped first.
            c.sortingOrder = 32767;
            c.enabled = false;
            go.AddComponent<GraphicRaycaster>();

            GameObject shot = new GameObject("Screen");
            shot.transform.SetParent(go.transform, false);
            UnityEngine.UI.RawImage s = shot.AddComponent<UnityEngine.UI.RawImage>();
            // Stretched full-screen and black, with no texture until Update picks up the first
            // video frame.
            s.color = Color.black;
            RectTransform r = s.rectTransform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;

            Jumpscare j = go.AddComponent<Jumpscare>();
            j.canvas = c;
            j.screen = s;
            return j;
        }

        // In its own folder beside the plugin first, then beside the plugin.
        private static string Find(params string[] names)
        {
            // Uses the plugin assembly's folder, or BepInEx's plugin path when the location is
            // empty. The "PickYourNumber" subfolder is searched before the folder itself, and
            // names are tried in order within each, so a subfolder mp4 beats a top-level webm.
            string loc = typeof(Plugin).Assembly.Location;
            string dir = string.IsNullOrEmpty(loc) ? BepInEx.Paths.PluginPath : Path.GetDirectoryName(loc);
            foreach (string place in new[] { "PickYourNumber", "" })
            {
                foreach (string n in names)
                {
                    string p = Path.Combine(Path.Combine(dir, place), n);
                    if (File.Exists(p))
                    {
                        return p;
                    }
                }
            }
            return null;
        }

        private void Load()
        {
            // The wav is optional. If it is missing or fails to decode, src stays null.
            string wav = Find("jumpscare.wav");
            if (wav != null)
            {
                AudioClip clip = null;
                try { clip = Wav.Load(wav); }
                catch (Exception) { }
                if (clip != null)
                {
                    src = gameObject.AddComponent<AudioSource>();
                    src.clip = clip;
                    src.playOnAwake = false;
                    src.loop = false;
                    src.spatialBlend = 0f;
                    src.volume = 1f;
                    src.priority = 0;
                    src.ignoreListenerPause = true;
                    src.bypassReverbZones = true;
                }
            }

            string path = Find("jumpscare.webm", "jumpscare.mp4");
            if (path == null)
            {
                return;
            }

            // APIOnly rendering produces a texture that Update reads. Handlers are attached before
            // Prepare so its completion or error is caught.
            vp = gameObject.AddComponent<UnityEngine.Video.VideoPlayer>();
            vp.playOnAwake = false;
            vp.source = UnityEngine.Video.VideoSource.Url;
            vp.url = path;
            vp.isLooping = false;
            // If a frame is late, step past it rather than everything sliding.
            vp.skipOnDrop = true;
            vp.renderMode = UnityEngine.Video.VideoRenderMode.APIOnly;
            if (src != null)
            {
                // The wav plays the sound.
                vp.audioOutputMode = UnityEngine.Video.VideoAudioOutputMode.None;
            }
            else
            {
                // If the wav was missing, the clip's own sound is used after all.
                vp.audioOutputMode = UnityEngine.Video.VideoAudioOutputMode.Direct;
                vp.controlledAudioTrackCount = 1;
                vp.EnableAudioTrack(0, true);
                vp.SetDirectAudioVolume(0, 1f);
            }
            vp.prepareCompleted += OnPrepared;
            vp.loopPointReached += OnEnd;
            vp.errorReceived += OnError;
            vp.Prepare();
        }

        /// <summary>
        /// Shows the overlay and mutes other looping sources. There are three cases. A usable video
        /// gets a 12-second limit until StartPlayback sets one from its length. A wav alone gets
        /// its length plus 0.1. Nothing at all gets 0.35 seconds.
        /// </summary>
        private void Go()
        {
            active = true;
            started = Time.unscaledTime;
            canvas.enabled = true;
            Cursor.visible = false;

            // Mute the game's looping sounds; loops only, so nothing
            // one-shot is cut off.
            foreach (AudioSource a in FindObjectsOfType<AudioSource>())
            {
                if (a != null && a != src && a.loop)
                {
                    a.mute = true;
                }
            }

            if (vp != null && !failed)
            {
                limit = 12f;
                // If the video is not ready yet, OnPrepared starts playback, since active is now
                // true.
                if (prepared)
                {
                    StartPlayback();
                }
                return;
            }

            // No clip: the wav alone will do. Nothing at all: just be
            // shut down, rather than hang there black forever.
            if (src != null)
            {
                src.Play();
                limit = src.clip.length + 0.1f;
            }
            else
            {
                limit = 0.35f;
            }
        }

        private void StartPlayback()
        {
            vp.Play();
            // Sound only once the picture is ready to play.
            if (src != null)
            {
                src.Play();
            }
            // The clip decides when it is over, with two seconds to spare.
            double len = vp.length;
            // The limit is counted from started. For example, a 5-second clip prepared 0.5 seconds
            // after Go gives 0.5 + 5 + 2 = 7.5. A length of 0.1 or less gives 12 seconds from that
            // point.
            limit = (Time.unscaledTime - started) + (len > 0.1 ? (float)len + 2f : 12f);
        }

        private void OnPrepared(UnityEngine.Video.VideoPlayer p)
        {
            prepared = true;
            if (active)
            {
                StartPlayback();
            }
        }

        /// <summary>
        /// Quits as soon as the clip ends; the limit in Update is the fallback.
        /// </summary>
        private void OnEnd(UnityEngine.Video.VideoPlayer p)
        {
            if (active)
            {
                Quit();
            }
        }

        // A bad clip must never trap the player on a black screen.
        private void OnError(UnityEngine.Video.VideoPlayer p, string message)
        {
            // Before Go, failed sends Go down the wav or empty path. During playback, it makes
            // sure the wav is playing and sets the limit to its remaining time, at least 0.35: a
            // 3-second wav at 1.0 seconds leaves 2.
            failed = true;
            if (!active)
            {
                return;
            }
            float left = 0.35f;
            if (src != null)
            {
                if (!src.isPlaying)
                {
                    src.Play();
                }
                left = Mathf.Max(0.35f, src.clip.length - src.time);
            }
            limit = (Time.unscaledTime - started) + left;
        }

        private void Update()
        {
            if (!active)
            {
                return;
            }
            // Hidden every frame, in case game code shows the cursor again.
            Cursor.visible = false;

            // Picked up once the first frame arrives; until then the
            // screen stays black.
            if (vp != null && !failed && vp.texture != null && screen.texture != vp.texture)
            {
                screen.texture = vp.texture;
                // White so the video texture shows unchanged.
                screen.color = Color.white;
            }
            if (Time.unscaledTime - started > limit)
            {
                Quit();
            }
        }

        private void Quit()
        {
            if (quitting)
            {
                return;
            }
            quitting = true;
            // Application.Quit alone may be held up by game code, so the
            // process is killed outright a second and a half later.
            new System.Threading.Thread(delegate ()
            {
                System.Threading.Thread.Sleep(1500);
                try { System.Diagnostics.Process.GetCurrentProcess().Kill(); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            Application.Quit();
        }
    }

    // Reads a 16-bit PCM WAV's RIFF chunks itself, skipping the ones it
    // does not know until the data chunk.
    internal static class Wav
    {
        internal static AudioClip Load(string path)
        {
            // Needs at least 44 bytes and a "RIFF" tag. Chunks are walked from offset 12, after
            // the RIFF header and form type.
            byte[] d = File.ReadAllBytes(path);
            if (d.Length < 44 || d[0] != 'R' || d[1] != 'I' || d[2] != 'F' || d[3] != 'F')
            {
                return null;
            }
            // at stays -1 until a data chunk is found, and the clip is rejected without one.
            int format = 0, channels = 0, rate = 0, bits = 0, at = -1, size = 0;
            int i = 12;
            while (i + 8 <= d.Length)
            {
                string tag = System.Text.Encoding.ASCII.GetString(d, i, 4);
                int len = BitConverter.ToInt32(d, i + 4);
                int body = i + 8;
                if (tag == "fmt " && body + 16 <= d.Length)
                {
                    // Reads format, channels and rate at offsets 0, 2 and 4 of the fmt body, and
                    // bits per sample at 14.
                    format = BitConverter.ToInt16(d, body);
                    channels = BitConverter.ToInt16(d, body + 2);
                    rate = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToInt16(d, body + 14);
                }
                else if (tag == "data")
                {
                    at = body;
                    // A size that is negative or runs past the file end is cut to the bytes
                    // actually left.
                    size = len < 0 || len > d.Length - body ? d.Length - body : len;
                    break;
                }
                if (len < 0)
                {
                    break;
                }
                // Chunk bodies are padded to an even length, so an odd length skips one extra
                // byte.
                i = body + len + (len & 1);
            }
            // Only PCM format 1 at 16 bits, with at least one channel and a positive rate, is
            // accepted.
            if (format != 1 || bits != 16 || channels < 1 || rate <= 0 || at < 0)
            {
                return null;
            }
            int n = size / 2;
            // Rounds down to whole frames. For example, 10 bytes of stereo give 5 samples, cut to
            // 4, which is 2 frames.
            n -= n % channels;
            if (n <= 0)
            {
                return null;
            }
            float[] s = new float[n];
            for (int k = 0; k < n; k++)
            {
                // Dividing by 32768 maps samples into the range -1 to just under 1.
                s[k] = BitConverter.ToInt16(d, at + k * 2) / 32768f;
            }
            // The length is given in frames, n / channels, and the clip is not streamed.
            AudioClip c = AudioClip.Create("pyn_js", n / channels, channels, rate, false);
            c.SetData(s, 0);
            return c;
        }
    }
}
