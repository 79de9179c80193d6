// Stand-in for the game's cosmetics: Cosmetic_Base / Cosmetic_HandItem / Cosmetic_Item, the cosmetic and
// progression managers, and SettingsManager with the saved cosmetic choices. Written from the plug-in's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class CosmeticInfo
{
    public string id, tag, cosmeticParent, cosmeticName, author;
    public Sprite cardForeground;
    /// <summary>Progression unlock required to use it; empty means always unlocked.</summary>
    public string unlock;
}

public class Cosmetic_Base : ScriptableObject
{
    public CosmeticInfo cosmeticInfo = new CosmeticInfo();
    public Sprite infoSprite;

    public bool IsUnlocked() =>
        cosmeticInfo == null || string.IsNullOrEmpty(cosmeticInfo.unlock) || CL_ProgressionManager.HasProgressionUnlock(cosmeticInfo.unlock);

    public Sprite GetInfoSprite() => infoSprite != null ? infoSprite : cosmeticInfo?.cardForeground;
}

public class Cosmetic_Item : Cosmetic_Base
{
    /// <summary>The hand art this item brings with it (a hammer's own hands); not a standalone glove.</summary>
    public Cosmetic_HandItem handItemCosmetic;
}

public class Cosmetic_HandItem : Cosmetic_Base
{
    public Cosmetic_HandItem_Data cosmeticData;
    public int currentPaletteId;

    /// <summary>Bumped by ReturnSprites; hand sprite controllers re-fetch their art when it changes.</summary>
    public static int spriteGeneration;

    /// <summary>Drops every hand's resolved sprites so they are fetched again from the current cosmetics and palettes.</summary>
    public static void ReturnSprites()
    {
        spriteGeneration++;
        foreach (var c in UnityEngine.Object.FindObjectsByType<Hand_SpriteController>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (c) c.RefreshSprite();
    }

    public Sprite GetHandSettingsSprite() => cosmeticData?.handSettingsSprite;

    public Color GetOutlineMaskColor() => cosmeticData == null ? Color.black : cosmeticData.outlineMaskColor;

    /// <summary>The swap for a base sprite, for one hand (0/1) holding the named item (null = nothing held).</summary>
    public SwapSprite FindSwap(string spriteName, int hand, string heldItem)
    {
        if (cosmeticData?.swapSprites == null) return null;
        SwapSprite plain = null;
        foreach (var s in cosmeticData.swapSprites)
        {
            if (s == null || s.spriteName != spriteName || (s.hand >= 0 && s.hand != hand)) continue;
            if (s.requiredItemNames != null && s.requiredItemNames.Count > 0)
            { if (heldItem != null && s.requiredItemNames.Contains(heldItem)) return s; continue; }
            if (s.requiredStateTags != null && s.requiredStateTags.Count > 0) continue;
            if (plain == null) plain = s;
        }
        return plain;
    }

    [Serializable]
    public class SwapSprite
    {
        public string spriteName;
        public List<string> requiredItemNames = new List<string>();
        public List<string> requiredStateTags = new List<string>();
        public List<Sprite> replacementSprites = new List<Sprite>();
        public bool usePalette = true;
        public Material material;
        public List<SecondaryTextures> secondaryTextures = new List<SecondaryTextures>();
        /// <summary>-1 = either hand (mirrored for the other), 0 = left, 1 = right.</summary>
        public int hand = -1;

        [Serializable]
        public class SecondaryTextures
        {
            public string name;
            public List<Sprite> secondaryTextureSprites = new List<Sprite>();
        }
    }

    [Serializable]
    public class Cosmetic_HandItem_Data
    {
        public string id, cosmeticName, author, globalMaterialBase;
        public List<ColorPalette> palettes = new List<ColorPalette>();
        public List<SwapSprite> swapSprites = new List<SwapSprite>();
        public bool forceGlobalMaterialOntoHands, useGlobalSecondary;
        public Vector3 hsv;
        public List<SwapSprite.SecondaryTextures> globalSecondary = new List<SwapSprite.SecondaryTextures>();
        public Sprite handSettingsSprite;
        public Color outlineMaskColor = Color.black;

        [Serializable]
        public class ColorPalette
        {
            public string id, title, unlock, materialName;
            public Material material;
            /// <summary>One row; column 0 unused, column i+1 is the colour of index i in the hand sprites' red channel.</summary>
            public Texture2D texture;
            public Vector4 staminaHSV;
        }
    }
}

public static class CL_CosmeticManager
{
    public static bool initialized;
    public static readonly List<Cosmetic_Base> loaded = new List<Cosmetic_Base>();
    /// <summary>Items applied from the settings by the last RefreshSettings("cosmeticSaveData"), by tag.</summary>
    public static readonly Dictionary<string, Cosmetic_Item> activeItems = new Dictionary<string, Cosmetic_Item>();

    public static List<Cosmetic_Base> GetAllLoadedCosmetics() => loaded;

    public static Cosmetic_Base Find(string id) => loaded.Find(c => c != null && c.cosmeticInfo != null && c.cosmeticInfo.id == id);

    /// <summary>The active hand cosmetic of a hand: the first entry of its cosmetic list.</summary>
    public static Cosmetic_HandItem GetCosmeticInHand(int hand)
    {
        var player = ENT_Player.playerObject;
        if (player == null || player.hands == null || hand < 0 || hand >= player.hands.Length || player.hands[hand] == null) return null;
        var list = player.hands[hand].currentCosmetics;
        if (list == null) return null;
        foreach (var c in list) if (c != null) return c;
        return null;
    }

    public static Cosmetic_Item GetActiveItem(string tag) => activeItems.TryGetValue(tag, out var x) ? x : null;

    internal static void ApplySaveData(CosmeticSaveData data)
    {
        activeItems.Clear();
        if (data == null) return;
        foreach (var e in data.cosmetics)
            if (Find(e.id) is Cosmetic_Item item && e.tag != null) activeItems[e.tag] = item;
    }
}

public static class CL_ProgressionManager
{
    /// <summary>Host-settable: the unlock ids the player has earned.</summary>
    public static readonly HashSet<string> unlocks = new HashSet<string>(StringComparer.Ordinal);

    public static bool HasProgressionUnlock(string id) => !string.IsNullOrEmpty(id) && unlocks.Contains(id);

}

[Serializable]
public class CosmeticSaveData
{
    public List<Entry> cosmetics = new List<Entry>();

    [Serializable]
    public class Entry { public string tag, id; }

    public Entry GetCosmeticWithTag(string tag) => cosmetics.Find(e => string.Equals(e.tag, tag, StringComparison.OrdinalIgnoreCase));

    /// <summary>Makes the cosmetic the saved one for its tag (active), or drops it (inactive).</summary>
    public void ActivateCosmetic(Cosmetic_Item cosmetic, bool active)
    {
        if (cosmetic == null || cosmetic.cosmeticInfo == null) return;
        string tag = cosmetic.cosmeticInfo.tag, id = cosmetic.cosmeticInfo.id;
        var e = GetCosmeticWithTag(tag);
        if (active) { if (e == null) cosmetics.Add(e = new Entry { tag = tag }); e.id = id; }
        else if (e != null && e.id == id) cosmetics.Remove(e);
    }
}

public class SettingsManager : MonoBehaviour
{
    [Serializable]
    public class SettingsData { public CosmeticSaveData cosmeticSaveData = new CosmeticSaveData(); }

    public static SettingsData settings;
    public static SettingsManager instance;
    public static int refreshCount;
    public static string lastRefreshed;

    /// <summary>Save counter and the last saved state (nothing goes to disk).</summary>
    public int saveCount;
    public string lastSaved;

    public static void RefreshSettings(string section)
    {
        refreshCount++; lastRefreshed = section;
        if (settings != null && (string.IsNullOrEmpty(section) || section == "cosmeticSaveData"))
            CL_CosmeticManager.ApplySaveData(settings.cosmeticSaveData);
    }

    public void SaveSettings()
    {
        saveCount++;
        lastSaved = settings == null ? "" : string.Join(";", settings.cosmeticSaveData.cosmetics.ConvertAll(e => e.tag + "=" + e.id));
    }
}

/// <summary>Stand-in content: gloves with palettes, hammers and their hands, settings and unlocks.</summary>
internal static partial class StandInCatalog
{
    internal static Cosmetic_HandItem defaultGlove;
    internal static readonly List<UnityEngine.Object> made = new List<UnityEngine.Object>();

    static T Keep<T>(T o, string name) where T : UnityEngine.Object { o.name = name; made.Add(o); return o; }

    internal static Texture2D Tex(int w, int h, Color32[] px, string name)
    {
        var t = Keep(new Texture2D(w, h, TextureFormat.RGBA32, false), name);
        t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp;
        t.SetPixels32(px); t.Apply();
        return t;
    }

    internal static Sprite MakeSprite(Texture2D t, Rect r, string name) => Keep(Sprite.Create(t, r, new Vector2(.5f, .5f), 16f), name);

    static Color32 Hsv(float h, float s, float v, byte a = 255)
    {
        h = (h % 1f + 1f) % 1f * 6f; int i = (int)h; float f = h - i, p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        float r = i == 0 ? v : i == 1 ? q : i == 2 ? p : i == 3 ? p : i == 4 ? t : v;
        float g = i == 0 ? t : i == 1 ? v : i == 2 ? v : i == 3 ? q : i == 4 ? p : p;
        float b = i == 0 ? p : i == 1 ? p : i == 2 ? t : i == 3 ? v : i == 4 ? v : q;
        return new Color32((byte)(r * 255), (byte)(g * 255), (byte)(b * 255), a);
    }

    // Hand index maps, 16x16 per pose (0 idle, 1 grip, 2 open): red = palette index (0 outline, 1 fill, 2 shade, 3 cuff).
    static bool InHand(int x, int y, int pose, int cuff)
    {
        if (x < 0 || y < 0 || x > 15 || y > 15) return false;
        if (y < cuff) return x >= 4 && x <= 11;
        if (y <= 9) return (x >= 3 && x <= 12) || (pose != 1 && x >= 1 && x <= 2 && y >= 5 && y <= 7 + pose);
        int finger = (x - 3) / 3, top = (pose == 1 ? 11 : pose == 2 ? 15 : 13) - (finger == 0 || finger == 3 ? 1 : 0);
        return x >= 3 && x <= 12 && (x - 3) % 3 != 2 && y <= top;
    }

    static void DrawHand(Color32[] px, int stride, int ox, int pose, int cuff)
    {
        for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++)
        {
            if (!InHand(x, y, pose, cuff)) continue;
            bool edge = !InHand(x - 1, y, pose, cuff) || !InHand(x + 1, y, pose, cuff) || !InHand(x, y - 1, pose, cuff) || !InHand(x, y + 1, pose, cuff);
            byte index = (byte)(edge ? 0 : y < cuff ? 3 : x >= 10 ? 2 : 1);
            px[y * stride + ox + x] = new Color32(index, 0, 0, 255);
        }
    }

    /// <summary>A 48x16 atlas of index-map hands; sprites idle, grip, open.</summary>
    static Sprite[] HandSprites(string key, int cuff)
    {
        var px = new Color32[48 * 16];
        for (int pose = 0; pose < 3; pose++) DrawHand(px, 48, pose * 16, pose, cuff);
        var t = Tex(48, 16, px, key + "_hands");
        return new[] { MakeSprite(t, new Rect(0, 0, 16, 16), key + "_idle"), MakeSprite(t, new Rect(16, 0, 16, 16), key + "_grip"), MakeSprite(t, new Rect(32, 0, 16, 16), key + "_open") };
    }

    static Sprite Card(string key, Color32 back, Color32 stripe)
    {
        var px = new Color32[32 * 16];
        for (int y = 0; y < 16; y++) for (int x = 0; x < 32; x++) px[y * 32 + x] = (x + y) % 8 < 2 ? stripe : back;
        return MakeSprite(Tex(32, 16, px, key + "_card"), new Rect(0, 0, 32, 16), key + "_card");
    }

    static Cosmetic_HandItem.Cosmetic_HandItem_Data.ColorPalette Palette(string key, int p, float hue, string unlock, string materialName)
    {
        var px = new Color32[5];
        px[0] = new Color32(0, 0, 0, 0);
        px[1] = Hsv(hue, .7f, .2f); px[2] = Hsv(hue, .55f, .85f); px[3] = Hsv(hue, .6f, .55f); px[4] = Hsv(hue + .5f, .35f, .95f);
        return new Cosmetic_HandItem.Cosmetic_HandItem_Data.ColorPalette
        {
            id = key + "_p" + p, title = "Colour " + (p + 1), unlock = unlock, materialName = materialName,
            texture = Tex(5, 1, px, key + "_palette" + p), staminaHSV = new Vector4(0f, -.2f * p, 0f, 0f)
        };
    }

    static Cosmetic_HandItem Hands(string id, string name, string author, string tag, string parent, int index, int palettes,
        string unlock, Func<int, string> paletteUnlock, bool idleSwap, string requiredItem)
    {
        var h = Keep(ScriptableObject.CreateInstance<Cosmetic_HandItem>(), id);
        var art = HandSprites(id, 1 + index % 3);
        float hue = index * .083f;
        h.cosmeticInfo = new CosmeticInfo { id = id, tag = tag, cosmeticParent = parent, cosmeticName = name, author = author, unlock = unlock, cardForeground = Card(id, Hsv(hue, .4f, .9f), Hsv(hue, .7f, .4f)) };
        var d = h.cosmeticData = new Cosmetic_HandItem.Cosmetic_HandItem_Data { id = id, cosmeticName = name, author = author, handSettingsSprite = art[2], outlineMaskColor = Hsv(hue, .7f, .2f) };
        for (int p = 0; p < palettes; p++) d.palettes.Add(Palette(id, p, hue + p * .27f, paletteUnlock?.Invoke(p), null));
        if (idleSwap) d.swapSprites.Add(new Cosmetic_HandItem.SwapSprite { spriteName = "HND_B1A1", replacementSprites = { art[0] } });
        var grip = new Cosmetic_HandItem.SwapSprite { spriteName = "HND_B1A2", replacementSprites = { art[1] } };
        if (requiredItem != null) grip.requiredItemNames.Add(requiredItem);
        d.swapSprites.Add(grip);
        return h;
    }

    static void PopulateCosmetics()
    {
        CL_ProgressionManager.unlocks.Clear();
        CL_ProgressionManager.unlocks.Add("unlock_bone_glow");
        var all = CL_CosmeticManager.loaded;
        all.Clear();
        var base_ = HandSprites("HND_base", 2);
        CL_AssetManager.sprites["HND_B1A1"] = base_[0]; CL_AssetManager.sprites["HND_B1A2"] = base_[1]; CL_AssetManager.sprites["HND_SETTINGS"] = base_[2];

        // Standalone gloves: id, name, author, palettes, glove unlock, locked palette -> unlock id.
        defaultGlove = Hands("default", "Work Gloves", "Stand-in Crew", "hand", null, 0, 3, null, null, true, null);
        all.Add(defaultGlove);
        all.Add(Hands("climber", "Climber's Wraps", "R. Vale", "hand", null, 1, 2, null, null, true, null));
        all.Add(Hands("leather", "Old Leather", "M. Okafor", "hand", null, 2, 4, null, p => p == 3 ? "unlock_leather_black" : null, true, null));
        all.Add(Hands("rubber", "Rubber Dishwashers", "", "hand", "retired_item", 3, 2, null, null, true, null));
        all.Add(Hands("fingerless", "Fingerless Mitts", "Tess K.", "hand", null, 4, 3, null, p => p == 2 ? "unlock_fingerless_red" : null, true, null));
        all.Add(Hands("knit", "Knitted Mittens", "Grandma Ada", "hand", null, 5, 2, "unlock_knit", null, true, null));
        var hazard = Hands("hazard", "Hazard Gauntlets", "R. Vale", "hand", null, 6, 3, null, null, true, null);
        hazard.cosmeticData.hsv = new Vector3(.1f, 0f, 0f);
        all.Add(hazard);
        var taped = Hands("taped", "Taped Knuckles", "J. Moreau", "hand", null, 7, 2, null, null, true, null);
        var detail = new Color32[16 * 16];
        for (int i = 0; i < detail.Length; i++) detail[i] = (i / 16 + i % 16) % 4 == 0 ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
        taped.cosmeticData.swapSprites[0].secondaryTextures.Add(new Cosmetic_HandItem.SwapSprite.SecondaryTextures
        { name = "_DetailTex", secondaryTextureSprites = { MakeSprite(Tex(16, 16, detail, "taped_detail"), new Rect(0, 0, 16, 16), "taped_detail") } });
        all.Add(taped);
        var chrome = Hands("chrome", "Chrome Plating", "M. Okafor", "hand", null, 8, 2, "unlock_chrome", null, true, null);
        foreach (var p in chrome.cosmeticData.palettes) p.materialName = "Item_Hand_Material_Chrome";
        all.Add(chrome);
        all.Add(Hands("bone", "Bone Print", "Tess K.", "hand", null, 9, 4, null, p => p % 2 == 1 ? "unlock_bone_glow" : null, true, null));
        all.Add(Hands("garden", "Garden Gloves", "Grandma Ada", "hand", null, 10, 2, null, null, false, "Flashlight"));
        all.Add(Hands("velvet", "Velvet Evening", "J. Moreau", "hand", null, 11, 3, "unlock_velvet", p => p > 0 ? "unlock_velvet_dark" : null, true, null));

        // Hammers, each followed by its own hands (not standalone gloves), and one non-hammer item.
        string[,] hammers = { { "hammer", "Claw Hammer", "" }, { "hammer_rusty", "Rusty Hammer", "" }, { "hammer_mallet", "Rubber Mallet", "" }, { "hammer_gilded", "Gilded Hammer", "unlock_hammer_gilded" } };
        for (int i = 0; i < hammers.GetLength(0); i++)
        {
            string id = hammers[i, 0];
            var x = Keep(ScriptableObject.CreateInstance<Cosmetic_Item>(), id);
            x.cosmeticInfo = new CosmeticInfo { id = id, tag = "hammer", cosmeticName = hammers[i, 1], author = "Stand-in Crew", unlock = hammers[i, 2], cardForeground = Card(id, Hsv(i * .2f, .3f, .8f), Hsv(i * .2f, .6f, .3f)) };
            x.handItemCosmetic = Hands(id + "_hands", hammers[i, 1] + " Grip", "Stand-in Crew", "hand", id, 12 + i, 2, hammers[i, 2], null, false, "Hammer");
            all.Add(x); all.Add(x.handItemCosmetic);
        }
        var watch = Keep(ScriptableObject.CreateInstance<Cosmetic_Item>(), "wristwatch");
        watch.cosmeticInfo = new CosmeticInfo { id = "wristwatch", tag = "accessory", cosmeticName = "Wristwatch", author = "Stand-in Crew", cardForeground = Card("wristwatch", new Color32(200, 200, 200, 255), new Color32(40, 40, 40, 255)) };
        all.Add(watch);
        CL_CosmeticManager.initialized = true;

        var settingsObject = Keep(new GameObject("SettingsManager"), "SettingsManager");
        UnityEngine.Object.DontDestroyOnLoad(settingsObject);
        SettingsManager.instance = settingsObject.AddComponent<SettingsManager>();
        SettingsManager.settings = new SettingsManager.SettingsData();
        SettingsManager.settings.cosmeticSaveData.cosmetics.Add(new CosmeticSaveData.Entry { tag = "hammer", id = "hammer" });
        SettingsManager.RefreshSettings("cosmeticSaveData");
        SettingsManager.refreshCount = 0; SettingsManager.lastRefreshed = null;
    }

    static void ResetCosmetics()
    {
        CL_CosmeticManager.initialized = false;
        CL_CosmeticManager.loaded.Clear(); CL_CosmeticManager.activeItems.Clear();
        CL_ProgressionManager.unlocks.Clear();
        CL_AssetManager.sprites.Clear();
        SettingsManager.settings = null; SettingsManager.instance = null;
        SettingsManager.refreshCount = 0; SettingsManager.lastRefreshed = null;
        defaultGlove = null;
    }

    /// <summary>Both hands wear the default glove; each hand model's sprite gets a Hand_SpriteController.</summary>
    static void DressHands(ENT_Player player)
    {
        if (player == null || player.hands == null) return;
        for (int i = 0; i < player.hands.Length && i < 2; i++)
        {
            var hand = player.hands[i];
            if (hand == null) continue;
            hand.currentCosmetics = new List<Cosmetic_HandItem> { defaultGlove };
            if (hand.handModel == null) continue;
            var c = hand.handModel.GetComponent<Hand_SpriteController>() ?? hand.handModel.gameObject.AddComponent<Hand_SpriteController>();
            c.hand = i;
            c.spriteRenderer = hand.handModel.GetComponent<SpriteRenderer>() ?? hand.handModel.gameObject.AddComponent<SpriteRenderer>();
            c.RefreshSprite();
        }
    }
}
