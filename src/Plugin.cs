/*
 * Binds the config, patches the game's run start so a picker can open first, and applies the
 * picked number, age and height once the player camera starts. StartRunPrefix cancels StartRun
 * when Picker.Open succeeds, and the callback it hands over calls StartRun again with Bypass set
 * so the prefix lets that call through. When Casualties Together is loaded, Multiplayer gates its
 * ready-up click the same way, and StartRunPrefix steps aside. Picked values wait in the static
 * Pending fields until CameraStartPostfix reads and clears them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PickYourNumber
{
    [BepInPlugin("pickyournumber", "Pick Your Number and Age", Version)]
    [BepInDependency("CasualtiesMP", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Version = "1.2.1";
        /// <summary>
        /// CameraStartPostfix uses these bounds to decide whether a pending value was actually
        /// picked.
        /// </summary>
        public const int Min = 1, Max = 99999;
        public const int MinAge = 10, MaxAge = 25;

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> LastNumber, LastAge, LastHeight;
        internal static ConfigEntry<bool> Secrets;
        /// <summary>
        /// -1 means nothing picked; anything outside the valid ranges counts as not picked and
        /// leaves the game's random value.
        /// </summary>
        internal static int Pending = -1;
        internal static int PendingAge = -1, PendingHeight = -1;
        internal static bool Bypass;

        // Multipliers on the 130-160 cm range, index = character
        private static readonly float[] HeightMult = { 1f, 0.8f, 1.1f };

        /// <summary>
        /// Scales the 130-160 cm base by the character's multiplier and truncates. Character 1
        /// (0.8) gives 104-128, character 2 (1.1) gives 143-176, and any other index falls back to
        /// 130-160.
        /// </summary>
        internal static int[] HeightRange(int character)
        {
            float m = character >= 0 && character < HeightMult.Length ? HeightMult[character] : 1f;
            return new[] { (int)(130 * m), (int)(160 * m) };
        }

        void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Show the number, age and height picker when you press Start.");
            LastNumber = Config.Bind("General", "LastNumber", 0,
                "The last number you picked. It's typed in for you next time (0 = none).");
            LastAge = Config.Bind("General", "LastAge", 0,
                "The last age you picked. It's typed in for you next time (0 = none).");
            LastHeight = Config.Bind("General", "LastHeight", 0,
                "The last height (cm) you picked. It's typed in for you next time if it fits your character (0 = none).");
            Secrets = Config.Bind("General", "Secrets", true,
                "Lets secret codes on the keypad do things. Turn off if you only want to pick numbers.");

            var harmony = new Harmony("pickyournumber");
            // Each Hook call adds 1 on success, so the log shows how many of the two patches took.
            int hooked = 0;
            hooked += Hook(harmony, typeof(PreRunScript), "StartRun", Type.EmptyTypes, "StartRunPrefix", null);
            hooked += Hook(harmony, typeof(PlayerCamera), "Start", Type.EmptyTypes, null, "CameraStartPostfix");
            Log.LogInfo($"Pick Your Number and Age {Version} loaded ({hooked}/2 hooks). Game version {Application.version}.");
            // Runs after the normal hooks and fails quietly when Casualties Together is absent.
            Multiplayer.Init(harmony);
        }

        static int Hook(Harmony h, Type t, string name, Type[] args, string prefix, string postfix)
        {
            try
            {
                var m = AccessTools.Method(t, name, args);
                // A missing method is logged and skipped rather than thrown, so one changed game
                // method doesn't stop the other patch.
                if (m == null) { Log.LogWarning($"Couldn't find {t.Name}.{name}, skipping it."); return 0; }
                h.Patch(m, prefix == null ? null : new HarmonyMethod(typeof(Patches), prefix),
                           postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));
                return 1;
            }
            catch (Exception e) { Log.LogWarning($"Couldn't patch {t.Name}.{name}: {e.Message}"); return 0; }
        }
    }

    // Casualties Together runs its own run start, so the normal StartRun patch never sees it.
    // This finds its ready-up step and shows the keypad there instead.
    internal static class Multiplayer
    {
        static Assembly asm;
        static MethodInfo click;
        static PropertyInfo waiting, confirmed, lateJoin;
        static MethodInfo startRun;
        internal static bool Bypass;

        internal static void Init(Harmony h)
        {
            try
            {
                Type t = AccessTools.TypeByName("Together.CharacterSelectWait");
                if (t == null) return;  // not installed
                asm = t.Assembly;
                startRun = AccessTools.Method(typeof(PreRunScript), "StartRun", Type.EmptyTypes);
                click = AccessTools.Method(t, "OnStartOrLoadClicked", new[] { typeof(bool) });
                waiting = AccessTools.Property(t, "Waiting");
                confirmed = AccessTools.Property(t, "LocalConfirmed");
                lateJoin = AccessTools.Property(t, "LateJoinPicking");
                // LateJoinPicking is optional, since Flag treats a missing property as false.
                // Clearing click also makes Continue do nothing.
                if (click == null || waiting == null || confirmed == null)
                {
                    Plugin.Log.LogWarning("Casualties Together found, but its ready-up step has changed. The keypad stays off in multiplayer.");
                    click = null; return;
                }
                h.Patch(click, prefix: new HarmonyMethod(typeof(Multiplayer), nameof(ClickPrefix)));
                Plugin.Log.LogInfo("Casualties Together found. In multiplayer the keypad opens when you ready up.");
            }
            catch (Exception e) { click = null; Plugin.Log.LogWarning($"Couldn't hook Casualties Together: {e.Message}"); }
        }

        // Is Together's prefix in the way of StartRun right now
        internal static bool OwnsStartRun()
        {
            if (asm == null || startRun == null) return false;
            try
            {
                // Any prefix declared in Together's assembly means Together drives the run start,
                // so StartRunPrefix must not open a second picker.
                HarmonyLib.Patches pi = Harmony.GetPatchInfo(startRun);
                if (pi == null) return false;
                foreach (var p in pi.Prefixes)
                    if (p.PatchMethod != null && p.PatchMethod.DeclaringType != null
                        && p.PatchMethod.DeclaringType.Assembly == asm)
                        return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Reads a static bool property; a missing property reads as false.
        /// </summary>
        static bool Flag(PropertyInfo p) => p != null && (bool)p.GetValue(null, null);

        /// <summary>
        /// __0 is the bool argument of OnStartOrLoadClicked; true is passed straight through
        /// without the picker.
        /// </summary>
        public static bool ClickPrefix(bool __0)
        {
            // Set by Continue, so the replayed click reaches Together; it is cleared here so only
            // that one click skips the picker.
            if (Bypass) { Bypass = false; return true; }  // let Together go through
            if (Picker.IsOpen) return false;              // second click, ignore it
            if (!Plugin.Enabled.Value || __0) return true;
            try
            {
                if (!Flag(waiting)) return true;          // bare lobby, nothing to ask about
                // A player already confirmed goes straight through, unless they are picking as a
                // late joiner.
                if (Flag(confirmed) && !Flag(lateJoin)) return true;
                PreRunScript p = PreRunScript.instance;
                if (p == null) return true;
                // Clears leftovers so an aborted earlier pick can't carry into this run.
                Plugin.Pending = -1;
                Plugin.PendingAge = -1;
                Plugin.PendingHeight = -1;
                // The click is swallowed only when the picker really opened; otherwise it falls
                // through to true and readies up normally.
                if (Picker.Open(p, Continue)) return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't open the picker: {e.Message}"); }
            return true;
        }

        static void Continue()
        {
            if (click == null) return;
            // The finally resets Bypass even if the invoke throws before ClickPrefix has cleared
            // it.
            Bypass = true;
            try
            {
                try { click.Invoke(null, new object[] { false }); }
                catch (Exception e) { Plugin.Log.LogWarning($"Couldn't ready up: {e.InnerException?.Message ?? e.Message}"); }
            }
            finally { Bypass = false; }
        }
    }

    static class Patches
    {
        public static bool StartRunPrefix(PreRunScript __instance)
        {
            // Lets the replayed StartRun from the picker's callback through exactly once.
            if (Plugin.Bypass) { Plugin.Bypass = false; return true; }
            // With the picker open this returns false, so repeated Start presses are swallowed;
            // when disabled with no picker open the run starts normally.
            if (!Plugin.Enabled.Value || Picker.IsOpen) return !Picker.IsOpen;
            try
            {
                if (Multiplayer.OwnsStartRun()) return true;
                // StartedLoading may be null if the field is missing, and then this check is
                // skipped.
                if (StartedLoading != null && (bool)StartedLoading.GetValue(__instance)) return true;
                // PlayerPrefs.GetInt returns 0 when the key is absent, so a profile with no record
                // also skips the picker.
                if (PlayerPrefs.GetInt("didbasiccourse") == 0) return true;   // basic course not done yet
                Plugin.Pending = -1;
                Plugin.PendingAge = -1;
                Plugin.PendingHeight = -1;
                // The null check covers the script being destroyed while the picker was open.
                if (Picker.Open(__instance, () => { if (__instance != null) { Plugin.Bypass = true; try { __instance.StartRun(); } finally { Plugin.Bypass = false; } } })) return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't open the picker: {e.Message}"); }
            return true;
        }

        // A postfix on PlayerCamera.Start: setting the details there lands them where the game
        // builds the run.
        public static void CameraStartPostfix()
        {
            int num = Plugin.Pending, age = Plugin.PendingAge, height = Plugin.PendingHeight;
            // Cleared before use so the values apply to one run only, even if the rest of this
            // method bails out or throws.
            Plugin.Pending = -1; Plugin.PendingAge = -1; Plugin.PendingHeight = -1;
            bool numOk = num >= Plugin.Min && num <= Plugin.Max;
            bool ageOk = age >= Plugin.MinAge && age <= Plugin.MaxAge;
            // Height is checked only against a broad 50-300 cm sanity range here, not HeightRange.
            bool htOk = height >= 50 && height <= 300;
            if (!numOk && !ageOk && !htOk) return;
            try
            {
                // Loaded runs keep their saved details.
                if (SaveSystem.loadedRun || WoundView.view == null) return;
                int[] info = WoundView.view.cInfo;
                // cInfo is read as height, age, number, then a fourth value; each unpicked field
                // keeps the game's current value, e.g. only the number picked as 7 gives
                // SetCharDetails(info[0], info[1], 7, info[3]).
                int ht = htOk ? height : info[0], aged = ageOk ? age : info[1], n = numOk ? num : info[2];
                WoundView.view.SetCharDetails(ht, aged, n, info[3]);  // only the three change
                Plugin.Log.LogInfo($"This run: #{n}{(numOk ? "" : " (random)")}, age {aged}{(ageOk ? "" : " (random)")}, height {ht}cm{(htOk ? "" : " (random)")}.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't set your details: {e.Message}"); }
        }

        /// <summary>
        /// Resolved once when Patches is first used; it stays null if the field doesn't exist.
        /// </summary>
        static readonly System.Reflection.FieldInfo StartedLoading =
            AccessTools.Field(typeof(PreRunScript), "startedLoading");
    }
}
