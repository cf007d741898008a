/*
 * Harmony postfixes that run after each menu's Start: the pause menu instance is passed to
 * ClimbHistoryUi.BuildPauseMenu, and the main menu has a menu button template cached.
 */
using HarmonyLib;

namespace ClimbInfoTracker
{
    [HarmonyPatch(typeof(PauseMenuMainPage), "Start")]
    internal static class PauseMenuMainPagePatches
    {
        [HarmonyPostfix]
        private static void Postfix(PauseMenuMainPage __instance)
        {
            ClimbHistoryUi.BuildPauseMenu(__instance);
        }
    }

    [HarmonyPatch(typeof(MainMenu), "Start")]
    internal static class MainMenuPatches
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            ClimbHistoryUi.CacheMenuButtonTemplate();
        }
    }
}
