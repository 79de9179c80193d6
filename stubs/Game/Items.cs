// Stand-in for the game's items and inventory: Item_Object / Item, hand items, execution modules, the hand sprite
// controller, the asset database and CL_AssetManager, and the player's Inventory. Written from the plug-in's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Item_Object : MonoBehaviour
{
    public Item itemData;
}

[Serializable]
public class Item
{
    public string itemName, itemTag;
    public List<string> itemTags = new List<string>();
    public List<ItemExecutionModule> executionModules = new List<ItemExecutionModule>();
    public HandItem handItemAsset;
    /// <summary>The prefab this item came from (SetItemAsset).</summary>
    public Item_Object itemAsset;
    /// <summary>Who made the clone (GetClone's first argument), if anyone.</summary>
    public UnityEngine.Object owner;
    public string instanceId = "";
    static int nextId;

    /// <summary>A copy with its own lists and modules; a fresh instance id unless keepId.</summary>
    public Item GetClone(UnityEngine.Object cloneOwner, bool keepId)
    {
        var copy = (Item)MemberwiseClone();
        copy.itemTags = itemTags == null ? new List<string>() : new List<string>(itemTags);
        copy.executionModules = new List<ItemExecutionModule>();
        if (executionModules != null) foreach (var m in executionModules) copy.executionModules.Add(m?.Clone());
        copy.owner = cloneOwner;
        if (!keepId) copy.instanceId = "item-" + (++nextId);
        return copy;
    }

    public void SetItemAsset(Item_Object asset) { itemAsset = asset; }

    public string GetFullItemName() =>
        !string.IsNullOrEmpty(itemName) ? itemName : itemAsset != null ? itemAsset.name : "";
}

public class HandItem : MonoBehaviour { }
public class HandItem_PerkGiver : HandItem { public string perkId; }
public class HandItem_Shoot : HandItem { public string ammoTag; }

[Serializable]
public class ItemExecutionModule
{
    public virtual ItemExecutionModule Clone() => (ItemExecutionModule)MemberwiseClone();
}
[Serializable]
public class ItemExecutionModule_PerkAdder : ItemExecutionModule { public string perkId; }

/// <summary>A hand's sprite: shows the art of the hand's active cosmetic for its base sprite name.</summary>
public class Hand_SpriteController : MonoBehaviour
{
    public int hand;
    public string spriteName = "HND_B1A1";
    public string heldItemName;
    public SpriteRenderer spriteRenderer;
    public Cosmetic_HandItem appliedCosmetic;
    public int appliedPalette = -1, appliedGeneration = -1;

    public void RefreshSprite()
    {
        appliedCosmetic = CL_CosmeticManager.GetCosmeticInHand(hand);
        appliedPalette = appliedCosmetic == null ? -1 : appliedCosmetic.currentPaletteId;
        appliedGeneration = Cosmetic_HandItem.spriteGeneration;
        var swap = appliedCosmetic?.FindSwap(spriteName, hand, heldItemName);
        Sprite s = swap != null && swap.replacementSprites != null && swap.replacementSprites.Count > 0 ? swap.replacementSprites[0] : null;
        if (s == null) s = CL_AssetManager.GetSpriteAsset(spriteName);
        if (spriteRenderer != null) spriteRenderer.sprite = s;
    }
}

public class WKAssetDatabase : ScriptableObject
{
    public List<GameObject> itemPrefabs = new List<GameObject>();
}

public static class CL_AssetManager
{
    public static WKAssetDatabase database;
    public static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);

    public static WKAssetDatabase GetFullCombinedAssetDatabase() => database;

    public static Sprite GetSpriteAsset(string name) =>
        name != null && sprites.TryGetValue(name, out var s) ? s : null;
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    /// <summary>Items held, in the order they were added (the centre slot first).</summary>
    public List<Item> items = new List<Item>();
    /// <summary>Whether the inventory view is open (host-settable).</summary>
    public bool showing;

    public static bool IsShowingInventory() => instance != null && instance.showing;

    public void AddItemToInventoryCenter(Item item) { if (item != null) items.Add(item); }

    void ClearInventory() { items.Clear(); }
}

/// <summary>The stand-in world's content; Populate once at boot (Reset undoes it), BuildRunExtras per run.</summary>
internal static partial class StandInCatalog
{
    static bool populated;

    internal static void Populate()
    {
        // An engine reset forgets every object: then the content is built again.
        if (populated && CL_AssetManager.database) return;
        if (populated) Reset();
        populated = true;
        PopulateCosmetics();
        PopulateItems();
        PopulateAudio();
    }

    internal static void Reset()
    {
        foreach (var o in made) if (o) UnityEngine.Object.Destroy(o);
        made.Clear();
        ResetCosmetics();
        CL_AssetManager.database = null;
        ResetAudio();
        Inventory.instance = null;
        populated = false;
    }

    internal static void BuildRunExtras(Transform levelRoot, ENT_Player player)
    {
        Populate();
        var inv = new GameObject("Inventory");
        inv.transform.SetParent(levelRoot, false);
        Inventory.instance = inv.AddComponent<Inventory>();
        BuildRunAudio(levelRoot);
        DressHands(player);
    }

    // name, itemTag, extra tags, hand kind (0 plain, 1 shoot, 2 perk giver), perk module, colour hue.
    static readonly (string name, string tag, string tags, int hand, bool perkModule, float hue)[] itemDefs =
    {
        ("Pistol", "weapon", "gun", 1, false, .0f), ("Flare Gun", "launcher", "", 1, false, .05f), ("Crossbow", "weapon", "ranged", 0, false, .1f),
        ("Pistol Ammo", "ammo", "", 0, false, .15f), ("Flare Ammo", "ammo", "", 0, false, .2f), ("Rebar Ammo", "ammo", "heavy", 0, false, .22f), ("Crossbow Bolt", "projectile", "", 0, false, .25f),
        ("Soda Can", "food", "drink", 0, false, .3f), ("Ration Bar", "food", "", 0, false, .35f), ("Thermos", "consumable", "drink", 0, false, .4f),
        ("Adrenaline Shot", "consumable", "", 0, true, .45f), ("Lucky Charm", "trinket", "", 2, false, .5f), ("Perk Tonic", "consumable", "perk", 0, false, .55f),
        ("Empty Bottle", "junk", "", 0, false, .6f), ("Used Syringe", "junk", "", 0, false, .65f),
        ("Hammer", "tool", "melee", 0, false, .7f), ("Flashlight", "light", "", 0, false, .75f), ("Piton", "tool", "climbing", 0, false, .8f),
        ("Rock", "throwable", "", 0, false, .85f), ("Blink Eye", "artifact", "rare", 0, false, .9f), ("Brass Key", "key", "", 0, false, .95f),
    };

    static Mesh Box(Vector3 size)
    {
        var m = Keep(new Mesh(), "box");
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -size.x : size.x, (i & 2) == 0 ? -size.y : size.y, (i & 4) == 0 ? -size.z : size.z) * .5f;
        m.vertices = v;
        m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        m.RecalculateBounds();
        return m;
    }

    static GameObject Prefab(string name)
    {
        var go = Keep(new GameObject(name), name);
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go;
    }

    static void PopulateItems()
    {
        var db = CL_AssetManager.database = Keep(ScriptableObject.CreateInstance<WKAssetDatabase>(), "WKAssetDatabase");
        var shader = Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
        for (int i = 0; i < itemDefs.Length; i++)
        {
            var d = itemDefs[i];
            string key = d.name.Replace(" ", "");
            var hand = Prefab("Hand_" + key);
            HandItem handItem = d.hand == 1 ? hand.AddComponent<HandItem_Shoot>() : d.hand == 2 ? hand.AddComponent<HandItem_PerkGiver>() : hand.AddComponent<HandItem>();
            var item = new Item { itemName = d.name, itemTag = d.tag, handItemAsset = handItem };
            if (d.tags.Length > 0) item.itemTags.Add(d.tags);
            if (d.perkModule) item.executionModules.Add(new ItemExecutionModule_PerkAdder { perkId = "perk_" + key });

            var go = Prefab("Item_" + key);
            go.AddComponent<Item_Object>().itemData = item;
            var model = new GameObject("Model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(.2f + .05f * (i % 4), .1f + .04f * (i % 5), .15f));
            var material = Keep(new Material(shader), key + "_mat");
            var c = Hsv(d.hue, .6f, .8f);
            material.color = new Color(c.r / 255f, c.g / 255f, c.b / 255f, 1f);
            model.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
            db.itemPrefabs.Add(go);
        }
    }
}
