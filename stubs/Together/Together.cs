// Stand-in for the optional multiplayer mod: a lobby with one player (this one), its ready-up,
// and its own prefix on PreRunScript.StartRun, through which the run starts only from the
// ready-up. Not the mod.
using BepInEx;
using HarmonyLib;
using System.Runtime.CompilerServices;

namespace Together
{
    [BepInPlugin("CasualtiesMP", "Multiplayer mod stand-in", "1.0.0")]
    public class MultiplayerMod : BaseUnityPlugin
    {
        void Awake()
        {
            new Harmony("CasualtiesMP").Patch(AccessTools.Method(typeof(PreRunScript), "StartRun"),
                prefix: new HarmonyMethod(typeof(CharacterSelectWait), nameof(CharacterSelectWait.StartRunPrefix)));
            CharacterSelectWait.Waiting = true;
            Logger.LogInfo("Lobby open.");
        }
    }

    public static class CharacterSelectWait
    {
        public static bool Waiting { get; set; }
        public static bool LocalConfirmed { get; set; }
        public static bool LateJoinPicking { get; set; }
        static bool starting;

        // Readies the local player; every player being ready, the run starts or loads.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnStartOrLoadClicked(bool load)
        {
            LocalConfirmed = true;
            SaveSystem.loadedRun = load;
            starting = true;
            try { PreRunScript.instance.StartRun(); }
            finally { starting = false; }
        }

        public static bool StartRunPrefix() => starting;
    }
}
