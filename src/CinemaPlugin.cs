/*
 * Wraps FXManager's render with Blackout calls and previews a chosen standalone glove cosmetic on
 * both player hands, with an option to try a locked hammer for a while. CinemaGlovePreview keeps
 * its choices in config entries (glove id, palette key, test mode, test and previous hammer ids)
 * and saves them after each change. Tick runs at most once every 0.65 seconds: it puts back a
 * locked test hammer once test mode is off, and finds the chosen glove again when the hand lists
 * no longer hold it. Each hand has its own GloveLayer, which swaps the glove into that hand's
 * cosmetics list and remembers how to undo exactly that swap.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WhiteKnuckle.Cinema
{
    [HarmonyPatch(typeof(FXManager), "FXRender")]
    internal static class BlackoutFXPatch
    {
        internal static void Prefix()
        {
            var plugin = CinemaPlugin.Instance;
            if (plugin != null && plugin.Blackout != null)
                plugin.Blackout.BeforeNativeFX();
        }

        /// <summary>
        /// Runs whether or not FXRender threw; the exception it got is returned as is, so it still
        /// propagates.
        /// </summary>
        internal static Exception Finalizer(Exception __exception)
        {
            // success: undo the temporary black level;
            // an exception: restore immediately.
            var plugin = CinemaPlugin.Instance;
            if (plugin != null && plugin.Blackout != null)
            {
                if (__exception == null) plugin.Blackout.AfterNativeFX();
                else plugin.Blackout.Restore();
            }
            return __exception;
        }
    }

    /// <summary>
    /// Holds one glove swap in one hand list: which list was changed, which item it replaced or
    /// whether it was inserted, and where.
    /// </summary>
    internal sealed class GloveLayer
    {
        List<Cosmetic_HandItem> list;
        Cosmetic_HandItem original, applied;
        int index;
        bool inserted;

        /// <summary>
        /// Tries the cached index first and then searches by reference, since the list may have
        /// shifted; -1 means the glove is no longer in it.
        /// </summary>
        int OwnedIndex()
        {
            if (list == null) return -1;
            if (index >= 0 && index < list.Count && ReferenceEquals(list[index], applied)) return index;
            return list.IndexOf(applied);
        }

        internal void Set(List<Cosmetic_HandItem> target, Cosmetic_HandItem baseHand, Cosmetic_HandItem glove)
        {
            // If the same list still holds the applied glove, the slot is reused, so original
            // stays the hand item first replaced rather than an earlier glove.
            int owned = ReferenceEquals(list, target) ? OwnedIndex() : -1;
            if (owned < 0)
            {
                // Replace the active hand, keeping its original list slot.  If
                // none was present, insert it; restore removes the inserted entry.
                list = target;
                // Example: list [A, B] with baseHand B gives owned 1, original B and [A, glove];
                // with baseHand null or missing, the glove is inserted, giving [glove, A, B].
                owned = baseHand == null ? -1 : list.IndexOf(baseHand);
                inserted = owned < 0;
                original = inserted ? null : list[owned];
                if (inserted)
                {
                    owned = 0;
                    list.Insert(owned, glove);
                }
                else list[owned] = glove;
            }
            else list[owned] = glove;
            index = owned;
            applied = glove;
        }

        internal bool Has(List<Cosmetic_HandItem> target)
        {
            return ReferenceEquals(list, target) && OwnedIndex() >= 0;
        }

        /// <summary>
        /// When the glove has already gone from the list, nothing is written back, but the layer
        /// still forgets the list.
        /// </summary>
        internal void Restore()
        {
            int owned = OwnedIndex();
            if (owned >= 0)
            {
                if (inserted) list.RemoveAt(owned);
                else list[owned] = original;
            }
            list = null;
            original = applied = null;
            index = -1;
        }
    }

    internal sealed class CinemaGlovePreview
    {
        ConfigFile config;
        ConfigEntry<bool> allow;
        ConfigEntry<string> desired, palette;
        ConfigEntry<string> testHammer, previousHammer;
        /// <summary>
        /// Index 0 and 1 match the two player hands used in Apply and Tick.
        /// </summary>
        readonly GloveLayer[] slots = { new GloveLayer(), new GloveLayer() };
        /// <summary>
        /// origPalette is the glove's palette before the preview, which Release puts back;
        /// activePalette is the palette being shown.
        /// </summary>
        int origPalette, activePalette;
        /// <summary>
        /// Game time of the next Tick check; 0 makes the next call check at once.
        /// </summary>
        float next;

        internal Cosmetic_HandItem Selected { get; private set; }

        internal bool AllowLocked { get { return allow.Value; } }
        internal bool HasChoice { get { return desired.Value.Length > 0; } }

        internal void Bind(ConfigFile c)
        {
            config = c;
            allow = c.Bind("Wardrobe", "AllowLocked", false, Loc.Config(
                "Разрешить закрытую косметику для съёмки.",
                "Allow locked cosmetics for filming."));
            desired = c.Bind("Wardrobe", "GloveId", "", Loc.Config("Перчатки для съёмки.", "Gloves for filming."));
            palette = c.Bind("Wardrobe", "Palette", "", Loc.Config("Расцветка выбранной пары.", "Color variant of selected gloves."));
            testHammer = c.Bind("Wardrobe", "TestHammerId", "", "Test hammer to revert when test mode is disabled.");
            previousHammer = c.Bind("Wardrobe", "PreviousHammerId", "", "Hammer to restore after test mode.");
        }

        internal static bool IsHammer(Cosmetic_Item x)
        {
            return x != null && x.cosmeticInfo != null &&
                string.Equals(x.cosmeticInfo.tag, "hammer", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hand items that belong to some Cosmetic_Item, which IsStandalone excludes.
        /// </summary>
        internal static HashSet<Cosmetic_HandItem> ItemHands(List<Cosmetic_Base> all)
        {
            var attached = new HashSet<Cosmetic_HandItem>();
            foreach (var item in all)
            {
                var parent = item as Cosmetic_Item;
                if (parent != null && parent.handItemCosmetic != null)
                    attached.Add(parent.handItemCosmetic);
            }
            return attached;
        }

        /// <summary>
        /// A hand item counts as standalone when it is not attached to an item, not tagged hammer,
        /// and its parent id is empty or names no loaded Cosmetic_Item.
        /// </summary>
        internal static bool IsStandalone(Cosmetic_HandItem h, HashSet<Cosmetic_HandItem> attached, List<Cosmetic_Base> all)
        {
            if (h == null || h.cosmeticInfo == null || h.cosmeticData == null ||
                attached.Contains(h) || string.Equals(h.cosmeticInfo.tag, "hammer", StringComparison.OrdinalIgnoreCase)) return false;
            string parent = h.cosmeticInfo.cosmeticParent;
            return string.IsNullOrEmpty(parent) || !all.Exists(delegate(Cosmetic_Base x) {
                return x is Cosmetic_Item && x.cosmeticInfo != null && x.cosmeticInfo.id == parent;
            });
        }

        internal static string Id(Cosmetic_HandItem h)
        {
            // The data id is used when the info id is blank.
            return string.IsNullOrWhiteSpace(h.cosmeticInfo.id) ? h.cosmeticData.id : h.cosmeticInfo.id;
        }

        internal static int Count(Cosmetic_HandItem h)
        {
            return (h == null || h.cosmeticData == null || h.cosmeticData.palettes == null) ? 0 : h.cosmeticData.palettes.Count;
        }

        static string Key(Cosmetic_HandItem h, int i)
        {
            var p = h.cosmeticData.palettes[i];
            // Uses the palette id when it has one, else the position, for example "index:2", so a
            // saved key can be matched again later.
            return string.IsNullOrWhiteSpace(p.id) ? "index:" + i : "id:" + p.id;
        }

        bool CanColor(Cosmetic_HandItem h, int i)
        {
            var p = h.cosmeticData.palettes[i];
            // A palette can be used in test mode, when it needs no unlock, or when the player has
            // its progression unlock.
            return p != null && (AllowLocked || string.IsNullOrEmpty(p.unlock) || CL_ProgressionManager.HasProgressionUnlock(p.unlock));
        }

        /// <summary>
        /// Order of choice: the saved palette if this glove is the saved one, then the glove's
        /// current palette, then the first usable one. A glove with no palettes gives 0, and one
        /// whose palettes are all locked gives -1.
        /// </summary>
        internal int ColorIndex(Cosmetic_HandItem h)
        {
            int c = Count(h);
            if (c == 0) return 0;
            for (int i = 0; i < c; i++)
                if (CanColor(h, i) && desired.Value == Id(h) && Key(h, i) == palette.Value) return i;
            int current = h.currentPaletteId;
            if (current >= 0 && current < c && CanColor(h, current)) return current;
            for (int i = 0; i < c; i++) if (CanColor(h, i)) return i;
            return -1;
        }

        internal void StepColor(int dir)
        {
            var h = Selected;
            int c = Count(h);
            if (c < 2) return;
            for (int s = 1; s <= c; s++)
            {
                // Adding c keeps the value non-negative when dir is -1: with c 4, activePalette 0
                // and s 1, (0 - 1 + 4) % 4 gives 3. Over c steps every other palette is tried
                // once, and the current one comes last.
                int i = (activePalette + dir * s + c) % c;
                if (!CanColor(h, i)) continue;
                activePalette = i;
                h.currentPaletteId = i;
                Cosmetic_HandItem.ReturnSprites();
                palette.Value = Key(h, i);
                config.Save();
                return;
            }
        }

        internal void SetTestMode(bool enabled)
        {
            allow.Value = enabled; next = 0f;
            // On leaving test mode, a locked glove or one with no usable palette is dropped; a
            // glove showing a palette that is now locked is worn again, so ColorIndex picks one
            // that is allowed.
            if (!enabled && Selected != null)
            {
                if (!Selected.IsUnlocked() || ColorIndex(Selected) < 0) Forget();
                else if (Count(Selected) > 0 && !CanColor(Selected, activePalette)) TryWear(Selected);
            }
            if (!enabled) RevertLockedHammer();
            config.Save();
        }

        static bool Ready()
        {
            var player = ENT_Player.playerObject;
            return player != null && CL_GameManager.IsInGame() && !CL_GameManager.IsLoading() &&
                CL_CosmeticManager.initialized && SettingsManager.settings != null && SettingsManager.settings.cosmeticSaveData != null &&
                player.hands != null && player.hands.Length >= 2 && player.hands[0] != null && player.hands[1] != null;
        }

        internal bool TryWear(Cosmetic_HandItem h)
        {
            // Fails when the game is not ready, or the glove is locked while test mode is off.
            if (!Ready() || h == null || (!AllowLocked && !h.IsUnlocked())) return false;
            int c = ColorIndex(h);
            if (c < 0) return false;
            Apply(h, c);
            desired.Value = Id(h);
            palette.Value = Count(h) == 0 ? "" : Key(h, c);
            config.Save();
            return true;
        }

        void Apply(Cosmetic_HandItem h, int color)
        {
            // Releasing first puts back the previous glove's slots and palette before origPalette
            // is read for the new one.
            Release();
            origPalette = h.currentPaletteId;
            activePalette = color;
            if (Count(h) > 0) h.currentPaletteId = color;
            Cosmetic_HandItem.ReturnSprites();
            var pair = ENT_Player.playerObject.hands;
            for (int hi = 0; hi < 2; hi++)
            {
                var hand = pair[hi];
                if (hand.currentCosmetics == null) hand.currentCosmetics = new List<Cosmetic_HandItem>();
                // The base hand is what the cosmetic manager reports for that hand index; when the
                // list lacks it, GloveLayer inserts the glove instead.
                slots[hi].Set(hand.currentCosmetics, CL_CosmeticManager.GetCosmeticInHand(hi), h);
            }
            Selected = h;
        }

        internal void Tick(float t)
        {
            if (t < next) return;
            next = t + 0.65f;
            // Runs before the Ready check, so the test hammer can be put back even when no preview
            // glove is being kept up.
            if (!AllowLocked && testHammer.Value.Length > 0) RevertLockedHammer();
            if (!HasChoice || !Ready()) return;

            var pair = ENT_Player.playerObject.hands;
            // With both hand lists still holding the glove, only the palette is set again and no
            // search is made.
            if (Selected != null && slots[0].Has(pair[0].currentCosmetics) && slots[1].Has(pair[1].currentCosmetics))
            {
                if (Count(Selected) > activePalette && Selected.currentPaletteId != activePalette)
                    Selected.currentPaletteId = activePalette;
                return;
            }

            var all = CL_CosmeticManager.GetAllLoadedCosmetics();
            if (all == null) return;
            var attached = ItemHands(all);
            foreach (var item in all)
            {
                var h = item as Cosmetic_HandItem;
                if (!IsStandalone(h, attached, all) || Id(h) != desired.Value) continue;
                // A matching glove that is locked ends the search without applying anything.
                if (!AllowLocked && !h.IsUnlocked()) return;
                int color = ColorIndex(h);
                if (color >= 0) Apply(h, color);
                return;
            }
        }

        void Release()
        {
            bool applied = Selected != null;
            foreach (var slot in slots) slot.Restore();
            if (applied)
            {
                Selected.currentPaletteId = origPalette;
                Cosmetic_HandItem.ReturnSprites();
            }
            Selected = null;
        }

        internal void Reset() { Release(); next = 0f; }

        internal void Forget()
        {
            Release();
            desired.Value = palette.Value = "";
            config.Save();
        }

        internal string HammerId()
        {
            var data = SettingsManager.settings == null ? null : SettingsManager.settings.cosmeticSaveData;
            var equipped = data == null ? null : data.GetCosmeticWithTag("hammer");
            return equipped == null ? "" : equipped.id;
        }

        /// <summary>
        /// Activates the hammer in the cosmetic save data, refreshes that setting and writes the
        /// settings when a SettingsManager instance exists.
        /// </summary>
        static void EquipHammer(Cosmetic_Item x)
        {
            var data = SettingsManager.settings.cosmeticSaveData;
            data.GetCosmeticWithTag(x.cosmeticInfo.tag);
            data.ActivateCosmetic(x, true);
            SettingsManager.RefreshSettings("cosmeticSaveData");
            if (SettingsManager.instance != null) SettingsManager.instance.SaveSettings();
        }

        internal bool ChooseHammer(Cosmetic_Item x)
        {
            if (!IsHammer(x) || SettingsManager.settings == null ||
                SettingsManager.settings.cosmeticSaveData == null || !CL_CosmeticManager.initialized) return false;
            // A locked hammer is equipped only in test mode, and it is recorded as temporary.
            bool temp = !x.IsUnlocked();
            if (temp && !AllowLocked) return false;
            if (temp)
            {
                // previousHammer is kept while a test hammer is still equipped: with real hammer
                // R, picking locked L1 stores R; then picking locked L2 keeps R, because L1 is the
                // one equipped.
                if (testHammer.Value.Length == 0 || testHammer.Value != HammerId()) previousHammer.Value = HammerId();
                testHammer.Value = x.cosmeticInfo.id;
            }
            else testHammer.Value = previousHammer.Value = "";
            EquipHammer(x);
            config.Save();
            return true;
        }

        void RevertLockedHammer()
        {
            if (testHammer.Value.Length == 0 || !CL_CosmeticManager.initialized || SettingsManager.settings == null ||
                SettingsManager.settings.cosmeticSaveData == null) return;
            // The hammer is switched back only if the test hammer is still equipped; if the player
            // has changed it since, the ids are just cleared.
            if (testHammer.Value == HammerId())
            {
                var all = CL_CosmeticManager.GetAllLoadedCosmetics();
                if (all == null) return;
                Cosmetic_Item fallback = null;
                foreach (var item in all)
                {
                    var hammer = item as Cosmetic_Item;
                    if (!IsHammer(hammer) || !hammer.IsUnlocked()) continue;
                    // The previous hammer wins and stops the search; an unlocked hammer with id
                    // "hammer" is kept as a fallback. With neither found, the return leaves the
                    // ids set, so a later Tick tries again.
                    if (hammer.cosmeticInfo.id == previousHammer.Value) { fallback = hammer; break; }
                    if (hammer.cosmeticInfo.id == "hammer") fallback = hammer;
                }
                if (fallback == null) return;
                EquipHammer(fallback);
            }
            testHammer.Value = previousHammer.Value = "";
            config.Save();
        }
    }
}
