/*
 * Exercises the cinema menu's Inventory, Gloves and Hammers tabs end to end. Each test opens the
 * menu with F11, usually inside a run, then clicks tabs, cards and arrows through helpers
 * inherited from Host. It checks three kinds of result: the text the menu draws (GuiHost controls
 * and Status), the game state it changes (inventory items, hand cosmetics, the saved hammer) and
 * the lines written to ConfigFile. The exact counts asserted (21 items, 12 gloves, 4 hammers) tie
 * these tests to the catalogue loaded when they run.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WhiteKnuckle.Cinema;
using Xunit;

namespace WKCinema.Tests
{
    /// <summary>Inventory, gloves and hammers: the menu's Inventory, Gloves and Hammers tabs.</summary>
    public class WardrobeTests : Host
    {
        static ENT_Player.Hand[] Hands => ENT_Player.playerObject.hands;
        static Cosmetic_HandItem Glove(string id) => (Cosmetic_HandItem)CL_CosmeticManager.Find(id);
        static bool Shows(string text) => GuiHost.Controls.Any(c => c.Text == text);
        /// <summary>
        /// True only when every hand has this glove in slot 0 of currentCosmetics; other slots are
        /// not looked at.
        /// </summary>
        static bool Worn(string id) => Hands.All(h => h.currentCosmetics[0] == Glove(id));
        static string Hammer => SettingsManager.settings.cosmeticSaveData.GetCosmeticWithTag("hammer").id;

        /// <summary>
        /// By default a run is started with "3" before the menu opens; pass run: false to test the
        /// tabs outside a run.
        /// </summary>
        void Open(string tab, bool run = true)
        {
            if (run) StartRun("3");
            Press(KeyCode.F11);
            Click(tab);
        }

        /// <summary>Clicks the card (an empty button) drawn just above the label with that name.</summary>
        void Card(string name) => ClickButtonBy(name, true);

        [Fact]
        public void InventoryGivesAnItemAndClearsAfterAsking()
        {
            Open("Inventory");
            Click("Refresh catalog");
            // Passing GuiHost.Dump() as the message prints every drawn control if the label is
            // missing. At 12 cards a page, 21 items give 2 pages.
            Assert.True(Shows("Found: 21 · page 1/2"), GuiHost.Dump());
            // Field 1 is the search box on this tab; "ammo" narrows the 21 items to 3.
            Type(1, "ammo");
            Assert.True(Shows("Found: 3 · page 1/1"));
            StandInGame.Console("cheats false");
            Card("Pistol Ammo");
            Assert.Equal("Added: Pistol Ammo", Status);
            Assert.True(CommandConsole.cheatsEnabled);
            // Assert.Single both checks that there is exactly one item and returns it.
            Item given = Assert.Single(Inventory.instance.items);
            Assert.Equal("Pistol Ammo", given.GetFullItemName());
            Assert.Equal("Item_PistolAmmo", given.itemAsset.name);

            // Clearing asks for confirmation: the first click changes nothing, Cancel dismisses
            // the prompt, and only Remove empties the inventory.
            Click("Clear inventory");
            Assert.Single(Inventory.instance.items);
            Click("Cancel");
            Click("Clear inventory");
            Click("Remove");
            Assert.Empty(Inventory.instance.items);
        }

        [Fact]
        public void NothingIsGivenWhenTheGameRefusesCheats()
        {
            Open("Inventory");
            // When the game refuses cheats the give is abandoned, so no item is added.
            StandInGame.SetCheatsAllowed(false);
            Card("Crossbow");
            Assert.Empty(Inventory.instance.items);
        }

        [Fact]
        public void ItemCardsShowBakedThumbnailsOneAFrame()
        {
            Open("Inventory");
            // Cards show "Rendering…" until their thumbnail is baked. With one thumbnail per
            // frame, 12 frames cover the 12 cards on page 1. That gives 12 thumbnail textures on
            // top of the 3 other textures counted.
            Assert.Contains(GuiHost.Controls, c => c.Text == "Rendering…");
            Engine.Frames(12);
            Assert.DoesNotContain(GuiHost.Controls, c => c.Text == "Rendering…");
            Assert.Equal(3 + 12, GuiHost.Controls.Count(c => c.Kind == "texture"));
        }

        [Theory]
        [InlineData("Ammunition", "", "Found: 4 · page 1/1")]
        [InlineData("Perks", "", "Found: 3 · page 1/1")]
        [InlineData("Food and drinks", "", "Found: 3 · page 1/1")]
        [InlineData("Tools", "PIT", "Found: 1 · page 1/1")]
        [InlineData(null, "nothing like it", "Found: 0 · page 1/1")]
        public void ItemsFilterByCategoryAndSearch(string category, string search, string found)
        {
            Open("Inventory");
            // A null category skips the category click, and an empty search skips typing. A search
            // with no hits still reports page 1/1, so the page count never drops below one.
            if (category != null) Click(category);
            if (search.Length > 0) Type(1, search);
            Assert.True(Shows(found), GuiHost.Dump());
        }

        [Fact]
        public void ItemsPageTwelveAtATime()
        {
            Open("Inventory");
            // Cards are the buttons with empty text. Page 1 holds 12, and page 2 holds the
            // remaining 21 − 12 = 9.
            Assert.Equal(12, GuiHost.Controls.Count(c => c.Kind == "button" && c.Text == ""));
            Click("▶");
            Assert.True(Shows("Found: 21 · page 2/2"));
            Assert.Equal(9, GuiHost.Controls.Count(c => c.Kind == "button" && c.Text == ""));
            Assert.True(Shows("Thermos"));
        }

        [Fact]
        public void GivingOutsideARunAsksForOne()
        {
            // Outside a run the give is refused with a Status message, and cheats stay off.
            Open("Inventory", run: false);
            Card("Crossbow");
            Assert.Equal("Start a run first.", Status);
            Assert.False(CommandConsole.cheatsEnabled);
        }

        [Fact]
        public void GlovesAreWornRecolouredRememberedAndForgotten()
        {
            Open("Gloves");
            // Choosing a card puts the glove on both hands and writes its first palette to the
            // config at once.
            Card("Climber's Wraps");
            Assert.True(Worn("climber"));
            Assert.Contains("Palette = id:climber_p0", System.IO.File.ReadAllText(ConfigFile));
            // ▶ moves to palette 1, and both the glove id and the new palette are written to the
            // config.
            Click("▶");
            Assert.Equal(1, Glove("climber").currentPaletteId);
            Assert.Contains("GloveId = climber", System.IO.File.ReadAllText(ConfigFile));
            Assert.Contains("Palette = id:climber_p1", System.IO.File.ReadAllText(ConfigFile));

            // The glove and palette are chosen again in the new run; the 60 frames give that time
            // to happen before the check.
            Press(KeyCode.F11);
            StandInGame.Leave(); Engine.Frame();
            StartRun();
            Engine.Frames(60);
            Assert.True(Worn("climber"));
            Assert.Equal(1, Glove("climber").currentPaletteId);

            Press(KeyCode.F11);
            Click("Gloves");
            Click("Restore my gloves");
            Assert.True(Worn("default"));
            // The "\n" after "GloveId = " checks that the saved value is empty, not just present.
            Assert.Contains("GloveId = \n", System.IO.File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void ChangingGlovesRestoresTheGamesHand()
        {
            Open("Gloves");
            Card("Climber's Wraps");
            // Going straight from one glove to another leaves a single cosmetic on the hand, so
            // the earlier glove is replaced rather than stacked.
            Card("Old Leather");
            Assert.True(Worn("leather"));
            Assert.Single(Hands[0].currentCosmetics);
            Click("Restore my gloves");
            Assert.True(Worn("default"));
        }

        [Fact]
        public void GlovesTabListsStandaloneGlovesNineAPage()
        {
            Open("Gloves");
            // The Gloves tab shows 9 cards a page, so 12 gloves fill page 1 with 9 and page 2 with
            // 3. Unlike Inventory, a search with no hits shows "No matches." rather than a zero
            // count.
            Assert.True(Shows("Found: 12 · 1/2"), GuiHost.Dump());
            Assert.Equal(9, GuiHost.Controls.Count(c => c.Kind == "button" && c.Text == ""));
            Assert.True(Shows("Rubber Dishwashers"));
            Click("▶");
            Assert.True(Shows("Found: 12 · 2/2"));
            Assert.Equal(3, GuiHost.Controls.Count(c => c.Kind == "button" && c.Text == ""));
            Type(1, "grip");
            Assert.True(Shows("No matches."));
            Type(1, "ada");
            Assert.True(Shows("Found: 2 · 1/1"));
        }

        [Theory]
        [InlineData("Old Leather", "▶", 3, "Color 1/4 · Colour 1")]
        [InlineData("Old Leather", "◀", 1, "Color 3/4 · Colour 3")]
        [InlineData("Fingerless Mitts", "▶", 2, "Color 1/3 · Colour 1")]
        public void ColourArrowsStepOverLockedPalettes(string glove, string arrow, int steps, string shown)
        {
            Open("Gloves");
            Card(glove);
            for (int i = 0; i < steps; i++) Click(arrow);
            Assert.True(Shows(shown), GuiHost.Dump());
        }

        [Fact]
        public void TestModeGatesLockedGlovesAndDropsThemWhenOff()
        {
            Open("Gloves");
            // Without " Allow locked" (the leading space is part of the label), a locked glove's
            // card is ignored.
            Card("Knitted Mittens");
            Assert.True(Worn("default"));
            Click(" Allow locked");
            Card("Knitted Mittens");
            Assert.True(Worn("knit"));
            // Turning the allowance off takes a locked glove off, puts the default back on and
            // clears the saved id.
            Click(" Allow locked");
            Assert.True(Worn("default"));
            Assert.Contains("GloveId = \n", System.IO.File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void TestModeOffReplacesALockedPalette()
        {
            Open("Gloves");
            Click(" Allow locked");
            Card("Old Leather");
            Click("◀");
            Assert.Equal(3, Glove("leather").currentPaletteId);
            // Turning the allowance off keeps an unlocked glove on but moves a locked palette back
            // to palette 0.
            Click(" Allow locked");
            Assert.True(Worn("leather"));
            Assert.Equal(0, Glove("leather").currentPaletteId);
        }

        [Fact]
        public void HammersEquipAndALockedOneIsOnlyATest()
        {
            Open("Hammers");
            Assert.True(Shows("Found: 4 · 1/1"), GuiHost.Dump());
            Card("Rusty Hammer");
            // Status warns that the skin only shows once a hammer is equipped.
            Assert.Equal("hammer_rusty", Hammer);
            Assert.Equal("Skin selected. Equip a hammer to see it.", Status);
            Card("Gilded Hammer");
            Assert.Equal("hammer_rusty", Hammer);
            Click(" Allow locked");
            Card("Gilded Hammer");
            Assert.Equal("hammer_gilded", Hammer);
            // Equipping a locked hammer remembers the previous one, so turning the allowance off
            // puts Rusty back in both the settings and the active item.
            Assert.Contains("PreviousHammerId = hammer_rusty", System.IO.File.ReadAllText(ConfigFile));
            Click(" Allow locked");
            Assert.Equal("hammer_rusty", Hammer);
            Assert.Equal("hammer_rusty", CL_CosmeticManager.GetActiveItem("hammer").cosmeticInfo.id);
        }

        [Fact]
        public void GloveCardsDecodeTheirPaletteFromTheIndexPixels()
        {
            Open("Gloves");
            // Reads the menu's private image cache by reflection. Keys are the glove's instance
            // id, a colon and the palette index.
            var images = (IDictionary)AccessTools.Field(typeof(CinemaMenu), "colorImages").GetValue(Plugin.Menu);
            int baked = images.Count;
            Engine.Frame();
            // Exactly one card image is baked per frame; the further 12 frames make sure climber's
            // image exists.
            Assert.Equal(baked + 1, images.Count);
            Engine.Frames(12);
            var climber = Glove("climber");
            var art = (Texture2D)images[climber.GetInstanceID() + ":0"];
            Sprite idle = climber.cosmeticData.swapSprites[0].replacementSprites[0];
            Assert.Equal((int)idle.rect.width, art.width);
            Color32[] palette = climber.cosmeticData.palettes[0].texture.GetPixels32(), source = idle.texture.GetPixels32();
            // The card art is made unreadable once uploaded: its texels are read as the GPU holds them.
            var texels = (Color[])AccessTools.Field(typeof(Texture2D), "pixels").GetValue(art);
            for (int y = 0; y < art.height; y++) for (int x = 0; x < art.width; x++)
            {
                // The sprite's rect offsets the lookup into its source texture.
                Color32 index = source[(y + (int)idle.rect.y) * idle.texture.width + x + (int)idle.rect.x];
                // Fully transparent index pixels stay transparent. Otherwise the red channel picks
                // palette entry red + 1, so an index red of 4 expects palette[5].
                Assert.Equal(index.a == 0 ? new Color32(0, 0, 0, 0) : palette[index.r + 1], (Color32)texels[y * art.width + x]);
            }
        }
    }
}
