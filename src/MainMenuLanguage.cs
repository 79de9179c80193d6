/*
 * Decides whether the language control may appear on the main menu; the postfix stores the
 * MenuManager once its Start has run.
 */
using HarmonyLib;
using UnityEngine;

namespace WhiteKnuckle.Cinema;

static class MainMenuLanguage
{
    internal static MenuManager Owner;
    internal static bool Visible
    {
        get
        {
            // A null game manager counts as not loading; an open console or companion menu hides
            // it.
            return Owner!=null&&Owner.isActiveAndEnabled&&Owner.menu!=null&&
                Owner.menu.gameObject.activeInHierarchy&&!CL_GameManager.IsInGame()&&
                (CL_GameManager.gMan==null||!CL_GameManager.IsLoading())&&
                !CommandConsole.IsConsoleVisible()&&!CompanionMenus.AnyOpen;
        }
    }
}
[HarmonyPatch(typeof(MenuManager),"Start")]
static class MainMenuLanguagePatch
{
    static void Postfix(MenuManager __instance)=>MainMenuLanguage.Owner=__instance;
}
