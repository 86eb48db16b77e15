/*
 * Drives the plugin end to end through frame-stepped Unity input. The static constructor loads the
 * plugin once and captures its console output, and the instance constructor resets the menu and
 * stored settings before every test. The helpers queue key presses, mouse clicks and frame steps,
 * then read the keypad's header and display text back. Tests run one at a time because the plugin,
 * the menu instance and the settings are shared static state. Run stays null until a run starts;
 * after that it holds the picks as height, age, number.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PickYourNumber.Tests
{
    // Plugin is loaded once per process, as the host loads it (Harmony's patches are
    // process-wide); each test then gets a fresh menu and settings.
    public class PluginTests
    {
        /// <summary>
        /// Plugin load output, kept separately so later tests can still check the hook count after
        /// TakeLog clears the shared writer.
        /// </summary>
        static readonly string loaded;
        static readonly StringWriter Log = new StringWriter();

        static PluginTests()
        {
            // Removing the folder makes the load write its config file afresh, so the first test
            // can read the keys this load bound.
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            // Console stays redirected for the whole process, so TakeLog can read the plugin's
            // later messages too.
            Console.SetOut(Log);
            new GameObject("Plugin").AddComponent<Plugin>();
            loaded = Log.ToString();
        }

        /// <summary>
        /// Runs before every test, and is also called directly to reset state between the
        /// conditions of one test.
        /// </summary>
        public PluginTests()
        {
            NewMenu();
            PlayerPrefs.SetInt("didbasiccourse", 1);
            Plugin.Enabled.Value = Plugin.Secrets.Value = true;
            // Zeroes the remembered picks so no earlier test's values are offered again.
            Plugin.LastNumber.Value = Plugin.LastAge.Value = Plugin.LastHeight.Value = 0;
            PreRunScript.characterSelected = 0;
            SaveSystem.loadedRun = false;
            // Keeps Run null until a run actually starts, so tests can tell whether StartRun got
            // through.
            WoundView.view = null;
        }

        // A new menu, as the game gives on each visit.
        static void NewMenu()
        {
            // Unity defers Destroy to the end of the frame, so two frames pass before the new menu
            // is made.
            if (PreRunScript.instance != null) UnityEngine.Object.Destroy(PreRunScript.instance.gameObject);
            Frames(2);
            new GameObject("Menu").AddComponent<PreRunScript>();
        }

        static void Frames(int n)
        {
            // Each step advances one frame of 1/60 s.
            for (int i = 0; i < n; i++) Time.Step(1f / 60f);
        }

        static void Keys(params KeyCode[] keys)
        {
            foreach (KeyCode k in keys)
            {
                // One key per frame, plus one extra frame after the last key so that key is
                // handled before the caller reads the display.
                Input.keysDown.Add(k);
                Frames(1);
            }
            Frames(1);
        }

        static void Type(string text, bool enter = true)
        {
            // Maps each digit character to an offset from Alpha0, so '4' becomes Alpha0 + 4. Only
            // digit strings are valid here.
            Keys(text.Select(c => KeyCode.Alpha0 + (c - '0')).ToArray());
            if (enter) Keys(KeyCode.Return);
        }

        /// <summary>
        /// Gives null once the keypad object is gone, which the menu-teardown test relies on.
        /// </summary>
        static Transform Pad() => UnityEngine.Object.FindObjectsOfType<RectTransform>().FirstOrDefault(t => t.gameObject.name == "Keypad");
        /// <summary>
        /// Child 0 holds the header and child 1 the display. Inactive text is included, and the
        /// first text under the child is read.
        /// </summary>
        static string Text(int child) => Pad().GetChild(child).GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)[0].text;
        static string Display => Text(1);
        static string Header => Text(0);
        static int[] Run => WoundView.view?.cInfo;
        /// <summary>
        /// Single throws unless exactly one object named Hand exists.
        /// </summary>
        static Sprite HandSprite => UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Image>().Single(i => i.gameObject.name == "Hand").sprite;

        static void Click(string label)
        {
            // Finds the key by its exact label and throws if no key has it.
            Transform key = Pad().GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).First(t => t.text == label).transform;
            Input.mousePosition = key.position;
            // The pointer rests on the key for 60 frames, then press and release each get their
            // own frame.
            Frames(60);
            Input.buttonsDown.Add(0);
            Frames(1);
            Input.buttonsUp.Add(0);
            Frames(1);
        }

        static string TakeLog()
        {
            string s = Log.ToString();
            // Clearing the buffer means the next call sees only new output.
            Log.GetStringBuilder().Clear();
            return s;
        }

        [Fact]
        public void LoadBindsTheSettingsAndHooksBoth()
        {
            // The load message reports how many hooks were applied.
            Assert.Contains("(2/2 hooks)", loaded);
            string cfg = File.ReadAllText("BepInEx/config/pickyournumber.cfg");
            foreach (string key in new[] { "Enabled", "LastNumber", "LastAge", "LastHeight", "Secrets" })
                Assert.Contains(key + " = ", cfg);
        }

        [Fact]
        public void StartOpensTheKeypadAndHoldsTheRun()
        {
            PreRunScript.instance.StartRun();
            Frames(2);
            Assert.True(Picker.IsOpen);
            Assert.StartsWith("PICK YOUR NUMBER", Header);
            Assert.Null(Run);
        }

        [Fact]
        public void StartGoesThroughWhenDisabledNewProfileLoadingOrNoPrefab()
        {
            // Each condition alone must let StartRun reach the game and start a run with the
            // keypad closed.
            Action[] conditions =
            {
                () => Plugin.Enabled.Value = false,
                () => PlayerPrefs.SetInt("didbasiccourse", 0),
                () => typeof(PreRunScript).GetField("startedLoading", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(PreRunScript.instance, true),
                () => Resources.Register("Special/LifepodMinigame", null),
            };
            foreach (Action condition in conditions)
            {
                new PluginTests();
                condition();
                WoundView.view = null;
                PreRunScript.instance.StartRun();
                Frames(2);
                Assert.False(Picker.IsOpen);
                Assert.NotNull(Run);
            }
        }

        [Fact]
        public void StartRunIsBlockedWhileTheKeypadIsOpenEvenWhenDisabled()
        {
            // A second StartRun while the keypad is open stays blocked even after the plugin is
            // disabled.
            PreRunScript.instance.StartRun();
            Plugin.Enabled.Value = false;
            PreRunScript.instance.StartRun();
            Frames(2);
            Assert.Null(Run);
        }

        [Fact]
        public void TypingTakesBothDigitRowsAndBackspace()
        {
            PreRunScript.instance.StartRun();
            // Typing 4, keypad 2, 7, then Backspace removes the 7 and leaves #42, which shows both
            // digit rows feed the same field.
            Keys(KeyCode.Alpha0 + 4, KeyCode.Keypad0 + 2, KeyCode.Alpha0 + 7, KeyCode.Backspace);
            Assert.Equal("#42", Display);
        }

        [Fact]
        public void PressCapsDigitsAndTakesNoLeadingZero()
        {
            PreRunScript.instance.StartRun();
            // The leading 0 is dropped, 12345 is taken, and the 6 is refused at the five-digit
            // limit.
            Type("0123456", enter: false);
            Assert.Equal("#12345", Display);
        }

        [Fact]
        public void ClearAndBackspaceBreakTheSecretSequence()
        {
            PreRunScript.instance.StartRun();
            Type("22", enter: false);
            Click("C");
            Type("96", enter: false);
            Click("C");
            Type("22", enter: false);
            Keys(KeyCode.Backspace);
            // The digits end as 2296, but only after Clear and Backspace broke the typing. Sixty
            // frames later the keypad is still open and shows them as plain digits.
            Type("296", enter: false);
            Frames(60);
            Assert.True(Picker.IsOpen);
            Assert.Equal("#2296", Display);
        }

        [Fact]
        public void SecretsOffMakesTheCodePlainDigits()
        {
            Plugin.Secrets.Value = false;
            PreRunScript.instance.StartRun();
            Type("2296", enter: false);
            Frames(60);
            Assert.Equal("#2296", Display);
        }

        [Fact]
        public void ConfirmOnEmptyOrOutOfRangeFlashesRedAndStays()
        {
            PreRunScript.instance.StartRun();
            // Confirming an empty field shows the flash markup around the #_ placeholder, and the
            // keypad stays on the number step.
            Keys(KeyCode.Return);
            Assert.Equal("<color=#ff5050>#_</color>", Display);
            // 4 is accepted and the keypad moves to age. The age 9 is then refused: the header
            // stays on age and the flash fades back after 80 frames.
            Type("4");
            Type("9", enter: false);
            Assert.Equal("<color=#bbbbbb>9y</color>", Display);
            Keys(KeyCode.KeypadEnter);
            Assert.StartsWith("PICK YOUR AGE", Header);
            Assert.Equal("<color=#ff5050>9y</color>", Display);
            Frames(80);
            Assert.Equal("<color=#bbbbbb>9y</color>", Display);
        }

        [Fact]
        public void BackGoesOneStepAndShowsWhatWasTypedThenClosesFromTheFirst()
        {
            PreRunScript.instance.StartRun();
            Type("42");
            Type("17");
            Type("15", enter: false);
            // Escape on the height step goes back to age and shows the 17 confirmed earlier.
            // Confirming it again brings back the 15 typed for height.
            Keys(KeyCode.Escape);
            Assert.StartsWith("PICK YOUR AGE", Header);
            Assert.Equal("17y", Display);
            Keys(KeyCode.Return);
            Assert.Equal("15cm", Display.Replace("<color=#bbbbbb>", "").Replace("</color>", ""));
            Keys(KeyCode.Escape, KeyCode.Escape);
            Assert.Equal("#42", Display);
            // Escape on the first step closes the keypad, resets the pending age to -1 and starts
            // no run.
            Keys(KeyCode.Escape);
            Assert.False(Picker.IsOpen);
            Assert.Equal(-1, Plugin.PendingAge);
            Frames(2);
            Assert.Null(Run);
        }

        [Fact]
        public void ClickingWithTheHandPressesKeys()
        {
            PreRunScript.instance.StartRun();
            Click("4");
            Click("2");
            Assert.Equal("#42", Display);
            Click("CONFIRM");
            Assert.StartsWith("PICK YOUR AGE", Header);
            // After a click the hand shows one of the two idle pointing frames.
            Assert.Contains(HandSprite, new[] { Hands.Get("handPointIdle1"), Hands.Get("handPointIdle2") });
        }

        [Fact]
        public void SkipLeavesTheValueToTheGameAndKeepsTheRemembered()
        {
            // Skip must leave this remembered number untouched, and the log reports the number as
            // random.
            Plugin.LastNumber.Value = 7;
            PreRunScript.instance.StartRun();
            Type("42", enter: false);
            Click("SKIP");
            Type("17");
            Type("150");
            Assert.Equal(7, Plugin.LastNumber.Value);
            Assert.Contains("(random), age 17, height 150cm.", TakeLog());
        }

        [Fact]
        public void ConfirmedValuesAreSavedAndOfferedAgainButNotAHeightOutOfRange()
        {
            PreRunScript.instance.StartRun();
            Type("42");
            Type("17");
            Type("150");
            // Confirmed picks are written to the config file right away.
            Assert.Contains("LastHeight = 150", File.ReadAllText("BepInEx/config/pickyournumber.cfg"));
            NewMenu();
            PreRunScript.characterSelected = 1;
            // Character 1 gets 42 offered again. Its height range is 104-128, so the saved 150 is
            // not offered and the height field shows empty.
            PreRunScript.instance.StartRun();
            Assert.Equal("#42", Display);
            Keys(KeyCode.Return);
            Keys(KeyCode.Return);
            Assert.Equal("_cm", Display);
        }

        [Fact]
        public void TheRunGetsThePicks()
        {
            PreRunScript.instance.StartRun();
            Type("42");
            Type("17");
            Type("150");
            Frames(1);
            // Run keeps the picks as height, age, number.
            Assert.Equal(new[] { 150, 17, 42 }, Run.Take(3));
            Assert.Contains("This run: #42, age 17, height 150cm.", TakeLog());
        }

        [Fact]
        public void CameraStartChecksEachFieldAndLeavesALoadedRun()
        {
            // Picked number, age and height, then what the run should get; the game gave 100, 20, 120.
            int[][] cases =
            {
                new[] { 0, 10, 301, 100, 10, 120 },
                new[] { 100000, 26, 50, 100, 20, 50 },
                new[] { 1, 9, 300, 1, 20, 300 },
                new[] { 99999, 25, 49, 99999, 25, 120 },
                new[] { 0, 9, 49, 100, 20, 120 },
            };
            WoundView.view = new GameObject("Run").AddComponent<WoundView>();
            foreach (int[] c in cases)
            {
                // Each case resets the run to the game's values first. In the first row, number 0
                // is refused and 100 stays, age 10 is kept, and height 301 is refused so 120
                // stays. Across the rows, 1-99999, 10-25 and 50-300 are accepted.
                WoundView.view.SetCharDetails(120, 20, 100, 0);
                Plugin.Pending = c[0]; Plugin.PendingAge = c[1]; Plugin.PendingHeight = c[2];
                Patches.CameraStartPostfix();
                Assert.Equal(new[] { c[5], c[4], c[3], 0 }, WoundView.view.cInfo);
            }
            // For a loaded run the pending number is not applied, but it is still reset to -1.
            SaveSystem.loadedRun = true;
            Plugin.Pending = 42;
            Patches.CameraStartPostfix();
            Assert.Equal(100, WoundView.view.cInfo[2]);
            Assert.Equal(-1, Plugin.Pending);
        }

        [Fact]
        public void HeightRangeFollowsTheCharacterAndTheAltHandIsCharacterTwos()
        {
            // Characters 1 and 2 have their own ranges. Any other id, including 3 and -1, falls
            // back to 130-160.
            Assert.Equal(new[] { 104, 128 }, Plugin.HeightRange(1));
            Assert.Equal(new[] { 143, 176 }, Plugin.HeightRange(2));
            Assert.Equal(new[] { 130, 160 }, Plugin.HeightRange(0));
            Assert.Equal(new[] { 130, 160 }, Plugin.HeightRange(3));
            Assert.Equal(new[] { 130, 160 }, Plugin.HeightRange(-1));
            PreRunScript.characterSelected = 2;
            PreRunScript.instance.StartRun();
            Type("42");
            Type("17");
            // The height header shows the selected character's range.
            Assert.StartsWith("PICK YOUR HEIGHT  (143 - 176)", Header);
            Assert.Contains(HandSprite, new[] { Hands.Get("handPointIdle1alt"), Hands.Get("handPointIdle2alt") });
        }

        [Fact]
        public void ClickPrefixPassesBypassAndLoadsAndBlocksASecondClick()
        {
            // With Bypass set, the prefix lets the click through and clears the flag. With
            // argument true it passes while the keypad is closed and blocks once the keypad is
            // open.
            Multiplayer.Bypass = true;
            Assert.True(Multiplayer.ClickPrefix(false));
            Assert.False(Multiplayer.Bypass);
            Assert.True(Multiplayer.ClickPrefix(true));
            PreRunScript.instance.StartRun();
            Assert.False(Multiplayer.ClickPrefix(true));
        }

        [Fact]
        public void TheKeypadClosesWhenTheMenuGoesAway()
        {
            PreRunScript.instance.StartRun();
            // Destroying the menu must also close the picker and remove the keypad from the scene.
            UnityEngine.Object.Destroy(PreRunScript.instance.gameObject);
            Frames(2);
            Assert.False(Picker.IsOpen);
            Assert.Null(Pad());
        }
    }
}
