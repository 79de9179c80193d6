/*
 * Suppresses the rising death floor and the goo walls while a saved setting is on, and puts them
 * back as they were when the setting is turned off or play leaves a game. Harmony prefixes skip
 * the floor's and walls' Update and force GetHeight to -100000, while postfixes on Start, wall
 * triggers, save and load route each object into CinemaGoo. CinemaGoo remembers the one floor it
 * has taken over, with its active flag, corruption flag, visual root state and each child
 * AudioSource's mute value, plus the walls it deactivated. Restore writes all of these back and
 * clears them. Tick scans for walls once per suppression period and reapplies suppression to the
 * current floor instance.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace WhiteKnuckle.Cinema
{
    internal sealed class CinemaGoo
    {
        readonly CinemaPlugin p;
        internal readonly ConfigEntry<bool> Disabled;
        /// <summary>
        /// State of the floor as it was when it was taken over; RestoreFloor writes it back and
        /// then drops the owner.
        /// </summary>
        DEN_DeathFloor owner; bool originalActive, originalCorruption, originalVisual;
        GameObject visual;
        bool scannedWalls;
        /// <summary>
        /// Maps each floor AudioSource to its mute value from before suppression, so restore can
        /// put back the floor's own setting.
        /// </summary>
        readonly Dictionary<AudioSource, bool> audio = new Dictionary<AudioSource, bool>();
        readonly HashSet<DEN_Deathwall> pausedWalls = new HashSet<DEN_Deathwall>();

        internal CinemaGoo(CinemaPlugin plugin)
        {
            p = plugin;
            Disabled = p.Config.Bind("Camera", "DisableDeathGoo", true, Loc.Config(
                "Автоматически отключать поднимающуюся жижу и стены жижи во всех забегах. Выключи, чтобы вернуть её.",
                "Automatically disable rising goo and goo walls in every run. Turn this off to bring it back."));
        }

        internal void SetDisabled(bool value)
        {
            // An unchanged value returns early, so the config is not saved again and the status
            // text is left as it is.
            if (Disabled.Value == value) return;
            Disabled.Value = value;
            p.Config.Save();
            if (value) Tick();
            else
            {
                Restore();
            }
            p.Status = value ? Loc.Text("Подъём жижи и стены отключены. Выбор сохранён.", "Rising goo and goo walls disabled. Choice saved.")
                : Loc.Text("Подъём жижи и стены снова работают по правилам уровня.", "Rising goo and goo walls are back under level control.");
        }

        internal void Tick()
        {
            // Tick also acts as cleanup: with the setting off, or outside a game, every call
            // restores whatever is still held.
            if (!Disabled.Value || !CL_GameManager.IsInGame()) { Restore(); return; }
            // The scene scan runs once until Restore clears the flag; walls that appear later are
            // caught by the Start, OnDeathwallStart and Update patches.
            if (!scannedWalls)
            {
                scannedWalls = true;
                foreach (var wall in UnityEngine.Object.FindObjectsByType<DEN_Deathwall>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    PauseWall(wall);
            }
            Apply(DEN_DeathFloor.instance);
        }

        internal void Apply(DEN_DeathFloor current)
        {
            if (!Disabled.Value || current == null) return;
            // A new floor instance first hands the previous one back, so only one floor's state is
            // ever held at a time.
            if (owner != current)
            {
                // Fresh run or room: restore the object that is leaving.
                RestoreFloor();
                owner = current;
                originalActive = current.IsActive();
                originalCorruption = current.setCorruptionHeight;
                CaptureAudio();
                // Turns console cheats on when the current game mode allows them and they are
                // still off.
                if (CommandConsole.instance != null && !CommandConsole.cheatsEnabled &&
                    CL_GameManager.gamemode != null && CL_GameManager.gamemode.allowCheats)
                    CommandConsole.instance.ExecuteCommand("cheats true", false);
            }
            // The visual root is tracked apart from the floor; when it changes, the old root gets
            // back the active state recorded for it.
            if (visual != current.visualRoot)
            {
                if (visual != null) visual.SetActive(originalVisual);
                visual = current.visualRoot;
                originalVisual = visual != null && visual.activeSelf;
            }
            current.SetActive(false);
            current.setCorruptionHeight = false;
            if (visual != null && visual.activeSelf) visual.SetActive(false);
            // RestoreFloor checks for this same -100000 value to tell whether the corruption
            // height is still the one set here.
            if (FXManager.fxMan != null) FXManager.fxMan.corruptionHeight = -100000f;
            foreach (var pair in audio)
                if (pair.Key != null) pair.Key.mute = true;
        }

        /// <summary>
        /// After Start the floor may hold audio sources that did not exist at the first capture, so
        /// a second capture and Apply mute them too.
        /// </summary>
        internal void Started(DEN_DeathFloor current)
        {
            Apply(current);
            if (owner == current)
            {
                CaptureAudio();
                Apply(current);
            }
        }

        void CaptureAudio()
        {
            if (owner == null) return;
            foreach (var source in owner.GetComponentsInChildren<AudioSource>(true))
                if (!audio.ContainsKey(source)) audio.Add(source, source.mute);
        }

        /// <summary>
        /// Writes the pre-suppression active flag into the save, so a save made while the floor is
        /// switched off does not store it as off.
        /// </summary>
        internal void PreserveSave(DEN_DeathFloor current, DEN_DeathFloor.SaveData data)
        {
            if (owner == current && owner != null && Disabled.Value && data != null)
                data.active = originalActive;
        }

        /// <summary>
        /// A loaded save becomes the new original active flag, and Apply then switches the floor
        /// off again.
        /// </summary>
        internal void Loaded(DEN_DeathFloor current, DEN_DeathFloor.SaveData data)
        {
            if (owner == current && data != null) originalActive = data.active;
            Apply(current);
        }

        /// <summary>
        /// True only when the plugin exists and is enabled, the setting is on and a game is
        /// running.
        /// </summary>
        internal static bool SuppressingWalls
        {
            get { var g = Active; return g != null && g.Disabled.Value && CL_GameManager.IsInGame(); }
        }

        internal void PauseWall(DEN_Deathwall wall)
        {
            // Inactive walls are not recorded, so Restore never turns on a wall that the level
            // itself had switched off.
            if (wall == null || !wall.gameObject.activeSelf) return;
            pausedWalls.Add(wall);
            wall.gameObject.SetActive(false);
        }

        internal void Restore()
        {
            RestoreFloor();
            if (scannedWalls || pausedWalls.Count > 0)
            {
                scannedWalls = false;
                foreach (var wall in pausedWalls)
                    if (wall != null && !wall.gameObject.activeSelf) wall.gameObject.SetActive(true);
                pausedWalls.Clear();
            }
        }

        void RestoreFloor()
        {
            if (owner != null)
            {
                owner.SetActive(originalActive);
                owner.setCorruptionHeight = originalCorruption;
                // The floor's y position is put back only while the sentinel is still in place; a
                // height changed since then is left alone.
                if (originalCorruption && FXManager.fxMan != null && FXManager.fxMan.corruptionHeight == -100000f)
                    FXManager.fxMan.corruptionHeight = owner.transform.position.y;
            }
            if (visual != null && !visual.activeSelf) visual.SetActive(originalVisual);
            foreach (var pair in audio)
                if (pair.Key != null && pair.Key.mute) pair.Key.mute = pair.Value;
            audio.Clear(); owner = null; visual = null;
        }

        /// <summary>
        /// Null when the plugin instance is missing or disabled, and every patch then lets the
        /// game's own method run.
        /// </summary>
        internal static CinemaGoo Active { get { var p = CinemaPlugin.Instance; return p != null && p.isActiveAndEnabled ? p.Goo : null; } }
    }

    [HarmonyPatch(typeof(DEN_DeathwallManager), "Update")]
    internal static class CinemaGooWallManagerPatch
    {
        /// <summary>
        /// Returning false skips the wall manager's Update for as long as walls are suppressed.
        /// </summary>
        internal static bool Prefix() { return !CinemaGoo.SuppressingWalls; }
    }

    [HarmonyPatch(typeof(DEN_Deathwall), "Update")]
    internal static class CinemaGooWallUpdatePatch
    {
        internal static bool Prefix(DEN_Deathwall __instance)
        {
            if (!CinemaGoo.SuppressingWalls) return true;
            // Active cannot be null here, because SuppressingWalls returned true only after
            // checking it.
            CinemaGoo.Active.PauseWall(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(DEN_Deathwall), "Start")]
    internal static class CinemaGooWallStartPatch
    {
        internal static void Postfix(DEN_Deathwall __instance)
        {
            if (CinemaGoo.SuppressingWalls) CinemaGoo.Active.PauseWall(__instance);
        }
    }

    [HarmonyPatch(typeof(DEN_Deathwall), "OnDeathwallStart")]
    internal static class CinemaGooWallTriggeredPatch
    {
        internal static void Postfix(DEN_Deathwall __instance)
        {
            if (CinemaGoo.SuppressingWalls) CinemaGoo.Active.PauseWall(__instance);
        }
    }

    [HarmonyPatch(typeof(DEN_DeathFloor), "Update")]
    internal static class CinemaGooUpdatePatch
    {
        internal static bool Prefix(DEN_DeathFloor __instance)
        {
            var goo = CinemaGoo.Active;
            if (goo == null || !goo.Disabled.Value) return true;
            // The floor's own Update is skipped and suppression is reapplied every frame, which
            // keeps the floor off even if something reactivates it.
            goo.Apply(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(DEN_DeathFloor), "Start")]
    internal static class CinemaGooStartPatch
    {
        internal static void Postfix(DEN_DeathFloor __instance)
        {
            var goo = CinemaGoo.Active;
            if (goo != null) goo.Started(__instance);
        }
    }

    [HarmonyPatch(typeof(DEN_DeathFloor), "GetHeight")]
    internal static class CinemaGooHeightPatch
    {
        internal static bool Prefix(ref float __result)
        {
            var goo = CinemaGoo.Active;
            if (goo == null || !goo.Disabled.Value) return true;
            __result = -100000f;
            return false;
        }
    }

    [HarmonyPatch(typeof(DEN_DeathFloor), "GetSaveData")]
    internal static class CinemaGooSavePatch
    {
        internal static void Postfix(DEN_DeathFloor __instance, DEN_DeathFloor.SaveData __result)
        {
            var goo = CinemaGoo.Active;
            if (goo != null) goo.PreserveSave(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(DEN_DeathFloor), "LoadDataFromSave")]
    internal static class CinemaGooLoadPatch
    {
        /// <summary>
        /// __0 is the first argument of LoadDataFromSave, the save data being loaded.
        /// </summary>
        internal static void Postfix(DEN_DeathFloor __instance, DEN_DeathFloor.SaveData __0)
        {
            var goo = CinemaGoo.Active;
            if (goo != null) goo.Loaded(__instance, __0);
        }
    }

    internal static class CinemaInventory
    {
        /// <summary>
        /// True only when an Inventory instance exists and it reports the inventory as shown.
        /// </summary>
        internal static bool IsOpen { get { return Inventory.instance != null && Inventory.IsShowingInventory(); } }
    }
}
