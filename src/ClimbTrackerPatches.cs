/*
 * Harmony hooks that forward game events to the shared Plugin.Tracker: a received run id is copied
 * to it, leaving a game abandons the active run, and each newly registered player is reported.
 */
using HarmonyLib;

namespace ClimbInfoTracker
{
    [HarmonyPatch(typeof(RunManager), "RPC_ReceiveRunId")]
    internal static class RunManagerReceiveRunIdPatch
    {
        [HarmonyPostfix]
        private static void Postfix(RunManager __instance)
        {
            Plugin.Tracker.UpdateRunId(__instance.RunId);
        }
    }

    [HarmonyPatch(typeof(Player), "LeaveCurrentGame")]
    internal static class PlayerLeaveCurrentGamePatch
    {
        /// <summary>
        /// A prefix, so the active run is abandoned before the game's own leave logic runs.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix()
        {
            Plugin.Tracker.AbandonActiveRun();
        }
    }

    [HarmonyPatch(typeof(PlayerHandler), "RegisterPlayer")]
    internal static class PlayerHandlerRegisterPlayerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player player)
        {
            Plugin.Tracker.OnPlayerRegistered(player);
        }
    }
}
