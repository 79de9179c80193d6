/*
 * Builds an IMGUI filming menu and several overlays: markers for level lights, a wheel-zoom
 * readout, a take countdown and a main-menu language switch. Draw and the page methods rebuild the
 * controls on every GUI event, but most clicks only store a closure in pending, which Tick runs on
 * the next frame through the plugin's Guard. Text boxes keep their strings in inputs, keyed by id,
 * and removing a key makes the box re-read the live value. Open pauses the game and frees the
 * cursor, Close puts them back, and Tick closes the menu when the scene changes or the game is
 * unpaused elsewhere. Theme, branding and glove-thumbnail textures are created lazily and
 * destroyed by DisposeTheme.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WhiteKnuckle.Cinema {
    /// <summary>
    /// Holds all menu state for one plugin instance; every page reads and changes plugin subsystems
    /// through the p field set in the constructor.
    /// </summary>
    internal sealed class CinemaMenu {
        /// <summary>
        /// Branding textures, built on first use by DrawCameraWatermark and ChannelButton and
        /// destroyed together by DisposeBranding.
        /// </summary>
        Texture2D cameraWatermark, channelNormal, channelHover, channelActive, channelPlay;
        /// <summary>
        /// watermarkLoaded stops a missing or undecodable watermark resource from being retried
        /// every frame; a null channelStyle means the channel textures have not been built yet.
        /// </summary>
        GUIStyle channelStyle; bool watermarkLoaded;
        /// <summary>
        /// Tab indices shared by the side bar, SectionTitle and ReadGloves; the glove grid shows
        /// GlovesPerPage cards per page, three per row.
        /// </summary>
        const int GlovesTab = 9, HammersTab = 10, GlovesPerPage = 9;
        /// <summary>
        /// Zero-based page of filteredGloves; FilterGloves resets it whenever the list changes.
        /// </summary>
        int glovePage;
        /// <summary>
        /// Which camera the lens, zoom and turning pages edit: false is the player view, true is
        /// freecam.
        /// </summary>
        bool lensFreecam;
        /// <summary>
        /// While true, Draw shows the full-screen light picker instead of the menu; Esc in Tick and
        /// Close both clear it.
        /// </summary>
        bool lightPicking;
        /// <summary>
        /// Page of the picker's side list, six lamps per page, clamped every time the picker is
        /// drawn.
        /// </summary>
        int markerPage;
        Vector2 pickerScroll;
        /// <summary>
        /// Built lazily in DrawLightPicker from the menu button style, with wrapping and a height
        /// that follows the text.
        /// </summary>
        GUIStyle pickerButton;
        /// <summary>
        /// Shows or hides the exact X / Y / Z rows for the selected Cinema light.
        /// </summary>
        bool lightPositionOpen;
        /// <summary>
        /// Gradient textures made by ApplyTheme and destroyed in DisposeTheme.
        /// </summary>
        Texture2D themeNormal, themeHover, themeActive, themeField;
        /// <summary>
        /// On the light tab, chooses between the level's own lights (true) and placed Cinema lights
        /// (false).
        /// </summary>
        bool sceneLightPage;
        /// <summary>
        /// Page of the nearby level-light list, eight per page.
        /// </summary>
        int nearbyPage;
        /// <summary>
        /// Id of the LiveNumber slider being dragged, or null. While it is set, the menu is drawn
        /// fully transparent except for that slider's row.
        /// </summary>
        string previewSlider;
        /// <summary>
        /// IMGUI hotControl id captured when the drag began; the preview ends as soon as hotControl
        /// no longer matches it.
        /// </summary>
        int previewHotControl;
        /// <summary>
        /// Set when the previewed slider was drawn during the current Draw; EndSliderPreviewFrame
        /// ends the preview if it was not drawn.
        /// </summary>
        bool previewSeen;
        /// <summary>
        /// Styles for the wheel-zoom overlay, derived from heading and label the first time the
        /// overlay draws.
        /// </summary>
        GUIStyle zoomValue, zoomHint;
        /// <summary>
        /// Loads the embedded watermark once, turns it into a white alpha mask and paints it very
        /// faintly inside the menu panel. It is skipped during a slider preview so the faded menu
        /// shows nothing behind the dragged slider.
        /// </summary>
        void DrawCameraWatermark(float left, float top) {
            if (SliderPreview) return;
            if (!watermarkLoaded) {
                watermarkLoaded = true;
                // A null stream means the resource is not embedded; cameraWatermark then stays
                // null and every later call returns at the null check below.
                using (Stream stream = typeof(CinemaMenu).Assembly.GetManifestResourceStream("WKCinema.CameraWatermark.png")) {
                    if (stream != null) {
                        using (MemoryStream memory = new MemoryStream()) {
                            stream.CopyTo(memory);
                            // LoadImage resizes the texture to the decoded image, so the initial
                            // 2x2 size does not matter. HideAndDontSave keeps the texture alive
                            // across scene loads, so DisposeBranding has to destroy it.
                            cameraWatermark = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                            if (cameraWatermark.LoadImage(memory.ToArray())) {
                                Color[] pixels = cameraWatermark.GetPixels();
                                for (int i = 0; i < pixels.Length; i++) {
                                    // Keeps only nearly opaque, bright pixels. For example, alpha
                                    // 1 and grey 0.78 give clamp(1.14)=1 times (0.18/0.18)=1, so
                                    // the pixel becomes fully white. Alpha 0.97 and grey 0.69 give
                                    // 0.29 × 0.5 ≈ 0.14. Pixels with alpha at or below 0.96, or
                                    // grey at or below 0.6, become fully transparent.
                                    Color pixel = pixels[i]; float white = Mathf.Clamp01((pixel.a - 0.96f) / 0.035f) * Mathf.Clamp01((pixel.grayscale - 0.6f) / 0.18f);
                                    pixels[i] = new Color(1f, 1f, 1f, white);
                                }
                                // Uploads the recoloured pixels and drops the CPU copy, since the
                                // pixels are never read again.
                                cameraWatermark.SetPixels(pixels); cameraWatermark.Apply(false, true);
                            } else { UnityEngine.Object.Destroy(cameraWatermark); cameraWatermark = null; }
                        }
                    }
                }
            }
            // Also reached after a failed decode, where the texture has already been destroyed and
            // set to null.
            if (cameraWatermark == null) return;
            Color previous = GUI.color;
            // The group makes coordinates relative to the panel's top-left corner and clips at the
            // 1180x780 panel edge. The 820-wide image starting at x 650 is therefore cut off on
            // the right and at the bottom.
            GUI.BeginGroup(new Rect(left, top, 1180f, 780f));
            // The height keeps the image's aspect ratio, and the 0.035 alpha makes it a faint
            // background mark. The finally restores GUI.color and closes the group even if drawing
            // throws.
            try { GUI.color = new Color(1f, 1f, 1f, 0.035f); GUI.DrawTexture(new Rect(650f, 290f, 820f, 820f * cameraWatermark.height / cameraWatermark.width), cameraWatermark, ScaleMode.StretchToFill, true); }
            finally { GUI.color = previous; GUI.EndGroup(); }
        }
        /// <summary>
        /// Makes a one-pixel solid texture used as a button background; GUIStyle stretches it over
        /// the whole button rect.
        /// </summary>
        Texture2D ChannelSurface(Color color) {
            Texture2D texture = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; texture.SetPixel(0, 0, color); texture.Apply(); return texture;
        }
        /// <summary>
        /// Renders a right-pointing play triangle into a 64x64 white texture whose alpha is the
        /// fraction of 16 sub-samples that land inside the triangle, which gives anti-aliased
        /// edges.
        /// </summary>
        static Texture2D MakePlayIcon() {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            Color32[] pixels = new Color32[64 * 64];
            // Rows start at the bottom of the texture, as SetPixels32 expects, so v grows upward;
            // the shape is symmetric about v 0.5, so this does not change it.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
                        int covered = 0;
                        for (int sampleY = 0; sampleY < 4; sampleY++) for (int sampleX = 0; sampleX < 4; sampleX++) {
                                    float u = (x + (sampleX + .5f) / 4f) / 64f, v = (y + (sampleY + .5f) / 4f) / 64f;
                                    // The triangle spans u 0.1 to 0.93, and its half-height
                                    // shrinks linearly to zero at the tip. At u 0.1 the
                                    // half-height is 0.83 × 0.54 ≈ 0.45, so the base reaches from
                                    // v ≈ 0.05 to 0.95.
                                    if (u >= .1f && u <= .93f && Mathf.Abs(v - .5f) <= (.93f - u) * .54f) covered++;
                                }
                        // Rounds coverage to a byte: 16 samples give (4080+8)/16 = 255, 8 samples
                        // give (2040+8)/16 = 128, and 0 samples give 0.
                        pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)((255 * covered + 8) / 16));
                    }
            // Builds mipmaps so the trilinear filter keeps the icon smooth when it is drawn at 18
            // px, then frees the CPU copy.
            texture.SetPixels32(pixels); texture.Apply(true, true);
            return texture;
        }
        /// <summary>
        /// Draws the bottom-left link button with its own red style and a play icon. The style and
        /// textures are built on the first call and kept until DisposeBranding clears channelStyle.
        /// </summary>
        void ChannelButton(float left, float top) {
            if (SliderPreview) return;
            if (channelStyle == null) {
                channelPlay = MakePlayIcon();
                channelNormal = ChannelSurface(new Color(.48f, .2f, .22f)); channelHover = ChannelSurface(new Color(.59f, .26f, .28f)); channelActive = ChannelSurface(new Color(.37f, .15f, .17f));
                // Derived from the menu button style, so Styles must have run first; Draw calls
                // Styles before this. The wide left padding leaves space for the icon.
                channelStyle = new GUIStyle(button) { fontSize = 17, padding = new RectOffset(30, 6, 10, 10) };
                // The focused and on-states get backgrounds too, so the button keeps its red look
                // after it takes keyboard focus or is toggled.
                channelStyle.normal.background = channelStyle.onNormal.background = channelNormal; channelStyle.hover.background = channelStyle.focused.background = channelStyle.onHover.background = channelStyle.onFocused.background = channelHover;
                channelStyle.active.background = channelStyle.onActive.background = channelActive;
                foreach (var state in new[] { channelStyle.normal, channelStyle.hover, channelStyle.active, channelStyle.focused, channelStyle.onNormal, channelStyle.onHover, channelStyle.onActive, channelStyle.onFocused }) state.textColor = Color.white;
            }
            Rect rect = new Rect(left + 16f, top + 710f, 208f, 48f);
            // The page is opened from pending during the next Tick, not in the middle of the GUI
            // event.
            if (GUI.Button(rect, Loc.Text("YouTube автора", "Creator's YouTube"), channelStyle)) pending = () => Application.OpenURL("https://www.youtube.com/@filming-creator");
            // The icon is drawn only on Repaint, after the button, so it sits on top of the
            // background. It is vertically centred: for the 48-high button the offset is (48-18)/2
            // = 15.
            if (Event.current.type == EventType.Repaint) {
                GUI.DrawTexture(new Rect(rect.x + 13f, rect.y + (rect.height - 18f) * .5f, 18f, 18f), channelPlay, ScaleMode.ScaleToFit, true);
            }
        }
        /// <summary>
        /// Destroys the five branding textures and resets channelStyle and watermarkLoaded, so the
        /// next draw rebuilds and reloads everything.
        /// </summary>
        void DisposeBranding() {
            foreach (Texture2D texture in new[] { cameraWatermark, channelNormal, channelHover, channelActive, channelPlay }) if (texture != null) UnityEngine.Object.Destroy(texture);
            cameraWatermark = channelNormal = channelHover = channelActive = channelPlay = null; channelStyle = null; watermarkLoaded = false;
        }
        /// <summary>
        /// Draws the × button in the panel's top-right corner; clicking it closes the menu with
        /// resume true. The shortcut hint appears while help is on or while the pointer is over the
        /// button.
        /// </summary>
        void DrawCloseControl(float left, float top) {
            if (SliderPreview) return;
            Rect rect = new Rect(left + 1112f, top + 18f, 48f, 48f);
            if (GUI.Button(rect, "×", button)) pending = () => Close(true);
            if (showHelp || rect.Contains(Event.current.mousePosition)) GUI.Label(new Rect(left + 936f, top + 29f, 168f, 30f), Loc.Text("Закрыть · {0}", "Close · {0}", p.MenuKey.Value), label);
        }
        /// <summary>
        /// Settings tab: the mod-language switch, a version line and the full shortcut list from
        /// BindingsPage.
        /// </summary>
        void SettingsPage() {
            Row(() => {
                GUILayout.Label(Loc.Text("Язык модов", "Mod language"), label);
                // The language button appears only when GameLanguage reports that it owns the
                // button; clicking it toggles the language at once instead of through pending.
                if (GameLanguage.OwnsButton && GUILayout.Button(GameLanguage.ButtonLabel, button, GUILayout.Width(78f), GUILayout.Height(42f))) GameLanguage.Toggle();
            }); GUILayout.Label("WK Cinema 0.2.31", label); GUILayout.Space(8f); BindingsPage();
        }
        /// <summary>
        /// Destroys every cached glove thumbnail (null entries are skipped) and empties the cache.
        /// ColorArt rebuilds entries when they are needed.
        /// </summary>
        void ClearGloveArt() {
            foreach (Texture2D texture in colorImages.Values) if (texture != null) UnityEngine.Object.Destroy(texture); colorImages.Clear();
        }
        /// <summary>
        /// Returns a thumbnail of a glove in one palette, cached by instance id and palette index.
        /// It tries a CPU palette decode first and falls back to a GPU render with the glove's
        /// material.
        /// </summary>
        Texture2D ColorArt(Cosmetic_HandItem glove, int index) {
            // Null for a negative palette index and for every non-Repaint event, so thumbnails are
            // only built while painting.
            if (index < 0 || Event.current.type != EventType.Repaint) return null;
            string key = glove.GetInstanceID() + ":" + index;
            // A cached null is returned as well, so a glove whose thumbnail failed is not tried
            // again until the cache is cleared.
            if (colorImages.TryGetValue(key, out Texture2D cached)) return cached;
            // Allows at most one new thumbnail per rendered frame. Other uncached cards draw their
            // fallback sprite this frame and fill in on later frames.
            if (lastBakeFrame == Time.frameCount) return null; lastBakeFrame = Time.frameCount;
            // Caps the cache: once it holds 96 entries, all of them are destroyed and the cache
            // starts over.
            if (colorImages.Count >= 96) ClearGloveArt();
            var swapSprites = glove.cosmeticData.swapSprites;
            // Looks for the unconditional idle-pose swap: a swap for sprite HND_B1A1 with no
            // required items and no required state tags.
            Cosmetic_HandItem.SwapSprite idleSwap = swapSprites?.FirstOrDefault(x => x != null && x.spriteName == "HND_B1A1" && (x.requiredItemNames == null || x.requiredItemNames.Count == 0) && (x.requiredStateTags == null || x.requiredStateTags.Count == 0));
            try {
                var palette = glove.cosmeticData.palettes[index];
                // The swap's first replacement sprite wins over the glove's own hand-settings
                // sprite.
                Sprite source = idleSwap != null && idleSwap.replacementSprites != null && idleSwap.replacementSprites.Count > 0 ? idleSwap.replacementSprites[0] : glove.GetHandSettingsSprite();
                // The CPU decode is used only when nothing else changes the look: no palette
                // material or material name, no forced global material or global secondary, a zero
                // HSV shift, and an idle swap (if there is one) that uses the palette and has no
                // material or secondary textures.
                cached = palette != null && palette.material == null && string.IsNullOrEmpty(palette.materialName) && !glove.cosmeticData.forceGlobalMaterialOntoHands && !glove.cosmeticData.useGlobalSecondary && glove.cosmeticData.hsv == Vector3.zero && (idleSwap == null || (idleSwap.usePalette && idleSwap.material == null && (idleSwap.secondaryTextures == null || idleSwap.secondaryTextures.Count == 0))) ? DecodeIndexed(source, palette.texture) : null;
                // Runs when the decode was skipped or returned null; Bake renders the idle pose
                // with palette index, hand 0 and frame 0.
                if (cached == null) cached = Bake(glove, idleSwap, index, 0, 0, CL_AssetManager.GetSpriteAsset("HND_B1A1"));
            } catch (Exception ex) { Debug.LogWarning("WK Cinema glove thumbnail: " + ex.Message); cached = null; }
            colorImages[key] = cached; return cached;
        }
        /// <summary>
        /// Treats the sprite as an index map and colours it from a one-row palette texture on the
        /// CPU. It returns null on any input it cannot handle, and ColorArt then uses Bake.
        /// </summary>
        static Texture2D DecodeIndexed(Sprite sprite, Texture2D palette) {
            // Needs an unpacked sprite with a readable texture and a readable palette exactly one
            // pixel tall.
            if (sprite == null || sprite.packed || palette == null || palette.height != 1 || !palette.isReadable || !sprite.texture.isReadable) return null;
            Texture2D source = sprite.texture; Rect uv = sprite.textureRect;
            // Refuses source textures above 4194304 pixels, since GetPixels32 copies the whole
            // atlas, and refuses empty sprite rects.
            if ((long)source.width * source.height > 4194304L || uv.width <= 0f || uv.height <= 0f) return null;
            Color32[] colors = palette.GetPixels32(), pixels = source.GetPixels32();
            // Fits the output into 192x192 and keeps the aspect ratio. A 96x48 rect stays 96x48;
            // 400x100 becomes 192x48; 100x400 first gives 100x400, then the height cap makes it
            // 48x192.
            int width = Math.Min(192, (int)uv.width), height = Math.Max(1, (int)(width * uv.height / uv.width));
            if (height > 192) { height = 192; width = Math.Max(1, (int)(height * uv.width / uv.height)); }
            Color32[] output = new Color32[width * height]; bool visible = false;
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) {
                        // Nearest sample at the centre of each output pixel, offset into the
                        // sprite's rect inside the atlas.
                        Color32 index = pixels[(int)(uv.y + (y + .5f) * uv.height / height) * source.width + (int)(uv.x + (x + .5f) * uv.width / width)];
                        // Transparent pixels are skipped and stay clear. Red holds the palette
                        // slot, shifted by one, so red 0 reads palette entry 1.
                        if (index.a == 0) continue; int paletteIndex = index.r + 1;
                        // Any green or blue in a visible pixel, or a slot past the end of the
                        // palette, means this is not an index map, and the whole decode is
                        // abandoned.
                        if (index.g != 0 || index.b != 0 || paletteIndex >= colors.Length) return null;
                        // Multiplies the two alphas with rounding: index alpha 255 and palette
                        // alpha 128 give (32640+127)/255 = 128.
                        Color32 color = colors[paletteIndex]; color.a = (byte)((index.a * color.a + 127) / 255); output[y * width + x] = color; visible |= color.a > 0;
                    }
            // A fully transparent result is rejected so the caller can try the GPU path.
            if (!visible) return null;
            // Point filtering keeps the pixel art sharp at any card size; the texture stays
            // unreadable after the upload.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave }; texture.SetPixels32(output); texture.Apply(false, true); return texture;
        }
        /// <summary>
        /// Renders one glove frame with a copy of the glove's material into a temporary 192x192
        /// target, reads it back and crops it to the visible pixels. Returns null when there is
        /// nothing to draw.
        /// </summary>
        static Texture2D Bake(Cosmetic_HandItem glove, Cosmetic_HandItem.SwapSprite swap, int style, int hand, int animation, Sprite native) {
            var data = glove.cosmeticData;
            // If the swap has replacement sprites, the frame at index animation is used. Otherwise
            // the sprite is native (no swap) or the swap's named sprite, then native, then the
            // global HND_B1A1 sprite.
            Sprite selected = swap?.replacementSprites == null || swap.replacementSprites.Count <= 0 ?
                (swap == null ? native : CL_AssetManager.GetSpriteAsset(swap.spriteName)) ?? native ?? CL_AssetManager.GetSpriteAsset("HND_B1A1") : swap.replacementSprites[animation];
            // With no hand sprite at all, the card foreground is drawn with a plain shader and
            // none of the cosmetic shader setup.
            bool fallback = selected == null; if (fallback) selected = glove.cosmeticInfo.cardForeground;
            if (selected == null) return null;
            // Material precedence, lowest first: the standard hand material, then the global
            // material when forced, then the palette material (given directly or loaded by name),
            // then the swap's own material.
            Material sourceMaterial = fallback ? null : Resources.Load<Material>("Cosmetics/Materials/Item_Hand_Material");
            if (!fallback && data.forceGlobalMaterialOntoHands && !string.IsNullOrEmpty(data.globalMaterialBase)) sourceMaterial = Resources.Load<Material>("Cosmetics/Materials/" + data.globalMaterialBase) ?? sourceMaterial;
            Cosmetic_HandItem.Cosmetic_HandItem_Data.ColorPalette paletteData = data.palettes != null && style < data.palettes.Count ? data.palettes[style] : null;
            if (!fallback && paletteData != null) sourceMaterial = (paletteData.material ?? (string.IsNullOrEmpty(paletteData.materialName) ? null : Resources.Load<Material>("Cosmetics/Materials/" + paletteData.materialName)) ?? sourceMaterial);
            if (!fallback && swap?.material != null) sourceMaterial = swap.material;
            // A new Material is always built so the property writes below never touch the shared
            // asset; the copy is destroyed in the finally. Without any source material, a built-in
            // UI or sprite shader is used.
            Material material = sourceMaterial != null ? new Material(sourceMaterial) : new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default"));
            material.hideFlags = HideFlags.HideAndDontSave;
            // Saves the active render target and sRGB-write flag so the finally can restore them,
            // even if rendering throws.
            RenderTexture target = null; Texture2D copy = null; RenderTexture previousTarget = RenderTexture.active; bool previousSRgb = GL.sRGBWrite;
            try {
                if (!fallback) {
                    // Global secondary textures are bound first and the swap's second, so a swap
                    // entry with the same property name wins.
                    if (data.useGlobalSecondary) SetSecondary(material, data.globalSecondary, animation);
                    SetSecondary(material, swap?.secondaryTextures, animation);
                    // The palette is bound only when there is no swap or the swap opts in with
                    // usePalette; a blend of 1 applies it fully.
                    if (paletteData != null && (swap == null || swap.usePalette)) { material.SetTexture("_PaletteBase", paletteData.texture); material.SetFloat("_PaletteBaseBlend", 1f); material.SetVector("_StaminaHSV", paletteData.staminaHSV); }
                    // Optional properties are set only when the shader declares them; stamina is
                    // set to 0 so the thumbnail shows the resting colours.
                    material.SetVector("_HSV", data.hsv); material.SetColor("_OutlineMaskColor", glove.GetOutlineMaskColor()); if (material.HasProperty("_IgnoreWorld")) material.SetFloat("_IgnoreWorld", 1f); if (material.HasProperty("_StaminaAmount")) material.SetFloat("_StaminaAmount", 0f);
                    // Passes the sprite rect in 0–1 texture space. For example, a 64x64 sprite at
                    // (128,0) in a 512x256 atlas gives (0.25, 0, 0.125, 0.25).
                    Rect uv = selected.textureRect; if (material.HasProperty("_OverlayRect")) material.SetVector("_OverlayRect", new Vector4(uv.x / selected.texture.width, uv.y / selected.texture.height, uv.width / selected.texture.width, uv.height / selected.texture.height));
                }
                // Turns off depth testing, depth writes, culling and stencil rejection, disables
                // the UI clip keywords and widens the clip rect, so nothing discards the quad in
                // this isolated render.
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white); material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always); material.SetInt("_ZWrite", 0); material.SetInt("_Cull", 0); material.SetInt("_ColorMask", 15); material.SetInt("_StencilComp", (int)UnityEngine.Rendering.CompareFunction.Always); material.DisableKeyword("UNITY_UI_CLIP_RECT"); material.DisableKeyword("UNITY_UI_ALPHACLIP"); if (material.HasProperty("_ClipRect")) material.SetVector("_ClipRect", new Vector4(-32767f, -32767f, 32767f, 32767f));
                // Clears the temporary target to transparent so untouched pixels count as empty in
                // the crop. sRGB writes follow whether the project uses linear colour space.
                target = RenderTexture.GetTemporary(192, 192, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB); RenderTexture.active = target; GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear; GL.Clear(true, true, Color.clear);
                GL.PushMatrix();
                // The pixel matrix with top 0 makes y grow downward. The sprite is fitted into the
                // 184x184 square inset by 4 px, and hand 1 is mirrored unless the swap fixes a
                // hand (hand >= 0).
                try { GL.LoadPixelMatrix(0f, 192, 192, 0f); DrawSprite(selected, new Rect(4f, 4f, 184f, 184f), material, hand == 1 && (swap == null || swap.hand < 0)); }
                finally { GL.PopMatrix(); }
                // ReadPixels copies from the active render texture into the CPU-side copy.
                copy = new Texture2D(192, 192, TextureFormat.RGBA32, false, false); copy.ReadPixels(new Rect(0, 0, 192, 192), 0, 0, false); copy.Apply(false, false);
                Color32[] pixels = copy.GetPixels32(); int x0 = 192, y0 = 192, x1 = -1, y1 = -1;
                // Finds the bounding box of pixels with alpha above 12, ignoring faint fringe;
                // rows run bottom-up, as GetPixels32 returns them.
                for (int y = 0; y < 192; y++) for (int x = 0; x < 192; x++) if (pixels[y * 192 + x].a > 12) { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); }
                // Nothing visible was drawn, so there is no thumbnail.
                if (x1 < x0) return null;
                int width = x1 - x0 + 1, height = y1 - y0 + 1; Color32[] crop = new Color32[width * height];
                // Copies the box one row at a time. For a box from x 20 to 171, each row copies
                // 152 pixels, starting at (y+y0)*192 + 20.
                for (int y = 0; y < height; y++) Array.Copy(pixels, (y + y0) * 192 + x0, crop, y * width, width);
                Texture2D result = new Texture2D(width, height, TextureFormat.RGBA32, false, false) { name = "WK centered " + CinemaGlovePreview.Id(glove), filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                result.SetPixels32(crop); result.Apply(false, false); return result;
            } finally { RenderTexture.active = previousTarget; GL.sRGBWrite = previousSRgb; if (target != null) RenderTexture.ReleaseTemporary(target); if (copy != null) UnityEngine.Object.Destroy(copy); UnityEngine.Object.Destroy(material); }
        }
        /// <summary>
        /// Binds one sprite from each secondary-texture list to the shader property named by the
        /// entry, wrapping the frame: frame 5 with 3 sprites uses sprite 2. Null lists, empty
        /// entries and null sprites are skipped.
        /// </summary>
        static void SetSecondary(Material material, List<Cosmetic_HandItem.SwapSprite.SecondaryTextures> textures, int frame) {
            if (textures == null) return;
            foreach (var secondary in textures) if (secondary?.secondaryTextureSprites != null && secondary.secondaryTextureSprites.Count > 0) { Sprite sprite = secondary.secondaryTextureSprites[frame % secondary.secondaryTextureSprites.Count]; if (sprite != null) material.SetTexture(secondary.name, sprite.texture); }
        }
        /// <summary>
        /// Draws a sprite's mesh with immediate-mode GL, uniformly scaled to fit the area and
        /// centred in it. The caller must have set up a pixel matrix with y pointing down.
        /// </summary>
        static void DrawSprite(Sprite sprite, Rect area, Material material, bool flip) {
            // Uniform fit: bounds of 2x1 units in a 184x184 area give scale min(92, 184) = 92, so
            // the sprite is drawn 184 wide and 92 tall. The 0.0001 floor avoids dividing by zero
            // for flat bounds.
            Vector2[] vertices = sprite.vertices, uvs = sprite.uv; ushort[] triangles = sprite.triangles; Bounds bounds = sprite.bounds; float scale = Mathf.Min(area.width / Mathf.Max(0.0001f, bounds.size.x), area.height / Mathf.Max(0.0001f, bounds.size.y));
            // SetPass must succeed before GL drawing. If it fails, the exception passes through
            // Bake's finally and ColorArt stores a null thumbnail.
            material.mainTexture = sprite.texture; if (!material.SetPass(0)) throw new InvalidOperationException("Material.SetPass failed."); GL.Begin(GL.TRIANGLES);
            // Each triangle index emits one vertex. y is negated because sprite space grows upward
            // and the pixel matrix grows downward; flip mirrors x around the area centre.
            try { GL.Color(Color.white); foreach (int index in triangles) { GL.TexCoord2(uvs[index].x, uvs[index].y); GL.Vertex3(area.center.x + (vertices[index].x - bounds.center.x) * scale * (flip ? -1 : 1), area.center.y - (vertices[index].y - bounds.center.y) * scale, 0f); } }
            finally { GL.End(); }
        }
        /// <summary>
        /// An empty query matches every card, because IndexOf of an empty string returns 0. The
        /// page resets so the grid never starts past the end of the new list.
        /// </summary>
        void FilterGloves() { string q = gloveQuery.Trim(); filteredGloves = gloveCards.Where(c => c.Matches(q)).ToList(); glovePage = 0; }
        /// <summary>
        /// Returns the first non-blank value trimmed, or an empty string when all are blank or
        /// null.
        /// </summary>
        static string FirstText(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
        /// <summary>
        /// Rebuilds the card list for the current tab from the loaded cosmetics, dropping
        /// thumbnails and the search text. If the cosmetic manager is not initialized, the list
        /// stays empty.
        /// </summary>
        void ReadGloves() {
            gloveCards.Clear(); ClearGloveArt(); gloveQuery = "";
            var all = CL_CosmeticManager.initialized ? CL_CosmeticManager.GetAllLoadedCosmetics() : null;
            if (all != null) {
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                // Computed once and passed to IsStandalone for each asset, rather than per item.
                HashSet<Cosmetic_HandItem> itemHandArt = CinemaGlovePreview.ItemHands(all);
                foreach (var asset in all) {
                    if (asset == null || asset.cosmeticInfo == null) continue;
                    Cosmetic_HandItem hand = asset as Cosmetic_HandItem; Cosmetic_Item hammer = asset as Cosmetic_Item;
                    // The hammer tab keeps only items IsHammer accepts; the glove tab keeps hand
                    // items IsStandalone accepts.
                    if (tab == HammersTab ? !CinemaGlovePreview.IsHammer(hammer) : !CinemaGlovePreview.IsStandalone(hand, itemHandArt, all)) continue;
                    // The id comes from the cosmetic info and falls back to the hand data's id;
                    // the name falls back the same way and finally to the id.
                    var info = asset.cosmeticInfo; string id = FirstText(info.id, hand?.cosmeticData.id);
                    // Cards with no id, and later cards repeating an id already seen
                    // (case-sensitive), are dropped, so the first in load order wins.
                    if (id.Length == 0 || !seen.Add(id)) continue;
                    gloveCards.Add(new GloveCard { Asset = asset, Hand = hand, Hammer = hammer, Id = id, Name = FirstText(info.cosmeticName, hand?.cosmeticData.cosmeticName, id), Author = FirstText(info.author, hand?.cosmeticData.author) });
                }
                // Sorts by name ignoring case, then by id, so equal names keep a stable order
                // between refreshes.
                gloveCards.Sort((a, b) => { int by = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name); return by == 0 ? StringComparer.Ordinal.Compare(a.Id, b.Id) : by; });
            }
            // Applies the now-empty query, so filteredGloves lists every card and the page is 0.
            FilterGloves();
        }
        /// <summary>
        /// Shared page for gloves and hammers: locked-item toggle, refresh and restore buttons, a
        /// palette stepper, search, and a paged grid of cards.
        /// </summary>
        void GlovesPage() {
            bool allowed = GUILayout.Toggle(p.Gloves.AllowLocked, Loc.Text(" Разрешить закрытые перчатки, расцветки и молоты", " Allow locked gloves, colors and hammers"), toggle);
            // The change is stored in pending and applied next Tick; until then the toggle keeps
            // showing the old value.
            if (allowed != p.Gloves.AllowLocked) pending = () => p.Gloves.SetTestMode(allowed);
            bool gloves = tab == GlovesTab;
            Help(gloves ? Loc.Text("Выбранные перчатки и расцветка сохраняются между забегами.", "Your gloves and color are remembered across runs.") : Loc.Text("Выбери скин, затем возьми молот. Выбор перчаток не меняется.", "Select a skin, then take out a hammer. Your gloves stay equipped."));
            Row(() => {
                Btn(Loc.Text("Обновить список", "Refresh list"), ReadGloves);
                if (gloves) {
                    // Restore is disabled unless a glove choice is stored, and GUI.enabled is
                    // restored right after so later controls are not affected.
                    bool prev = GUI.enabled; GUI.enabled = prev && p.Gloves.HasChoice; Btn(Loc.Text("Вернуть свои перчатки", "Restore my gloves"), p.Gloves.Forget); GUI.enabled = prev;
                    // Jumps to the Camera tab's frame-and-hands section with the scroll reset.
                    Btn(Loc.Text("Кадр и положение рук", "Frame and hand position"), () => { tab = 7; cameraSection = 1; scroll = Vector2.zero; });
                }
            });
            // The palette stepper appears only for a selected glove with more than one palette,
            // and only when ColorIndex returns a valid index. The label shows a 1-based position
            // such as Color 2/5, plus the palette title or id.
            if (gloves && CinemaGlovePreview.Count(p.Gloves.Selected) > 1) { var h = p.Gloves.Selected; int count = CinemaGlovePreview.Count(h), index = p.Gloves.ColorIndex(h); if (index >= 0) Row(() => { Btn("◀", () => p.Gloves.StepColor(-1)); GUILayout.Label(Loc.Text("Расцветка {0}/{1} · {2}", "Color {0}/{1} · {2}", index + 1, count, FirstText(h.cosmeticData.palettes[index].title, h.cosmeticData.palettes[index].id)), label); Btn("▶", () => p.Gloves.StepColor(1)); }); }
            // Each keystroke refilters at once and resets to the first page.
            Row(() => { GUILayout.Label(Loc.Text("Поиск по названию или автору", "Search by name or author"), label, GUILayout.Width(300f)); string search = GUILayout.TextField(gloveQuery, field); if (search != gloveQuery) { gloveQuery = search; FilterGloves(); } });
            // Tells "nothing loaded" apart from "nothing matches", then stops drawing the page.
            if (filteredGloves.Count == 0) { GUILayout.Label(gloveCards.Count == 0 ? Loc.Text("В этом разделе пока нет косметики. Обнови список после загрузки игры.", "No cosmetics loaded in this section. Refresh after the game loads.") : Loc.Text("Совпадений нет.", "No matches."), label); return; }
            // Ceiling division: 10 cards give (10+8)/9 = 2 pages, and the second page holds card
            // index 9 alone. The arrows are disabled at either end.
            int pages = (filteredGloves.Count + GlovesPerPage - 1) / GlovesPerPage; Row(() => { bool prev = GUI.enabled; GUI.enabled = prev && glovePage > 0; Btn("◀", () => { glovePage--; scroll = Vector2.zero; }); GUI.enabled = prev; GUILayout.Label(Loc.Text("Найдено: {0} · {1}/{2}", "Found: {0} · {1}/{2}", filteredGloves.Count, glovePage + 1, pages), label); GUI.enabled = prev && glovePage + 1 < pages; Btn("▶", () => { glovePage++; scroll = Vector2.zero; }); GUI.enabled = prev; });
            // Walks the current page in steps of three; each Row runs at once, so it reads this
            // iteration's start.
            for (int start = glovePage * GlovesPerPage, end = Math.Min(filteredGloves.Count, start + GlovesPerPage); start < end; start += 3) Row(() => { for (int i = start; i < Math.Min(start + 3, end); i++) DrawGloveCard(filteredGloves[i]); });
        }
        /// <summary>
        /// Picks a thumbnail sprite for a glove without palettes: its hand-settings sprite, then
        /// its card foreground, then the first non-null replacement sprite of any swap. Returns
        /// null if there is none.
        /// </summary>
        static Sprite GloveArt(Cosmetic_HandItem h) {
            Sprite selected = h.GetHandSettingsSprite(); if (selected != null) return selected;
            selected = h.cosmeticInfo.cardForeground; if (selected != null) return selected;
            var swaps = h.cosmeticData.swapSprites;
            if (swaps != null) foreach (var swap in swaps) if (swap?.replacementSprites != null) foreach (Sprite sprite in swap.replacementSprites) if (sprite != null) return sprite;
            return null;
        }
        /// <summary>
        /// Draws one 280-wide card: a clickable thumbnail, the name, the author and an equipped /
        /// available / locked line.
        /// </summary>
        void DrawGloveCard(GloveCard c) {
            GUILayout.BeginVertical(GUILayout.Width(280f));
            // A card is clickable only with an asset and when it is unlocked or locked items are
            // allowed.
            bool asset = c.Asset != null, wasEnabled = GUI.enabled, enabled = asset && (p.Gloves.AllowLocked || c.Asset.IsUnlocked());
            Rect art = GUILayoutUtility.GetRect(280f, 84f);
            GUI.enabled = wasEnabled && enabled;
            // The click is deferred. Hammers report whether ChooseHammer worked; gloves report
            // only a failed TryWear.
            if (GUI.Button(art, "", button)) pending = () => {
                if (c.Hammer != null) p.Status = p.Gloves.ChooseHammer(c.Hammer) ? Loc.Text("Скин выбран. Возьми молот, чтобы увидеть его.", "Skin selected. Equip a hammer to see it.") : Loc.Text("Молот сейчас недоступен.", "Hammer is unavailable.");
                else if (!p.Gloves.TryWear(c.Hand)) p.Status = Loc.Text("Начни забег или включи доступ к закрытой косметике.", "Start a run or enable locked cosmetics.");
            };
            // Restores the surrounding enabled state right after the button, so only the button is
            // greyed for a locked card.
            GUI.enabled = wasEnabled;
            // Gloves with palettes get the palette-coloured thumbnail. It is null until ColorArt
            // has baked it, and on all non-Repaint events.
            Texture2D coloredArt = c.Hand != null && CinemaGlovePreview.Count(c.Hand) > 0 ? ColorArt(c.Hand, p.Gloves.ColorIndex(c.Hand)) : null;
            // Sprite fallback: gloves with palettes use the card foreground while their coloured
            // art is missing; others use GloveArt; non-hand assets use the card foreground or the
            // info sprite.
            Sprite sprite = c.Hand != null ? (CinemaGlovePreview.Count(c.Hand) > 0 ? c.Hand.cosmeticInfo.cardForeground : GloveArt(c.Hand)) : (asset ? c.Asset.cosmeticInfo.cardForeground ?? c.Asset.GetInfoSprite() : null);
            // Forces RGB to white so the art keeps its own colours, while keeping the current
            // alpha so it fades with the rest of the menu.
            Color tint = GUI.color; GUI.color = new Color(1f, 1f, 1f, tint.a);
            // For a plain sprite, outer UVs address the sprite inside its atlas, and the rect is
            // scaled uniformly to fit inside an 8-px margin. A 64x32 sprite in the 280x84 box gets
            // scale min(272/64, 76/32) = 2.375, so it is drawn 152x76 and centred.
            if (coloredArt != null) GUI.DrawTexture(art, coloredArt, ScaleMode.ScaleToFit, true);
            else if (sprite != null && sprite.texture != null) { Vector4 outer = UnityEngine.Sprites.DataUtility.GetOuterUV(sprite); Rect src = sprite.rect; float scale = Mathf.Min((art.width - 8f) / Mathf.Max(1f, src.width), (art.height - 8f) / Mathf.Max(1f, src.height)); Vector2 size = src.size * scale; GUI.DrawTextureWithTexCoords(new Rect(art.center - size * .5f, size), sprite.texture, new Rect(outer.x, outer.y, outer.z - outer.x, outer.w - outer.y), true); }
            else GUI.Label(art, Loc.Text("Нет миниатюры", "No thumbnail"), label);
            GUI.color = tint;
            GUILayout.Label(c.Name, heading);
            GUILayout.Label(string.IsNullOrEmpty(c.Author) ? Loc.Text("Автор не указан", "Author not listed") : Loc.Text("Автор: {0}", "Author: {0}", c.Author), label);
            // Gloves count as equipped when they are the selected hand item; hammers when their id
            // matches the chosen hammer id.
            GUILayout.Label(asset && (c.Hand != null ? c.Hand == p.Gloves.Selected : c.Id == p.Gloves.HammerId()) ? Loc.Text("Выбрано", "Equipped") : enabled ? Loc.Text("Доступно", "Available") : Loc.Text("Заблокировано", "Locked"), label);
            GUILayout.EndVertical();
        }
        /// <summary>
        /// Lens-and-zoom section: a player / freecam switch, the wheel direction, the chosen
        /// camera's lens controls and the wheel step.
        /// </summary>
        void ZoomPage() {
            Row(() => { LensMode(false, Loc.Text("Игрок", "Player")); LensMode(true, Loc.Text("Фрикам", "Freecam")); });
            bool invert = GUILayout.Toggle(p.Lenses.WheelInvert.Value, Loc.Text(" Инвертировать колёсико", " Invert zoom wheel"), toggle);
            // Applied at once, not through pending, since it only changes a setting.
            if (invert != p.Lenses.WheelInvert.Value) p.Lenses.SetWheelInvert(invert);
            // Only the direction wording changes with the invert flag; both texts name the bound
            // wheel modifier.
            GUILayout.Label(invert ? Loc.Text("{0}: колёсико от себя — приблизить, к себе — отдалить. Значения игрока и фрикама раздельные.", "{0}: scroll away to zoom in, toward you to zoom out. Player and freecam values are separate.", CinemaBindings.DisplayWheel(p.Bindings.ZoomWheelKey.Value)) : Loc.Text("{0}: колёсико к себе — приблизить, от себя — отдалить. Значения игрока и фрикама раздельные.", "{0}: scroll toward you to zoom in, away to zoom out. Player and freecam values are separate.", CinemaBindings.DisplayWheel(p.Bindings.ZoomWheelKey.Value)), label);
            // Tab 6 is Settings, where BindingsPage lists the zoom shortcuts.
            Btn(Loc.Text("Настроить клавиши зума", "Configure zoom shortcuts"), () => { tab = 6; scroll = Vector2.zero; });
            // Edits whichever camera the switch above selects.
            LensControls(lensFreecam); GUILayout.Space(12f);
            LiveNumber("wheel.step", Loc.Text("Шаг зума колёсиком, ×", "Wheel zoom step, ×"), p.Lenses.WheelStep.Value, .01f, 1f, 1f, p.Lenses.SetWheelStep);
        }
        /// <summary>
        /// A player / freecam switch button; the active one is tinted and marked with a filled dot.
        /// </summary>
        void LensMode(bool freecam, LocalizedText text) {
            Color saved = GUI.backgroundColor;
            if (lensFreecam == freecam) GUI.backgroundColor = new Color(.35f, .8f, 1f);
            Btn((lensFreecam == freecam ? "● " : "○ ") + text, () => { lensFreecam = freecam; scroll = Vector2.zero; });
            GUI.backgroundColor = saved;
        }
        /// <summary>
        /// FOV, centred zoom and reset controls for one camera, then its dynamic zoom settings.
        /// Player and freecam use separate text-buffer ids.
        /// </summary>
        void LensControls(bool freecam) {
            CinemaLens lens = p.Lenses; GUILayout.Space(10f);
            GUILayout.Label(freecam ? Loc.Text("Фрикам · FOV и зум", "Freecam · FOV and zoom") : Loc.Text("Игрок · FOV и зум", "Player · FOV and zoom"), heading);
            // Changing the override drops the FOV text buffer, so the box re-reads the value that
            // now applies.
            if (!freecam) { bool v = GUILayout.Toggle(lens.PlayerOverride.Value, Loc.Text(" Своя настройка FOV игрока", " Override player FOV"), toggle); if (v != lens.PlayerOverride.Value) { lens.SetPlayerOverride(v); inputs.Remove("playerFov"); } }
            // Separate ids ("fov" / "playerFov") keep the two cameras' typed text apart; the
            // slider covers the full 10–140° range.
            LiveNumber(freecam ? "fov" : "playerFov", Loc.Text("Угол обзора, °", "Field of view, °"), freecam ? lens.FreeBase : lens.PlayerBase, 10f, 140f, 140f, v => { if (freecam) lens.SetFreeFov(v); else lens.SetPlayerFov(v); });
            LiveNumber(freecam ? "freeZoom" : "playerZoom", Loc.Text("Приближение к центру, ×", "Centered zoom, ×"), lens.CurrentZoom(freecam), 1f, CinemaLens.MaxZoom, CinemaLens.MaxZoom, v => { if (freecam) lens.SetFreeZoom(v); else lens.SetPlayerZoom(v); });
            // Shows the current magnification and the effective FOV that CinemaLens.Effective
            // computes from the base FOV and the zoom.
            float currentBase = freecam ? lens.FreeBase : lens.PlayerBase; GUILayout.Label(Loc.Text("Сейчас: ×{0:0.##} · итоговый FOV: {1:0.##}°.", "Current: ×{0:0.##} · effective FOV: {1:0.##}°.", lens.CurrentZoom(freecam), CinemaLens.Effective(currentBase, lens.CurrentZoom(freecam))), label);
            // After a reset, the zoom text buffer is dropped so the box shows ×1 again.
            Btn(Loc.Text("Зум ×1 · ", "Zoom ×1 · ") + CinemaBindings.Display(p.Bindings.ZoomResetKey.Value), () => { lens.ResetZoom(freecam); inputs.Remove(freecam ? "freeZoom" : "playerZoom"); });
            GUILayout.Label(Loc.Text("Мгновенный сброс увеличения. Выбранный FOV и параметры динамического зума сохраняются.", "Instantly reset magnification. Keep the chosen FOV and dynamic zoom preset."), label);
            if (freecam) {
                GUILayout.Label(Loc.Text("Отдельно от игрока. Shift + колесо меняет FOV фрикама; зум также работает во время маршрута и облёта.", "Independent of player settings. Shift + wheel changes freecam FOV; zoom also works during paths and orbits."), label);
                Btn(Loc.Text("Сбросить фрикам: 90° / ×1", "Reset freecam: 90° / ×1"), () => { lens.ResetFree(); inputs.Remove("fov"); inputs.Remove("freeZoom"); });
            } else {
                GUILayout.Label(Loc.Text("Без фрикама и читов. При выключенной галочке используется игровой FOV. Настройки фрикама не меняются.", "No freecam or cheats needed. With the checkbox off, use the game's FOV. Freecam settings are independent."), label);
                Btn(Loc.Text("Вернуть игровой FOV и зум ×1", "Restore game FOV and ×1 zoom"), () => { lens.ResetPlayer(); inputs.Remove("playerFov"); inputs.Remove("playerZoom"); });
            }
            DynamicZoomControls(freecam);
        }
        /// <summary>
        /// Turning section for one camera: sensitivity, zoom-scaled sensitivity and optional
        /// smoothing, each stored in the camera's own look profile.
        /// </summary>
        void LookControls(bool freecam) {
            CinemaLens lens = p.Lenses; CinemaLookProfile profile = lens.Look(freecam); string id = freecam ? "freeLook." : "playerLook.";
            GUILayout.Space(12f); GUILayout.Label(Loc.Text("Поворот и чувствительность мыши", "Mouse sensitivity and turning"), heading);
            // Typed values may go up to 300 %, while the slider stops at 200 %.
            LiveNumber(id + "sensitivity", Loc.Text("Чувствительность / скорость поворота, %", "Sensitivity / turn speed, %"), profile.Sensitivity.Value, 1f, 300f, 200f, v => lens.SetLookSensitivity(freecam, v));
            bool scale = GUILayout.Toggle(profile.ScaleWithZoom.Value, Loc.Text(" Снижать чувствительность при зуме", " Reduce sensitivity when zoomed"), toggle); if (scale != profile.ScaleWithZoom.Value) lens.SetLookScaling(freecam, scale);
            // Toggling smoothing drops the seconds buffer, since that row appears and disappears
            // with the toggle.
            bool smooth = GUILayout.Toggle(profile.Smooth.Value, Loc.Text(" Плавный поворот", " Smooth turning"), toggle); if (smooth != profile.Smooth.Value) { lens.SetLookSmooth(freecam, smooth); inputs.Remove(id + "seconds"); }
            if (smooth) LiveNumber(id + "seconds", Loc.Text("Сглаживание поворота, сек.", "Look smoothing, seconds"), profile.Seconds.Value, 0f, 2f, 0.5f, v => lens.SetLookSeconds(freecam, v));
            GUILayout.Label(Loc.Text("100% — игровая чувствительность. Автоснижение при ×100 даёт 1/100 скорости. Сглаживание делает начало и остановку мягче; 0 с — прямой отклик. Быстро включить / выключить: {0}. Настройки игрока и фрикама раздельные.", "100% uses native sensitivity. Auto reduction at ×100 gives 1/100 speed. Smoothing softens starts and stops; 0 s gives direct response. Quick toggle: {0}. Player and freecam settings are separate.", CinemaBindings.Display(p.Bindings.SmoothLookKey.Value)), label);
        }
        /// <summary>
        /// Dynamic zoom for one camera: start, end and speed settings, and buttons that preview,
        /// start or stop the zoom and then close the menu.
        /// </summary>
        void DynamicZoomControls(bool freecam) {
            CinemaLens lens = p.Lenses; ZoomMotion motion = lens.Move(freecam); string id = freecam ? "freeMove." : "playerMove.";
            GUILayout.Space(12f); GUILayout.Label(Loc.Text("Динамический зум", "Dynamic zoom"), heading);
            // The start and end ids ("freeMove.start", "playerMove.end" and so on) are the ones
            // PreviewEndpoint watches, so dragging them previews that zoom live.
            LiveNumber(id + "start", Loc.Text("Начальное приближение, ×", "Start zoom, ×"), motion.Start.Value, 1f, CinemaLens.MaxZoom, CinemaLens.MaxZoom, v => lens.SetMoveSetting(freecam, motion.Start, v));
            LiveNumber(id + "end", Loc.Text("Конечное приближение, ×", "End zoom, ×"), motion.End.Value, 1f, CinemaLens.MaxZoom, CinemaLens.MaxZoom, v => lens.SetMoveSetting(freecam, motion.End, v));
            LiveNumber(id + "speed", Loc.Text("Скорость приближения, ×/с", "Zoom speed, ×/s"), motion.Speed.Value, .05f, CinemaLens.MaxZoomSpeed, CinemaLens.MaxZoomSpeed, v => lens.SetMoveSetting(freecam, motion.Speed, v));
            // The duration comes from ZoomMotion itself; the label only formats it.
            GUILayout.Label(Loc.Text("×{0:0.##} → ×{1:0.##} за {2:0.##} с. Конец меньше начала — плавное отдаление.", "×{0:0.##} → ×{1:0.##} in {2:0.##} s. A lower end value smoothly zooms out.", motion.Start.Value, motion.End.Value, motion.Duration), label);
            // Copies the live zoom into Start and drops the text buffer so the box re-reads it.
            Btn(Loc.Text("Взять текущий зум как начало", "Use current zoom as start"), () => { lens.SetMoveSetting(freecam, motion.Start, lens.CurrentZoom(freecam)); inputs.Remove(id + "start"); });
            // The try/finally keeps the temporary disabled states from leaking to the rest of the
            // page if a button callback path throws.
            bool canStart = lens.CanStartZoom(freecam); bool wasEnabled = GUI.enabled;
            try {
                // Preview and start also drop the live-zoom text buffer, since they change the
                // current zoom. The menu closes only when StartZoom reports success.
                GUI.enabled = wasEnabled && canStart; Row(() => { Btn(Loc.Text("Показать начало", "Preview start"), () => { lens.PreviewZoom(freecam); inputs.Remove(freecam ? "freeZoom" : "playerZoom"); Close(true); }); Btn((motion.Playing ? Loc.Text("Повторить с начала", "Restart from beginning") : Loc.Text("Начать зум", "Start zoom")) + " · " + CinemaBindings.Display(p.Bindings.ZoomKey.Value), () => { if (lens.StartZoom(freecam)) { inputs.Remove(freecam ? "freeZoom" : "playerZoom"); Close(true); } }); });
                // Stop is enabled only while a zoom is playing.
                GUI.enabled = wasEnabled && motion.Playing; Btn(Loc.Text("Остановить на текущем зуме", "Stop at current zoom"), () => { lens.StopZoom(freecam); inputs.Remove(freecam ? "freeZoom" : "playerZoom"); Close(true); });
            } finally { GUI.enabled = wasEnabled; }
            // Explains the disabled start buttons according to the camera being edited.
            if (!canStart) GUILayout.Label(freecam ? Loc.Text("Для запуска включи фрикам во вкладке «Камера». Нужен загруженный забег.", "To start, enable freecam in the Camera tab. A loaded run is required.") : Loc.Text("Для запуска вернись к игроку и закрой инвентарь. Нужен загруженный забег.", "To start, return to player view and close the inventory. A loaded run is required."), label);
            if (motion.Playing) GUILayout.Label(Loc.Text("Зум на паузе в меню · осталось {0:0.##} с.", "Zoom paused in menu · {0:0.##} s remaining.", motion.Remaining), label);
            Help(Loc.Text("Выбери начало, конец и скорость, встань на позицию и нажми {0}. Повторное нажатие остановит зум; следующий запуск повторит переход с начала. Двигаться и смотреть можно как обычно.", "Set start, end and speed, take your position and press {0}. Press again to stop; the next start repeats from the beginning. Movement and looking remain available.", CinemaBindings.Display(p.Bindings.ZoomKey.Value)));
        }
        /// <summary>
        /// Ends any slider preview, refreshes nearby lamps and resets the list page and scroll
        /// before Draw switches to the picker.
        /// </summary>
        void OpenLightPicker() { ClearSliderPreview(); p.SceneLights.RefreshNearby(); markerPage = 0; pickerScroll = Vector2.zero; lightPicking = true; }
        /// <summary>
        /// Full-screen light picker: numbered buttons over each lamp that projects on screen, plus
        /// a right-hand panel with actions and a paged list. Every GUI setting it changes is
        /// restored in the finally.
        /// </summary>
        void DrawLightPicker() {
            // pickerButton derives from button, so Styles has to run first.
            Styles(); if (pickerButton == null) pickerButton = new GUIStyle(button) { fixedHeight = 0f, contentOffset = Vector2.zero, alignment = TextAnchor.MiddleLeft, fontSize = 17, wordWrap = true, padding = new RectOffset(10, 10, 8, 8) };
            Matrix4x4 savedMatrix = GUI.matrix; Color savedColor = GUI.color; int savedDepth = GUI.depth; Color savedBackground = GUI.backgroundColor;
            // Scales with screen height against 1080 lines, limited to 0.65–1.5: 720 lines give
            // 0.667, 480 give 0.65, and 2160 give 1.5.
            float scale = Mathf.Clamp(Screen.height / 1080f, .65f, 1.5f);
            // Depth -10000 puts the picker in front of other GUI. width and height are measured in
            // scaled units to match the matrix.
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale); GUI.depth = -10000; float width = Screen.width / scale, height = Screen.height / scale;
            try {
                var rig = p.SceneLights;
                for (int i = 0; i < rig.Nearby.Count; i++) {
                    CL_Lamp source = rig.Nearby[i];
                    // Screen-space y grows upward and GUI y grows downward, so y is flipped before
                    // dividing by the scale.
                    if (!rig.Project(source, out Vector3 screen)) continue; float guiX = screen.x / scale, guiY = (Screen.height - screen.y) / scale;
                    // Skips markers that would fall under the 330-unit side panel on the right.
                    if (guiX > width - 330f) continue;
                    // The selected lamp's marker is green; the others are amber.
                    GUI.backgroundColor = rig.Selected != null && rig.Selected.Source == source ? new Color(.3f, 1f, .5f) : new Color(1f, .75f, .2f);
                    GUI.color = Color.white;
                    // Marker numbers are 1-based and match the numbering in the side list.
                    if (GUI.Button(new Rect(guiX - 22f, guiY - 16f, 44f, 32f), (i + 1).ToString(), button)) pending = () => rig.Select(source);
                }
                GUI.backgroundColor = savedBackground;
                // Dark translucent backdrop for the side panel.
                GUI.color = new Color(.035f, .045f, .065f, .9f); GUI.DrawTexture(new Rect(width - 320f, 12f, 308f, height - 24f), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUILayout.BeginArea(new Rect(width - 308f, 24f, 284f, height - 48f));
                pickerScroll = GUILayout.BeginScrollView(pickerScroll); GUILayout.Label(Loc.Text("Источники света", "Light sources"), heading);
                GUILayout.Label(Loc.Text("Номера видны сквозь стены. Модель лампы может быть в стороне от источника.", "Numbers are visible through walls. A fixture may be offset from its light source."), label);
                // Going back clears all text buffers so the settings page re-reads values that may
                // have changed.
                Btn(Loc.Text("Назад к настройкам · Esc", "Back to settings · Esc"), () => { lightPicking = false; inputs.Clear(); }); Btn(Loc.Text("Обновить маркеры", "Refresh markers"), () => { rig.RefreshNearby(); markerPage = 0; });
                // Blackout needs the lighting store to be ready, as on the lights page.
                if (p.LightingStore.Ready) PickerButton(BlackoutActionText(), () => rig.SetBlackout(!rig.Blackout));
                // Shows the selected lamp only while it is still alive; editing it returns to the
                // settings page with buffers cleared and scroll reset.
                CinemaSceneLight selected = rig.Selected; if (selected != null && selected.Alive) { GUILayout.Label(selected.Source.name, label); Btn(Loc.Text("Погасить выбранный на 1 с", "Black out selected for 1 s"), rig.ProbeSelected); Btn(Loc.Text("Настроить выбранный свет", "Edit selected light"), () => { lightPicking = false; inputs.Clear(); scroll = Vector2.zero; }); }
                // Six per page with at least one page: 13 lamps give (13+5)/6 = 3 pages.
                // markerPage is clamped after refreshes that shrink the list.
                int pages = Mathf.Max(1, (rig.Nearby.Count + 5) / 6); markerPage = Mathf.Clamp(markerPage, 0, pages - 1);
                GUILayout.Label(Loc.Text("Источники рядом · {0}/{1}", "Nearby sources · {0}/{1}", markerPage + 1, pages), label);
                // Distance is measured from the current view camera, or shown as 0 without one;
                // underscores in lamp names become spaces.
                for (int i = markerPage * 6; i < rig.Nearby.Count && i < (markerPage + 1) * 6; i++) { CL_Lamp source = rig.Nearby[i]; if (source == null) continue; Camera viewCamera = CinemaPlugin.ViewCamera; float distance = viewCamera == null ? 0f : (source.transform.position - viewCamera.transform.position).magnitude; PickerButton((i + 1) + " · " + source.name.Replace('_', ' ') + "\n" + distance.ToString("0.0") + Loc.Text(" м", " m"), () => rig.Select(source)); }
                Row(() => { Btn("◀", () => markerPage = Mathf.Max(0, markerPage - 1)); Btn("▶", () => markerPage = Mathf.Min(pages - 1, markerPage + 1)); }); GUILayout.EndScrollView(); GUILayout.EndArea();
            } finally { GUI.matrix = savedMatrix; GUI.color = savedColor; GUI.depth = savedDepth; GUI.backgroundColor = savedBackground; }
        }
        /// <summary>
        /// Makes each list button tall enough for its wrapped text at the panel's 258-unit width,
        /// with a 52-unit minimum.
        /// </summary>
        void PickerButton(string text, Action action) { float height = Mathf.Max(52f, pickerButton.CalcHeight(new GUIContent(text), 258f)); if (GUILayout.Button(text, pickerButton, GUILayout.Height(height))) pending = action; }
        /// <summary>
        /// Light tab: ambient audio, lighting save state and blackout, then either the level-light
        /// page or the placed Cinema lights with per-light editing.
        /// </summary>
        void LightsPage() {
            // Switching to level lights also refreshes the nearby lamp list.
            Row(() => { Btn(Loc.Text("Свет Cinema", "Cinema lights"), () => { sceneLightPage = false; scroll = Vector2.zero; }); Btn(Loc.Text("Свет уровня", "Level lights"), () => { sceneLightPage = true; scroll = Vector2.zero; p.SceneLights.RefreshNearby(); }); });
            GUILayout.Label(Loc.Text("Пока тянешь ползунок, меню скрывается: видны только название, значение и сам ползунок.", "While dragging a slider, the menu disappears: only its label, value and slider remain visible."), label);
            AmbientAudioControls();
            GUILayout.Label(p.LightingStore.State, label); Btn(Loc.Text("Сохранить освещение сейчас", "Save lighting now"), p.LightingStore.SaveNow);
            // Everything below needs the lighting store to be ready; until then only the audio,
            // the state line and the save button appear.
            if (!p.LightingStore.Ready) return;
            BlackoutControls();
            if (sceneLightPage) { SceneLightsPage(); return; }
            var rig = p.Lights;
            // Shows how many Cinema lights exist against the CinemaLights.Maximum limit.
            GUILayout.Label(Loc.Text("Свет для съёмки · {0}/{1}", "Filming lights · {0}/{1}", rig.Items.Count, CinemaLights.Maximum), heading);
            Row(() => { Btn(Loc.Text("Поставить свет здесь", "Place light here"), rig.AddHere); Btn(Loc.Text("Поставить софит здесь", "Place spotlight here"), rig.AddSpotHere); Btn(Loc.Text("Посмотреть в игре", "View in game"), () => Close(true)); });
            GUILayout.Label(Loc.Text("Источник появляется в позиции глаз игрока или фрикама. Обычный свет светит во все стороны, софит — туда, куда ты смотришь в момент установки. Затем он остаётся на месте. Видимой лампы нет.", "The source appears at the player eyes or freecam. A normal light shines in all directions; a spotlight points where you look when placing it, then stays in place. There is no visible lamp."), label);
            Help(Loc.Text("Расстановка и параметры света сохраняются автоматически для этого мира. Для возврата к той же сцене закрепи сид и место во вкладке «Мир и место».", "Placed lights and their settings are saved automatically for this world. Lock the seed and location in World and location to return to the same scene."));
            // Three selection buttons per row; from copies i so each row's closure reads its own
            // start. Lights that are off get an "off" suffix.
            for (int i = 0; i < rig.Items.Count; i += 3) { int from = i; Row(() => { for (int j = from; j < rig.Items.Count && j < from + 3; j++) { CinemaLight entry = rig.Items[j]; Btn((rig.Selected == entry ? "● " : "○ ") + (entry.Spotlight ? Loc.Text("Софит №{0}", "Spotlight #{0}", entry.Id) : Loc.Text("Свет №{0}", "Light #{0}", entry.Id)) + (entry.Source.enabled ? "" : Loc.Text(" · выкл.", " · off")), () => rig.Select(entry.Id)); } }); }
            // Without a selection there is nothing to edit below.
            CinemaLight selectedLight = rig.Selected; if (selectedLight == null) { GUILayout.Label(Loc.Text("Поставь первый источник — здесь появятся яркость, дальность и выбор цвета.", "Place the first light to reveal intensity, range and color controls."), label); return; }
            // Text-buffer ids carry the light's id, so typed text for one light never shows up for
            // another.
            string prefix = "light." + selectedLight.Id + ".";
            GUILayout.Space(8f); GUILayout.Label(Loc.Text("Настройка света №{0}", "Light #{0} settings", selectedLight.Id), heading);
            bool enabled = GUILayout.Toggle(selectedLight.Source.enabled, Loc.Text(" Источник включён", " Light enabled"), toggle); if (enabled != selectedLight.Source.enabled) rig.SetEnabled(selectedLight, enabled);
            bool spotlight = GUILayout.Toggle(selectedLight.Spotlight, Loc.Text(" Направленный свет · софит", " Directional beam · spotlight"), toggle); if (spotlight != selectedLight.Spotlight) rig.SetSpotlight(selectedLight, spotlight);
            // Spotlight-only controls: beam angle, yaw from 0 to 360°, pitch from -90 to 90°.
            // Aiming along the view drops the yaw and pitch buffers so they re-read the new
            // direction.
            if (spotlight) { LiveNumber(prefix + "angle", Loc.Text("Угол луча, °", "Beam angle, °"), selectedLight.ConeAngle, 1f, 120f, 120f, v => rig.SetAngle(selectedLight, v)); LiveNumber(prefix + "yaw", Loc.Text("Поворот вправо / влево, °", "Turn right / left, °"), selectedLight.Yaw, 0f, 360f, 360f, v => rig.SetDirection(selectedLight, v, selectedLight.Pitch)); LiveNumber(prefix + "pitch", Loc.Text("Наклон вниз / вверх, °", "Tilt down / up, °"), selectedLight.Pitch, -90f, 90f, 90f, v => rig.SetDirection(selectedLight, selectedLight.Yaw, v)); GUILayout.Label(Loc.Text("Наклон: положительное значение — вниз, отрицательное — вверх. Меньший угол даёт более узкий луч.", "Tilt: positive points down, negative points up. A smaller angle makes the beam narrower."), label); Btn(Loc.Text("Направить выбранный софит по взгляду", "Aim selected spotlight along view"), () => { rig.AimAlongView(selectedLight); inputs.Remove(prefix + "yaw"); inputs.Remove(prefix + "pitch"); }); }
            // Intensity from 0 to 20 and range from 0.01 to 100 m; the sliders cover the same
            // ranges.
            LiveNumber(prefix + "intensity", Loc.Text("Яркость света", "Light intensity"), selectedLight.Source.intensity, 0f, 20f, 20f, v => rig.SetIntensity(selectedLight, v));
            LiveNumber(prefix + "range", Loc.Text("Дальность света, м", "Light range, m"), selectedLight.Source.range, .01f, 100f, 100f, v => rig.SetRange(selectedLight, v));
            GUILayout.Space(8f);
            // The empty label only reserves a 48x24 slot. On Repaint the slot is filled with the
            // light's colour, its alpha multiplied by the current GUI alpha so it fades with the
            // menu.
            Row(() => { GUILayout.Label(Loc.Text("Цвет света", "Light color") + " · " + CinemaLights.Hex(selectedLight.Source.color), label); GUILayout.Label("", label, GUILayout.Width(48f), GUILayout.Height(24f)); if (Event.current.type == EventType.Repaint) { Color saved = GUI.color; try { Color swatch = selectedLight.Source.color; swatch.a *= saved.a; GUI.color = swatch; GUI.DrawTexture(GUILayoutUtility.GetLastRect(), Texture2D.whiteTexture); } finally { GUI.color = saved; } } });
            bool temperature = GUILayout.Toggle(selectedLight.UseTemperature, Loc.Text(" Цветовая температура · K", " Color temperature · K"), toggle);
            // Changing the mode changes the colour, so all colour buffers are dropped.
            if (temperature != selectedLight.UseTemperature) { rig.SetTemperatureMode(selectedLight, temperature); RefreshLightColor(prefix); }
            if (temperature) {
                // Each temperature change refreshes the colour buffers, since the RGB values are
                // derived from it.
                LiveNumber(prefix + "kelvin", Loc.Text("Температура света, K", "Light temperature, K"), selectedLight.Temperature, 1500f, 12000f, 12000f, v => { rig.SetTemperature(selectedLight, v); RefreshLightColor(prefix); });
                GUILayout.Label(Loc.Text("Меньше K — тёплый жёлто-оранжевый свет. Больше K — холодный голубой. Выключи галочку для произвольного RGB-цвета.", "Lower K gives warm yellow-orange light; higher K gives cool blue light. Turn this off for a custom RGB color."), label);
            } else {
                // Preset buttons set a fixed colour through LightPreset, which also refreshes the
                // text buffers.
                Row(() => { LightPreset(selectedLight, prefix, Loc.Text("Белый", "White"), Color.white); LightPreset(selectedLight, prefix, Loc.Text("Тёплый", "Warm"), new Color(1f, .72f, .42f)); LightPreset(selectedLight, prefix, Loc.Text("Холодный", "Cool"), new Color(.48f, .7f, 1f)); });
                Row(() => { LightPreset(selectedLight, prefix, Loc.Text("Красный", "Red"), new Color(1, 0, 0)); LightPreset(selectedLight, prefix, Loc.Text("Зелёный", "Green"), new Color(0, 1, 0)); LightPreset(selectedLight, prefix, Loc.Text("Синий", "Blue"), new Color(0, 0, 1)); });
                // Channels are edited on a 0–255 scale and stored as 0–1: 127.5 becomes 0.5. The
                // hex buffer is dropped so it re-reads the combined colour.
                LiveNumber(prefix + "r", Loc.Text("Красный · R", "Red · R"), selectedLight.Source.color.r * 255f, 0f, 255f, 255f, v => { Color color = selectedLight.Source.color; color.r = v / 255f; rig.SetColor(selectedLight, color); inputs.Remove(prefix + "hex"); });
                LiveNumber(prefix + "g", Loc.Text("Зелёный · G", "Green · G"), selectedLight.Source.color.g * 255f, 0f, 255f, 255f, v => { Color color = selectedLight.Source.color; color.g = v / 255f; rig.SetColor(selectedLight, color); inputs.Remove(prefix + "hex"); });
                LiveNumber(prefix + "b", Loc.Text("Синий · B", "Blue · B"), selectedLight.Source.color.b * 255f, 0f, 255f, 255f, v => { Color color = selectedLight.Source.color; color.b = v / 255f; rig.SetColor(selectedLight, color); inputs.Remove(prefix + "hex"); });
                // The hex box is filled from the live colour only when its buffer is missing.
                if (!inputs.ContainsKey(prefix + "hex")) inputs[prefix + "hex"] = CinemaLights.Hex(selectedLight.Source.color);
                // Invalid hex text shows an example in the status line and leaves the light
                // unchanged.
                Row(() => { GUILayout.Label(Loc.Text("Код цвета · #RRGGBB", "Color code · #RRGGBB"), label, GUILayout.Width(360f)); inputs[prefix + "hex"] = GUILayout.TextField(inputs[prefix + "hex"], field, GUILayout.Width(140f)); Btn(Loc.Text("Применить цвет", "Apply color"), () => { if (!CinemaLights.TryColor(inputs[prefix + "hex"], out Color color)) { p.Status = Loc.Text("Введи 6 знаков цвета, например #FFAA66.", "Enter a six-digit color, for example #FFAA66."); return; } rig.SetColor(selectedLight, color); RefreshLightColor(prefix); }); });
            }
            GUILayout.Label(Loc.Text("Этот свет не отбрасывает тени и может проходить сквозь стены. Уменьши дальность, чтобы ограничить подсветку.", "This light does not cast shadows and may pass through walls. Reduce its range to limit the illumination."), label);
            // Moving the light drops the X/Y/Z buffers so the exact-position rows re-read the new
            // position.
            Row(() => { Btn(Loc.Text("Перенести выбранный свет сюда", "Move selected light here"), () => { rig.MoveHere(selectedLight); inputs.Remove(prefix + "x"); inputs.Remove(prefix + "y"); inputs.Remove(prefix + "z"); }); Btn(Loc.Text("Удалить выбранный свет", "Delete selected light"), () => rig.Delete(selectedLight)); });
            lightPositionOpen = GUILayout.Toggle(lightPositionOpen, Loc.Text(" Точная позиция · X / Y / Z", " Exact position · X / Y / Z"), toggle);
            // One row per axis; see LightAxis.
            if (lightPositionOpen) { LightAxis(selectedLight, prefix, 0, "X"); LightAxis(selectedLight, prefix, 1, "Y"); LightAxis(selectedLight, prefix, 2, "Z"); }
            Btn(Loc.Text("Удалить все источники Cinema", "Delete all Cinema lights"), () => rig.Clear(true));
        }
        /// <summary>
        /// Blackout header and toggle, plus a shortcut that turns all placed Cinema lights back on
        /// when any exist.
        /// </summary>
        void BlackoutControls() {
            var rig = p.SceneLights; GUILayout.Label(rig.Blackout ? Loc.Text("Блэкаут включён", "Blackout is on") : Loc.Text("Освещение уровня", "Level lighting"), heading);
            Btn(BlackoutActionText(), () => rig.SetBlackout(!rig.Blackout));
            if (p.Lights.Items.Count > 0) Btn(Loc.Text("Включить все мои источники Cinema", "Enable all my Cinema lights"), p.Lights.EnableAll);
            Help(Loc.Text("Выключает штатное освещение и свечение уровня. Твои источники Cinema и разрешённый свет сохраняют включение, яркость и расстановку. Нажми ещё раз, чтобы вернуть свет уровня. Сохраняется для этого мира.", "Switches off the level's lighting and glow. Your Cinema lights and allowed sources retain their on/off state, brightness and placement. Press again to restore level lighting. Saved for this world."));
        }
        /// <summary>
        /// Label for the blackout toggle, shared by the lights page and the picker.
        /// </summary>
        string BlackoutActionText() => p.SceneLights.Blackout ? Loc.Text("Выключить блэкаут · вернуть свет уровня", "Disable blackout · restore level lighting") : Loc.Text("Включить блэкаут · оставить мой свет", "Enable blackout · keep my lights");
        /// <summary>
        /// One button switches ambient muting; the label shows what the next click does.
        /// </summary>
        void AmbientAudioControls() {
            GUILayout.Label(Loc.Text("Звуки окружения", "Ambient sound"), heading);
            var audio = p.AmbientAudio;
            Btn(audio.Muted.Value ? Loc.Text("Вернуть радио и эмбиент", "Restore radio and ambience") : Loc.Text("Заглушить радио и эмбиент", "Mute radio and ambience"), () => audio.SetMuted(!audio.Muted.Value));
            GUILayout.Label(Loc.Text("Радио, объявления и фоновые звуки окружения. Выбор запоминается между запусками; работает независимо от блэкаута.", "Radio, announcements and environmental ambience. Remembered between launches; independent of blackout."), label);
        }
        /// <summary>
        /// Applies a fixed colour and drops the colour text buffers so the RGB and hex boxes
        /// re-read it.
        /// </summary>
        void LightPreset(CinemaLight light, string prefix, LocalizedText name, Color color) => Btn(name, () => { p.Lights.SetColor(light, color); RefreshLightColor(prefix); });
        /// <summary>
        /// Drops the R, G, B and hex buffers of one light, so they are refilled from the light's
        /// current colour on the next draw.
        /// </summary>
        void RefreshLightColor(string prefix) { inputs.Remove(prefix + "r"); inputs.Remove(prefix + "g"); inputs.Remove(prefix + "b"); inputs.Remove(prefix + "hex"); }
        /// <summary>
        /// An exact-position row for one axis (0 = X, 1 = Y, 2 = Z), with its own text buffer id
        /// such as "light.3.x".
        /// </summary>
        void LightAxis(CinemaLight light, string prefix, int axis, string name) {
            Vector3 position = light.Position; float current = axis == 0 ? position.x : axis == 1 ? position.y : position.z;
            string id = prefix + name.ToLowerInvariant(); if (!inputs.ContainsKey(id)) inputs[id] = Format(current);
            // Apply rejects text that is not a finite number, does nothing if the light has been
            // destroyed, and otherwise replaces only this axis of the current position.
            Row(() => { GUILayout.Label(Loc.Text("Позиция {0}", "Position {0}", name), label, GUILayout.Width(200f)); inputs[id] = GUILayout.TextField(inputs[id], field, GUILayout.Width(180f)); Btn(Loc.Text("Применить", "Apply"), () => { if (!Parse(inputs[id], out float v)) { p.Status = Loc.Text("Введи конечное число.", "Enter a finite number."); return; } if (!light.Alive) return; Vector3 pos = light.Position; if (axis == 0) pos.x = v; else if (axis == 1) pos.y = v; else pos.z = v; p.Lights.SetPosition(light, pos); }); });
        }
        /// <summary>
        /// Heading for the current tab. Tabs 4 and 2 share the Camera and Recording titles with 7
        /// and 1, and any unlisted tab, 6 included, is Settings.
        /// </summary>
        string SectionTitle() => tab == 0 ? Loc.Text("Основное", "General") : (tab == 7 || tab == 4) ? Loc.Text("Камера", "Camera") : (tab == 1 || tab == 2) ? Loc.Text("Съёмка", "Recording") : tab == HammersTab ? Loc.Text("Молоты", "Hammers") : tab == GlovesTab ? Loc.Text("Перчатки", "Gloves") : tab == InventoryTab ? Loc.Text("Инвентарь", "Inventory") : tab == 3 ? Loc.Text("Мир и инструменты", "World and tools") : tab == 5 ? Loc.Text("Свет и окружение", "Light and ambience") : Loc.Text("Настройки", "Settings");
        /// <summary>
        /// Sub-tab button for either the camera sections or the shooting sections, chosen by
        /// shooting.
        /// </summary>
        void SubTab(string name, int index, bool shooting) {
            bool selected = (shooting ? shootingSection : cameraSection) == index;
            Btn((selected ? "● " : "") + name, () => { if (shooting) shootingSection = index; else cameraSection = index; scroll = Vector2.zero; });
        }
        /// <summary>
        /// Help text is drawn only while the Help toggle in the side bar is on.
        /// </summary>
        void Help(LocalizedText text) { if (showHelp) GUILayout.Label(text, label); }
        /// <summary>
        /// 9:16 frame mask options. Toggles write their config entries directly, and the number
        /// rows go through Number.
        /// </summary>
        void FrameControls() {
            GUILayout.Label(Loc.Text("Кадр 9:16 · без обводки", "9:16 frame · no outline"), heading);
            p.ShortsFrame.Value = GUILayout.Toggle(p.ShortsFrame.Value, Loc.Text(" Боковые зоны во фрикаме", " Frame mask in freecam"), toggle);
            p.HideCrosshair.Value = GUILayout.Toggle(p.HideCrosshair.Value, Loc.Text(" Скрыть прицел во фрикаме", " Hide crosshair in freecam"), toggle);
            // Number stops any running take before it writes the config entry.
            Number("maskAlpha", Loc.Text("Непрозрачность зон · 0–1", "Mask opacity · 0–1"), p.FrameOpacity, 0f, 1f, 1f);
            Row(() => { Btn(Loc.Text("Серый", "Gray"), () => SetMask(.25f, .25f, .25f)); Btn(Loc.Text("Чёрный", "Black"), () => SetMask(0f, 0f, 0f)); Btn(Loc.Text("Светлый", "Light"), () => SetMask(.8f, .8f, .8f)); });
            Number("maskR", Loc.Text("Цвет зон · R", "Mask color · R"), p.FrameRed, 0f, 1f, 1f);
            Number("maskG", Loc.Text("Цвет зон · G", "Mask color · G"), p.FrameGreen, 0f, 1f, 1f);
            Number("maskB", Loc.Text("Цвет зон · B", "Mask color · B"), p.FrameBlue, 0f, 1f, 1f);
        }
        /// <summary>
        /// Sets all three mask colour entries and drops their text buffers so the boxes show the
        /// preset.
        /// </summary>
        void SetMask(float r, float g, float b) { p.FrameRed.Value = r; p.FrameGreen.Value = g; p.FrameBlue.Value = b; inputs.Remove("maskR"); inputs.Remove("maskG"); inputs.Remove("maskB"); }
        /// <summary>
        /// Start, pause and stop buttons for the current shooting section, drawn under the scroll
        /// view.
        /// </summary>
        void TakeActions() {
            // Section 0 is the path; any other shooting section uses the orbit.
            bool route = shootingSection == 0, playing = route ? p.Route.Playing : p.Orbit.Playing, paused = route ? p.Route.Paused : p.Orbit.Paused;
            Row(() => {
                bool wasEnabled = GUI.enabled;
                // A path take needs at least two points; an orbit take needs a centre.
                GUI.enabled = wasEnabled && (route ? p.Route.Count >= 2 : p.Orbit.HasCenter);
                Btn(playing ? Loc.Text("С начала", "Restart") : Loc.Text("Начать дубль", "Start take"), () => { if (route) p.Route.Play(); else p.Orbit.Play(); });
                GUI.enabled = wasEnabled && playing;
                // Pausing or resuming also closes the menu.
                Btn(paused ? Loc.Text("Продолжить", "Resume") : Loc.Text("Пауза", "Pause"), () => { if (route) p.Route.Paused = !p.Route.Paused; else p.Orbit.Paused = !p.Orbit.Paused; Close(true); });
                Btn(Loc.Text("Остановить", "Stop"), p.StopTakes);
                GUI.enabled = wasEnabled;
            });
        }
        /// <summary>
        /// Makes a 2x16 vertical gradient for themed backgrounds, with a slight blue tint: G is
        /// 0.008 and B 0.016 above R.
        /// </summary>
        Texture2D Surface(float top, float bottom) {
            Texture2D texture = new Texture2D(2, 16) { hideFlags = HideFlags.HideAndDontSave };
            // Row 0 is the bottom, so y/15 runs from the bottom value at row 0 to the top value at
            // row 15.
            for (int y = 0; y < texture.height; y++) { float value = Mathf.Lerp(bottom, top, y / 15f); for (int x = 0; x < texture.width; x++) texture.SetPixel(x, y, new Color(value, value + .008f, value + .016f, 1f)); }
            texture.Apply(); return texture;
        }
        /// <summary>
        /// Puts gradient backgrounds and white text on the button and field styles. Styles calls it
        /// right after creating them, and each call creates four new textures.
        /// </summary>
        void ApplyTheme() {
            themeNormal = Surface(.27f, .22f); themeHover = Surface(.36f, .30f); themeActive = Surface(.18f, .21f); themeField = Surface(.09f, .11f);
            button.normal.background = themeNormal; button.hover.background = themeHover; button.active.background = themeActive; button.focused.background = themeHover;
            // A zero border stretches the gradient over the whole control instead of nine-slicing
            // it.
            button.normal.textColor = button.hover.textColor = button.active.textColor = button.focused.textColor = Color.white; button.border = new RectOffset(0, 0, 0, 0); button.margin = new RectOffset(3, 3, 4, 4);
            field.normal.background = themeField; field.hover.background = themeHover; field.active.background = field.focused.background = themeActive; field.onNormal.background = themeField; field.onHover.background = themeHover; field.onActive.background = field.onFocused.background = themeActive;
            field.onNormal.textColor = field.onHover.textColor = field.onActive.textColor = field.onFocused.textColor = field.hover.textColor = field.active.textColor = field.normal.textColor = field.focused.textColor = Color.white; field.border = new RectOffset(0, 0, 0, 0);
        }
        /// <summary>
        /// Releases textures owned by the menu: item thumbnails, glove art, branding and the theme
        /// gradients.
        /// </summary>
        internal void DisposeTheme() {
            thumbnails.Clear(); ClearGloveArt(); DisposeBranding();
            foreach (Texture2D t in new[] { themeNormal, themeHover, themeActive, themeField }) if (t != null) UnityEngine.Object.Destroy(t);
            // With label null, the next Styles call rebuilds every style and applies a fresh
            // theme; pickerButton is rebuilt too because it derives from the old button.
            themeNormal = themeHover = themeActive = themeField = null; label = null; pickerButton = null;
        }
        /// <summary>
        /// Portrait recording settings: the 9:16 mode, frame, HUD fit, hand size, spacing and
        /// height, plus per-hand hiding and height.
        /// </summary>
        void PortraitPage() {
            var portrait = p.Portrait;
            GUILayout.Label(Loc.Text("Вертикальная съёмка геймплея", "Portrait gameplay recording"), heading);
            portrait.Enabled.Value = GUILayout.Toggle(portrait.Enabled.Value, Loc.Text(" Вертикальный режим 9:16 во время игры", " Portrait gameplay mode 9:16"), toggle);
            GUILayout.Label(Loc.Text("Руки и предметы становятся компактнее и собираются внизу вертикального кадра. Работает в обычном виде от игрока, без фрикама и читов.", "Hands and held items become smaller and move into the lower portrait frame. Works in normal player view without freecam or cheats."), label);
            portrait.ShowFrame.Value = GUILayout.Toggle(portrait.ShowFrame.Value, Loc.Text(" Показывать рамку и затемнять края", " Show frame and dim the outside"), toggle);
            p.PortraitHud.Fit.Value = GUILayout.Toggle(p.PortraitHud.Fit.Value, Loc.Text(" Подогнать игровой интерфейс под рамку", " Fit gameplay HUD inside the frame"), toggle);
            portrait.CenterHands.Value = GUILayout.Toggle(portrait.CenterHands.Value, Loc.Text(" Собирать руки и предметы к центру", " Bring hands and held items toward the center"), toggle);
            Number("handSize", Loc.Text("Размер рук и предметов, %", "Hand and held-item size, %"), portrait.Size, 25f, 100f, 100f);
            Number("handSpacing", Loc.Text("Расстояние между руками, %", "Hand spacing, %"), portrait.Spacing, 0f, 200f, 200f);
            // Overall hand height goes through SetHeight, not straight to the config entry like
            // the rows above.
            LiveNumber("handsHeight", Loc.Text("Высота обеих рук, % экрана", "Both hands height, % of screen"), portrait.Height.Value, -80f, 80f, 80f, portrait.SetHeight);
            Help(Loc.Text("Высота сдвигает кисть и предмет в ней вместе, без увеличения. Размер и сближение включаются вместе с вертикальным режимом. Рамку можно скрыть отдельно перед записью.", "Height moves each hand and its held item together without changing their size. Size and centering apply in portrait mode. Hide the guide separately before recording."));
            Row(() => {
                // Viewing in game leaves freecam first. Restoring resets the portrait settings and
                // HUD, turns HUD fitting back on and clears every text buffer.
                Btn(Loc.Text("Посмотреть в игре", "View in game"), () => { if (CameraTools.Freecam) p.ToggleFreecam(); Close(true); }); Btn(Loc.Text("Вернуть обычный вид", "Restore normal view"), () => { portrait.Reset(); p.PortraitHud.Clear(); p.PortraitHud.Fit.Value = true; inputs.Clear(); });
            }); GUILayout.Space(12f);
            GUILayout.Label(Loc.Text("Отдельная настройка рук", "Individual hand settings"), heading);
            portrait.HideLeft.Value = GUILayout.Toggle(portrait.HideLeft.Value, Loc.Text(" Скрыть левую руку и её предмет", " Hide left hand and its held item"), toggle);
            Number("leftHeight", Loc.Text("Высота левой руки, % экрана", "Left hand height, % of screen"), portrait.LeftHeight, -80f, 80f, 80f);
            portrait.HideRight.Value = GUILayout.Toggle(portrait.HideRight.Value, Loc.Text(" Скрыть правую руку и её предмет", " Hide right hand and its held item"), toggle);
            Number("rightHeight", Loc.Text("Высота правой руки, % экрана", "Right hand height, % of screen"), portrait.RightHeight, -80f, 80f, 80f);
            // Drops all three height buffers so they show the reset values.
            Btn(Loc.Text("Сбросить высоту рук", "Reset hand height"), () => { portrait.ResetHeight(); inputs.Remove("handsHeight"); inputs.Remove("leftHeight"); inputs.Remove("rightHeight"); });
            GUILayout.Label(Loc.Text("Скрытие и высота работают и без рамки. Хватание и предметы остаются доступными. Инвентарь открывается в обычном виде. Прицел остаётся в центре экрана.", "Visibility and height also work without the frame. Grabbing and held items stay available. The inventory opens in its normal layout. The crosshair stays at screen center."), label);
        }
        /// <summary>
        /// Shortcut list with a rebind button, a reset button and a duplicate warning for each
        /// entry; a capture banner appears while a key is being captured.
        /// </summary>
        void BindingsPage() {
            var bindings = p.Bindings;
            GUILayout.Label(Loc.Text("Клавиши WKCinema", "WKCinema shortcuts"), heading);
            GUILayout.Label(Loc.Text("Нажми на сочетание и затем нужную клавишу. Ctrl / Shift / Alt поддерживаются. Esc отменяет ввод, Backspace убирает назначение. Изменения сохраняются сразу.", "Click a shortcut, then press a key. Ctrl / Shift / Alt are supported. Esc cancels; Backspace unbinds. Changes save immediately."), label);
            GUILayout.Label(Loc.Text("Совпадения внутри WKCinema проверяются. Клавиши игры и других модов автоматически не определяются. F5 оставлен отладке игры.", "Duplicates inside WKCinema are checked. Game and other mod bindings are not detected automatically. F5 stays reserved for native debugging."), label);
            if (bindings.Capturing != null) { GUILayout.Label(Loc.Text("Ожидание: {0}", "Listening: {0}", bindings.Capturing.Name), heading); Btn(Loc.Text("Отменить ввод · Esc", "Cancel input · Esc"), () => bindings.Cancel(true)); }
            foreach (var binding in bindings.Items) {
                // Group headings are inserted before particular binding ids, so the groups follow
                // the order of bindings.Items.
                if (binding.Id == "menu") GUILayout.Label(Loc.Text("Меню и камера", "Menu and camera"), heading); if (binding.Id == "PlaceLight") GUILayout.Label(Loc.Text("Свет", "Lights"), heading); if (binding.Id == "ZoomPlay") GUILayout.Label(Loc.Text("Зум", "Zoom"), heading); if (binding.Id == "PortraitMode") GUILayout.Label(Loc.Text("Кадр и руки", "Frame and hands"), heading);
                // The click closures capture this binding, so the deferred action acts on the row
                // that was clicked.
                var selectedBinding = binding;
                Row(() => {
                    GUILayout.Label(binding.Name, label, GUILayout.Width(310f));
                    // While a binding is being captured its button says "press a key"; wheel
                    // bindings are shown with the wheel formatter.
                    Btn(bindings.Capturing == binding ? Loc.Text("Нажми клавишу…", "Press a key…") : binding.Wheel ? CinemaBindings.DisplayWheel(binding.Entry.Value) : CinemaBindings.Display(binding.Entry.Value), () => bindings.Begin(selectedBinding));
                    Btn(Loc.Text("Сброс", "Reset"), () => bindings.Assign(selectedBinding, selectedBinding.Default));
                });
                // Checks this binding's current key against the others and names the first clash.
                var duplicate = bindings.Conflict(binding, binding.Entry.Value);
                if (duplicate != null) GUILayout.Label(Loc.Text("Совпадает с «{0}» — переназначь одно действие.", "Also used by {0}; rebind one action.", duplicate.Name), label);
            }
            Help(Loc.Text("Для зума колёсиком можно назначить один Ctrl / Shift / Alt: нажми и отпусти его при переназначении. Также подходят обычные клавиши и сочетания.", "Wheel zoom can use Ctrl / Shift / Alt alone: press and release it while rebinding. Ordinary keys and chords also work."));
            Btn(Loc.Text("Восстановить все стандартные клавиши", "Restore all default shortcuts"), bindings.Defaults);
        }
        /// <summary>
        /// Opens the menu directly on the level-light page. If Open refuses (loading, another mod's
        /// menu open, or no pause allowed), nothing else changes.
        /// </summary>
        internal void ShowSceneLights() { Open(); if (!Visible) return; ClearSliderPreview(); tab = 5; sceneLightPage = true; scroll = Vector2.zero; inputs.Clear(); }
        /// <summary>
        /// Level-light page: finding lamps by marker, view centre or list, then per-lamp allow,
        /// brightness, info and reset for the selected lamp.
        /// </summary>
        void SceneLightsPage() {
            CinemaSceneLights rig = p.SceneLights;
            GUILayout.Label(Loc.Text("Освещение самого уровня", "The level's own lighting"), heading);
            // Picking by view centre clears buffers and scroll only when a lamp was found.
            Row(() => { Btn(Loc.Text("Показать источники на сцене", "Show sources in the scene"), OpenLightPicker); Btn(Loc.Text("Выбрать источник у центра кадра", "Pick source near frame center"), () => { if (rig.SelectAlongView()) { inputs.Clear(); scroll = Vector2.zero; } }); });
            // The radius may be typed up to 500 m; the slider stops at 200. Each change refreshes
            // the nearby list.
            LiveNumber("lightPickerRange", Loc.Text("Радиус поиска, м", "Search radius, m"), rig.PickerRange, 5f, 500f, 200f, value => { rig.PickerRange = value; rig.RefreshNearby(); });
            GUILayout.Label(Loc.Text("Маркеры показывают сами источники, в том числе за стенами и без модели светильника. Выбери номер мышью; короткое выключение поможет проверить нужный свет.", "Markers show actual light sources, including through walls and without a fixture model. Click a number; a brief blackout helps identify the right source."), label);
            var item = rig.Selected;
            if (item != null && item.Alive) {
                var source = item.Source; string id = "sceneLight." + item.Id + ".brightness";
                GUILayout.Space(8f); GUILayout.Label(Loc.Text("Источник #{0} · {1}", "Source #{0} · {1}", item.Id, source.name), heading);
                // The toggle shows IsAllowed; changing it calls SetEnabled on the rig.
                bool allowed = rig.IsAllowed(item); bool enabled = GUILayout.Toggle(allowed, Loc.Text(" Разрешить свет этого источника", " Allow this source to illuminate"), toggle); if (enabled != allowed) rig.SetEnabled(item, enabled);
                // Brightness is a percentage of the game's own intensity, from 0 to 200.
                LiveNumber(id, Loc.Text("Яркость относительно игры, %", "Brightness relative to the game, %"), item.Brightness, 0f, 200f, 200f, v => rig.SetBrightness(item, v));
                GUILayout.Label(Loc.Text("100% — исходная яркость; 0% — выключен. Действует сразу, в том числе при открытом меню.", "100% is the original brightness; 0% is off. Changes are immediate, including while the menu is open."), label);
                Vector3 pos = source.transform.position;
                GUILayout.Label(Loc.Text("Тип: {0} · Яркость игры: {1:0.###} · Дальность: {2:0.##} м · Угол: {3:0.##}°", "Type: {0} · Native intensity: {1:0.###} · Range: {2:0.##} m · Angle: {3:0.##}°", source.angle > 0f ? Loc.Text("софит", "spotlight") : Loc.Text("точечный", "point"), source.intensity, source.range, source.angle), label);
                GUILayout.Label(Loc.Text("Цвет: {0} · Позиция: X {1:0.##}, Y {2:0.##}, Z {3:0.##}", "Color: {0} · Position: X {1:0.##}, Y {2:0.##}, Z {3:0.##}", CinemaLights.Hex(source.color), pos.x, pos.y, pos.z), label);
                // Shown when the lamp component, its active flag or its object is off.
                if (!source.enabled || !source.lampActive || !source.gameObject.activeInHierarchy) GUILayout.Label(Loc.Text("Источник отключён игрой. Если разрешение света не помогает, создай свет Cinema в этой же точке кнопкой ниже.", "The game has disabled this source. If allowing it has no effect, create a Cinema light at the same point below."), label);
                // Copying the lamp into a Cinema light switches to the Cinema page only when
                // CopySource succeeds.
                Btn(Loc.Text("Создать свет Cinema в этой точке", "Create a Cinema light at this point"), () => { if (p.Lights.CopySource(source)) { sceneLightPage = false; inputs.Clear(); scroll = Vector2.zero; } });
                Btn(Loc.Text("Вернуть исходный свет для этого источника", "Restore this source's original lighting"), () => { rig.Reset(item); inputs.Remove(id); });
            } else GUILayout.Label(Loc.Text("Выбери источник по маркеру, у центра кадра или из списка ниже.", "Choose a source by marker, near the frame center or from the list below."), label);
            if (rig.Items.Count > 0) {
                GUILayout.Space(8f); GUILayout.Label(Loc.Text("Уже выбранные источники", "Previously selected sources"), heading);
                // Lamps already overridden, with their brightness, or "off" when disallowed or at
                // 0 %; destroyed lamps are left out.
                foreach (var selected in rig.Items) if (selected.Alive) Btn((selected == item ? "● " : "○ ") + selected.Source.name + " · #" + selected.Id + (rig.IsAllowed(selected) && selected.Brightness > 0f ? " · " + selected.Brightness.ToString("0.#") + "%" : Loc.Text(" · выкл.", " · off")), () => { rig.Select(selected.Source); scroll = Vector2.zero; });
                Btn(Loc.Text("Вернуть исходный свет всех источников уровня", "Restore all level light overrides"), () => { rig.ResetAll(); inputs.Clear(); });
            }
            GUILayout.Space(8f); Btn(Loc.Text("Обновить список источников рядом", "Refresh nearby source list"), () => { rig.RefreshNearby(); nearbyPage = 0; });
            // Eight per page: 17 lamps give 3 pages. The page is clamped to 0 when the list is
            // empty.
            const int perPage = 8; int pages = (rig.Nearby.Count + perPage - 1) / perPage; nearbyPage = Mathf.Clamp(nearbyPage, 0, Mathf.Max(0, pages - 1));
            // Buttons show the lamp name and its instance id, so lamps with the same name can be
            // told apart.
            for (int i = nearbyPage * perPage; i < rig.Nearby.Count && i < (nearbyPage + 1) * perPage; i++) { var source = rig.Nearby[i]; if (source != null) Btn(source.name + " · #" + source.GetInstanceID(), () => { if (rig.Select(source)) { inputs.Clear(); scroll = Vector2.zero; } }); }
            if (pages > 1) Row(() => { Btn(Loc.Text("Предыдущие", "Previous"), () => nearbyPage = Mathf.Max(0, nearbyPage - 1)); GUILayout.Label(Loc.Text("Страница {0}/{1}", "Page {0}/{1}", nearbyPage + 1, pages), label); Btn(Loc.Text("Следующие", "Next"), () => nearbyPage = Mathf.Min(pages - 1, nearbyPage + 1)); });
            Help(Loc.Text("Один источник не управляет запечённым светом и свечением лампы. Блэкаут выше отключает эти слои сразу. После него разрешай отдельные источники или ставь свой свет; исходную запечённую подсветку одной лампы восстановить отдельно нельзя.", "One source does not control baked light or fixture glow. Blackout above disables these layers together. Then allow individual sources or place your own lights; one lamp’s original baked contribution cannot be restored separately."));
        }
        /// <summary>
        /// True while a LiveNumber slider drag is being previewed with the rest of the menu hidden.
        /// </summary>
        bool SliderPreview => previewSlider != null;
        /// <summary>
        /// Ends the preview: drops any zoom preview, releases the IMGUI hot control if it still
        /// belongs to the dragged slider, and resets the preview fields. Safe to call when no
        /// preview is running.
        /// </summary>
        void ClearSliderPreview() { if (p.Lenses != null) p.Lenses.ClearSliderZoom(); if (previewHotControl != 0 && GUIUtility.hotControl == previewHotControl) GUIUtility.hotControl = 0; previewSlider = null; previewHotControl = 0; previewSeen = false; }
        /// <summary>
        /// Called at the start of Draw. Ends a preview when the window loses focus, the GUI is
        /// disabled, or another control has taken hotControl, then clears previewSeen for this
        /// frame.
        /// </summary>
        void BeginSliderPreviewFrame() {
            if (SliderPreview && (!Application.isFocused || !GUI.enabled || GUIUtility.hotControl != previewHotControl)) ClearSliderPreview();
            previewSeen = false;
        }
        /// <summary>
        /// Called in Draw's finally. Ends the preview if the slider was not drawn this frame, for
        /// example after a tab change, or has lost the hot control.
        /// </summary>
        void EndSliderPreviewFrame() { if (SliderPreview && (!previewSeen || GUIUtility.hotControl != previewHotControl)) ClearSliderPreview(); }
        /// <summary>
        /// Previews a dynamic-zoom start or end value while its slider is dragged, only when the
        /// current view (freecam or player) matches the camera being edited.
        /// </summary>
        void PreviewEndpoint(string id, float value) {
            if (previewSlider != id) return;
            if ((id == "freeMove.start" || id == "freeMove.end") && CameraTools.Freecam) p.Lenses.PreviewSliderZoom(true, value);
            else if ((id == "playerMove.start" || id == "playerMove.end") && !CameraTools.Freecam) p.Lenses.PreviewSliderZoom(false, value);
        }
        /// <summary>
        /// Starts a preview when a left click on this slider made it take a new hot control
        /// (mouseDown was taken before the slider ran), and records that the previewed slider was
        /// drawn.
        /// </summary>
        void CaptureSlider(string id, int previousControl, bool mouseDown) {
            if (mouseDown && GUIUtility.hotControl != 0 && GUIUtility.hotControl != previousControl) { previewSlider = id; previewHotControl = GUIUtility.hotControl; }
            if (previewSlider == id) previewSeen = true;
        }
        /// <summary>
        /// Small bottom-right readout of the current zoom and effective FOV while the wheel zooms
        /// with the menu closed; it fades with wheel.Alpha and draws nothing at 0.
        /// </summary>
        internal void DrawWheelZoom(CinemaZoomWheel wheel) {
            if (wheel == null || Visible) return;
            float alpha = wheel.Alpha; if (alpha <= 0f) return;
            Styles(); if (zoomValue == null) { zoomValue = new GUIStyle(heading) { fontSize = 26, alignment = TextAnchor.MiddleCenter }; zoomHint = new GUIStyle(label) { fontSize = 16, alignment = TextAnchor.MiddleCenter }; }
            float scale = Mathf.Clamp(Screen.height / 1080f, .65f, 1.5f);
            // On 1920x1080 the scale is 1, so the box is 360 wide, starts at x 1920-360-24 = 1536,
            // and sits 102 units above the bottom edge.
            float width = Mathf.Min(360f, Screen.width / scale - 48f), left = Screen.width / scale - width - 24f, top = Screen.height / scale - 78f - 24f;
            Matrix4x4 savedMatrix = GUI.matrix; Color savedColor = GUI.color; int savedDepth = GUI.depth;
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale); GUI.depth = -9500;
            try {
                GUI.color = new Color(.055f, .068f, .09f, alpha * .8f); GUI.DrawTexture(new Rect(left, top, width, 78f), Texture2D.whiteTexture);
                GUI.color = new Color(1f, 1f, 1f, alpha); GUILayout.BeginArea(new Rect(left + 8f, top + 6f, width - 16f, 66f));
                float zoom = p.Lenses.CurrentZoom(wheel.Freecam), fovBase = wheel.Freecam ? p.Lenses.FreeBase : p.Lenses.PlayerBase;
                GUILayout.Label(wheel.Freecam ? Loc.Text("Фрикам · Зум ×{0:0.00}", "Freecam · Zoom ×{0:0.00}", zoom) : Loc.Text("Игрок · Зум ×{0:0.00}", "Player · Zoom ×{0:0.00}", zoom), zoomValue);
                // The second line also says whether look smoothing is on for that camera.
                GUILayout.Label(p.Lenses.LookSeconds(wheel.Freecam) > 0f ? Loc.Text("FOV {0:0.0}° · Плавно", "FOV {0:0.0}° · Smooth", CinemaLens.Effective(fovBase, zoom)) : Loc.Text("FOV {0:0.0}° · Без сглаживания", "FOV {0:0.0}° · Direct", CinemaLens.Effective(fovBase, zoom)), zoomHint);
                GUILayout.EndArea();
            } finally { GUI.matrix = savedMatrix; GUI.color = savedColor; GUI.depth = savedDepth; }
        }
        /// <summary>
        /// Set by Open and cleared by Close; overlays such as the wheel readout and countdown hide
        /// while it is true.
        /// </summary>
        internal bool Visible { get; private set; }
        /// <summary>
        /// One glove or hammer entry. Matches does a case-insensitive substring search over name,
        /// author and id.
        /// </summary>
        sealed class GloveCard { internal Cosmetic_HandItem Hand; internal Cosmetic_Item Hammer; internal Cosmetic_Base Asset; internal string Id, Name, Author; internal bool Matches(string q) => Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || Author.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || Id.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// Thumbnails keyed "instanceId:paletteIndex"; null values record failures. Owned textures
        /// are destroyed by ClearGloveArt.
        /// </summary>
        readonly Dictionary<string, Texture2D> colorImages = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Frame of the last thumbnail bake; -1 lets the first repaint bake.
        /// </summary>
        int lastBakeFrame = -1;
        readonly List<GloveCard> gloveCards = new List<GloveCard>();
        /// <summary>
        /// The currently filtered view of gloveCards, rebuilt by FilterGloves.
        /// </summary>
        List<GloveCard> filteredGloves = new List<GloveCard>();

        string gloveQuery = "";
        readonly CinemaPlugin p;
        /// <summary>
        /// Text-box contents keyed by field id. A missing key means "show the live value", so pages
        /// remove keys after changing a value from code.
        /// </summary>
        readonly Dictionary<string, string> inputs = new Dictionary<string, string>();
        CL_GameManager manager;
        /// <summary>
        /// Whether Open paused the game itself, whether it hid the game's pause menu, and the
        /// cursor visibility to restore outside a run.
        /// </summary>
        bool ownsPause, hidPauseMenu, oldShowCursor;
        /// <summary>
        /// True when the menu opened during a run with a game manager, so Close works from the
        /// pause state instead of the saved cursor.
        /// </summary>
        bool pauseContext;
        CursorLockMode oldLock;
        /// <summary>
        /// Handle of the scene the menu opened in; Tick closes the menu if the active scene
        /// changes.
        /// </summary>
        int scene, tab, cameraSection, shootingSection;
        /// <summary>
        /// Selected route point (-1 for none). The revisions start at -1 so the first draw of each
        /// page syncs its fields.
        /// </summary>
        int selected = -1, routeRevision = -1, orbitRevision = -1;
        bool showHelp;
        Vector2 scroll;
        GUIStyle label, title, heading, button, field, toggle;
        /// <summary>
        /// Closure queued by a click, run once by the next Tick and then cleared; a later click in
        /// the same frame replaces it.
        /// </summary>
        Action pending;
        /// <summary>
        /// Route point text: X, Y, Z, pitch, yaw, roll, FOV in that order. The three centre fields
        /// are the orbit centre's X, Y, Z.
        /// </summary>
        readonly string[] routeFields = new string[7], centerFields = new string[3];
        const int InventoryTab = 8;

        readonly CinemaItemThumbnails thumbnails = new CinemaItemThumbnails();
        string itemSearch = "";
        bool confirmClear;
        int itemCategory, itemPage;
        /// <summary>
        /// Null until the inventory tab is first opened or refreshed, which is when RefreshCatalog
        /// builds it.
        /// </summary>
        List<Item_Object> catalog;

        internal CinemaMenu(CinemaPlugin plugin) => p = plugin;
        /// <summary>
        /// Shows the menu. It refuses while a level is loading, while another mod's menu is open,
        /// or during a run the game cannot pause.
        /// </summary>
        internal void Open() {
            if (Visible || CL_GameManager.gMan != null && CL_GameManager.IsLoading()) return;
            if (CompanionMenus.AnyOpen) { p.Status = Loc.Text("Сначала закрой открытое меню другого мода.", "Close the other mod's menu first."); return; }
            // Records the scene handle and cursor state first so Close can restore them.
            manager = CL_GameManager.gMan; scene = SceneManager.GetActiveScene().handle;
            oldShowCursor = CL_GameManager.showCursor; oldLock = Cursor.lockState;
            ownsPause = false; hidPauseMenu = false; pauseContext = CL_GameManager.IsInGame() && manager != null;
            if (pauseContext) {
                if (!manager.isPaused && !manager.canPause) { p.Status = Loc.Text("Сейчас игра не может встать на паузу.", "The game cannot be paused right now."); return; }
                // Pauses only if the game was not already paused, and remembers that so Close
                // unpauses only what it paused.
                ownsPause = !manager.isPaused; if (ownsPause) manager.Pause();
                // The game's own pause menu is hidden so it does not cover this one; Close may
                // show it again.
                if (manager.pauseMenu != null && manager.pauseMenu.activeSelf) { manager.pauseMenu.SetActive(false); hidPauseMenu = true; }
            }
            // Frees the cursor, clears any preview and stale text, and reloads cards when
            // reopening on a glove or hammer tab.
            Cursor.lockState = CursorLockMode.None; CL_GameManager.showCursor = true; Cursor.visible = true; ClearSliderPreview(); inputs.Clear(); Visible = true; if (tab == GlovesTab || tab == HammersTab) ReadGloves();
        }
        /// <summary>
        /// Per-frame update. It runs the queued click, then, while open, advances thumbnails, ends
        /// slider previews once the left button is up, and closes on a scene change, an outside
        /// unpause or Esc.
        /// </summary>
        internal void Tick() {
            // pending is cleared before it runs, so an action that queues a new one is not lost or
            // repeated.
            if (pending != null) { var action = pending; pending = null; p.Guard(action); }
            if (!Visible) return;
            thumbnails.Tick();
            if (!Application.isFocused || !Input.GetMouseButton(0)) ClearSliderPreview();
            // Closing with resume false leaves the game's pause state alone.
            if (scene != SceneManager.GetActiveScene().handle || pauseContext && manager != null && !manager.isPaused) { Close(false); return; }
            // Esc is ignored while a key binding is being captured, since it cancels the capture
            // there. The first Esc leaves the light picker; the next one closes the menu.
            if (Input.GetKeyDown(KeyCode.Escape) && p.Bindings.Capturing == null) {
                p.BlockCameraFrame = true; if (lightPicking) { lightPicking = false; return; } Close(true);
            }
        }
        /// <summary>
        /// Hides the menu and undoes Open. With resume true it unpauses a pause it started itself;
        /// otherwise it shows the game's pause menu again if that was hidden. Cursor changes are
        /// skipped if the scene has changed.
        /// </summary>
        internal void Close(bool resume) {
            if (!Visible) return;
            ClearSliderPreview(); lightPicking = false;
            Visible = false; p.Bindings.Cancel(false); p.BlockCameraFrame = true;
            if (scene == SceneManager.GetActiveScene().handle) {
                // Only the same manager that was paused is touched, so a manager replaced in the
                // meantime is left alone.
                if (pauseContext && manager != null && manager == CL_GameManager.gMan) {
                    if (ownsPause && resume && manager.isPaused) manager.UnPause(); else if (manager.isPaused && hidPauseMenu && manager.pauseMenu != null) manager.pauseMenu.SetActive(true);
                    // The cursor follows the final pause state: free and visible while paused,
                    // locked and hidden while playing.
                    CL_GameManager.showCursor = manager.isPaused; Cursor.lockState = manager.isPaused ? CursorLockMode.None : CursorLockMode.Locked; Cursor.visible = manager.isPaused;
                }
                else { CL_GameManager.showCursor = oldShowCursor; Cursor.lockState = oldLock; Cursor.visible = oldShowCursor; }
            }
            manager = null; ownsPause = false; hidPauseMenu = false;
        }
        /// <summary>
        /// Builds all GUI styles once, the first time it is needed; DisposeTheme sets label to null
        /// to force a rebuild. Must run inside OnGUI, since it reads GUI.skin.
        /// </summary>
        void Styles() {
            if (label != null) return;
            label = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true }; label.normal.textColor = Color.white;
            title = new GUIStyle(label) { fontSize = 27, fontStyle = FontStyle.Bold }; heading = new GUIStyle(label) { fontSize = 21, fontStyle = FontStyle.Bold };
            button = new GUIStyle(GUI.skin.button) { fontSize = 18, wordWrap = true, padding = new RectOffset(10, 10, 10, 10) }; field = new GUIStyle(GUI.skin.textField) { fontSize = 20 };
            toggle = new GUIStyle(GUI.skin.toggle) { fontSize = 18, wordWrap = true }; toggle.normal.textColor = Color.white;
            ApplyTheme();
        }
        /// <summary>
        /// Draws the whole menu, or only the light picker. The panel is 1180x780 in scaled units
        /// and centred; the left column holds the tabs and the right column the active page.
        /// </summary>
        internal void Draw() {
            if (lightPicking) { DrawLightPicker(); return; }
            Styles(); BeginSliderPreviewFrame();
            Matrix4x4 savedMatrix = GUI.matrix;
            int savedDepth = GUI.depth; Color savedColor = GUI.color;
            bool wasEnabled = GUI.enabled;
            // Fits a 1220x820 area on screen, scaled up to at most 1.25. On 1920x1080 both ratios
            // exceed 1.25, so the scale is 1.25, giving left = (1536-1180)/2 = 178 and top =
            // (864-780)/2 = 42.
            float scale = Mathf.Min(1.25f, Mathf.Min(Screen.width / 1220f, Screen.height / 820f));
            float left = (Screen.width / scale - 1180f) / 2f, top = (Screen.height / scale - 780f) / 2f;
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale); GUI.depth = -10000;
            try {
                // The backdrop and all ordinary controls get alpha 0 during a slider preview;
                // LiveNumber makes the dragged slider's row visible again.
                GUI.color = new Color(.12f, .13f, .145f, SliderPreview ? 0f : 1f); GUI.DrawTexture(new Rect(left, top, 1180f, 780f), Texture2D.whiteTexture);
                DrawCameraWatermark(left, top);
                GUI.color = new Color(1f, 1f, 1f, SliderPreview ? 0f : 1f);
                // Every control is disabled during a preview except the previewed slider, which
                // re-enables itself.
                GUI.enabled = wasEnabled && !SliderPreview;
                GUILayout.BeginArea(new Rect(left + 16f, top + 22f, 208f, 730f));
                GUILayout.Label("WK CINEMA", heading); GUILayout.Space(22f);
                Tab(Loc.Text("Основное", "General"), 0); Tab(Loc.Text("Камера", "Camera"), 7); Tab(Loc.Text("Съёмка", "Recording"), 1); Tab(Loc.Text("Свет и окружение", "Light and ambience"), 5); Tab(Loc.Text("Мир и инструменты", "World and tools"), 3); Tab(Loc.Text("Инвентарь", "Inventory"), InventoryTab); Tab(Loc.Text("Перчатки", "Gloves"), GlovesTab); Tab(Loc.Text("Молоты", "Hammers"), HammersTab); Tab(Loc.Text("Настройки", "Settings"), 6);
                GUILayout.Space(22f); showHelp = GUILayout.Toggle(showHelp, Loc.Text(" Подсказки", " Help"), toggle);
                GUILayout.EndArea();
                ChannelButton(left, top);
                GUILayout.BeginArea(new Rect(left + 244f, top + 18f, 912f, 744f));
                GUILayout.Label(Loc.Text("WK Cinema · Съёмка", "WK Cinema · Filming"), title, GUILayout.Height(48f));
                GUILayout.Label(SectionTitle(), heading);
                // Tabs 7 and 4 show the camera sub-tabs; 1 and 2 show the shooting sub-tabs.
                if (tab == 7 || tab == 4) Row(() => { SubTab(Loc.Text("Объектив и зум", "Lens and zoom"), 0, false); SubTab(Loc.Text("Кадр и руки", "Frame and hands"), 1, false); SubTab(Loc.Text("Поворот", "Turning"), 2, false); });
                if (tab == 1 || tab == 2) Row(() => { SubTab(Loc.Text("Маршрутная съёмка", "Path recording"), 0, true); SubTab(Loc.Text("360°", "360°"), 1, true); });
                GUILayout.Space(10f); scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
                // Picks the page for the current tab. Camera section 0 is lens and zoom, 1 is
                // frame and portrait, and any other value is turning.
                if (tab == 0) CameraPage();
                else if (tab == 1 || tab == 2) { TakeDelayControls(); if (shootingSection == 0) RoutePage(); else OrbitPage(); }
                else if (tab == 3) SessionPage();
                else if (tab == InventoryTab) InventoryPage();
                else if (tab == GlovesTab || tab == HammersTab) GlovesPage();
                else if (tab == 7 || tab == 4) { if (cameraSection == 0) ZoomPage(); else if (cameraSection == 1) { FrameControls(); PortraitPage(); } else { Row(() => { LensMode(false, Loc.Text("Игрок", "Player")); LensMode(true, Loc.Text("Фрикам", "Freecam")); }); LookControls(lensFreecam); } }
                else if (tab == 5) LightsPage(); else SettingsPage();
                GUILayout.EndScrollView();
                // Take buttons and the status line sit below the scroll view, so they stay visible
                // while the page scrolls.
                if (tab == 1 || tab == 2) TakeActions(); if (p.StatusVisible) GUILayout.Label(p.Status, label);
                Help(Loc.Text("Изменения полей подтверждаются кнопкой «Применить».", "Confirm field edits with Apply."));
                // The close button is drawn after the area ends, in panel coordinates.
                GUILayout.EndArea(); DrawCloseControl(left, top);
            } finally { EndSliderPreviewFrame(); GUI.matrix = savedMatrix; GUI.depth = savedDepth; GUI.color = savedColor; GUI.enabled = wasEnabled; }
        }
        /// <summary>
        /// Side-bar tab button, tinted when active. Switching is deferred and resets scroll and the
        /// clear-inventory prompt, loads the catalog the first time, and rereads cards on the glove
        /// and hammer tabs.
        /// </summary>
        void Tab(string text, int index) {
            Color saved = GUI.backgroundColor; if (tab == index) GUI.backgroundColor = new Color(.65f, .74f, .82f);
            bool clicked = GUILayout.Button(text, button);
            if (clicked && tab != index) pending = () => { tab = index; scroll = Vector2.zero; confirmClear = false; if (index == InventoryTab && catalog == null) RefreshCatalog(); if (index == GlovesTab || index == HammersTab) ReadGloves(); };
            GUI.backgroundColor = saved;
        }
        /// <summary>
        /// Draws a language switch in the top-right corner outside the menu, with GUI state reset
        /// to defaults and restored afterwards.
        /// </summary>
        internal void DrawMainMenuLanguage() {
            Styles();
            Matrix4x4 savedMatrix = GUI.matrix;
            int savedDepth = GUI.depth;
            Color savedColor = GUI.color, savedBackground = GUI.backgroundColor;
            bool savedEnabled = GUI.enabled;
            float scale = Mathf.Min(1.25f, Mathf.Min(Screen.width / 1220f, Screen.height / 820f));
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            GUI.depth = -10000; GUI.color = Color.white; GUI.backgroundColor = Color.white; GUI.enabled = true;
            try {
                // Places a 260-unit-wide area 18 units from the scaled right edge.
                GUILayout.BeginArea(new Rect(Screen.width / scale - 278f, 18f, 260f, 58f));
                Row(() => {
                    GUILayout.Label(Loc.Text("Язык модов", "Mod language"), label);
                    if (GUILayout.Button(GameLanguage.ButtonLabel, button, GUILayout.Width(78f), GUILayout.MinHeight(42f))) GameLanguage.Toggle();
                });
                GUILayout.EndArea();
            } finally { GUI.matrix = savedMatrix; GUI.depth = savedDepth; GUI.color = savedColor; GUI.backgroundColor = savedBackground; GUI.enabled = savedEnabled; }
        }
        /// <summary>
        /// General tab: freecam toggle, reset, freecam flight settings when a free camera exists,
        /// camera scale and filming options.
        /// </summary>
        void CameraPage() {
            GUILayout.Label(CameraTools.Freecam ? Loc.Text("Сейчас: свободная камера", "Current mode: free camera") : Loc.Text("Сейчас: управление игроком", "Current mode: player control"), heading);
            // Both buttons close the menu after acting, so the result is visible at once.
            Row(() => { Btn((CameraTools.Freecam ? Loc.Text("Вернуться к игроку", "Return to player") : Loc.Text("Включить фрикам", "Enable freecam")) + " · " + p.FreecamKey.Value, () => { p.ToggleFreecam(); Close(true); }); Btn(Loc.Text("Вернуть камеру к игроку", "Reset camera to player"), () => { p.ResetCamera(); Close(true); }); });
            Help(Loc.Text("Положение фрикама сохраняется при переключении на игрока и обратно.", "The freecam view is remembered when switching to the player and back."));
            Help(Loc.Text("Фрикам сам включает необходимые читы. Игра отключает статистику этого забега.", "Freecam enables the required cheats automatically. The game disables statistics for this run."));
            if (CameraTools.FreeCamera != null) {
                GUILayout.Space(10f); GUILayout.Label(Loc.Text("Настройка полёта", "Flight settings"), heading);
                // Values are read from and written to the freecam's own fields by name through
                // CameraTools.
                LiveNumber("speed", Loc.Text("Скорость свободного полёта", "Freecam movement speed"), CameraTools.ReadNative("speed"), .1f, 1000f, 50f, v => p.CameraTools.SetNative("speed", v));
                LiveNumber("turn", Loc.Text("Скорость поворота", "Turn speed"), CameraTools.ReadNative("turnSpeed"), .05f, 100f, 5f, v => p.CameraTools.SetNative("turnSpeed", v));
                LiveNumber("smooth", Loc.Text("Плавность перемещения", "Movement smoothing"), CameraTools.ReadNative("smoothMovement"), .01f, 10f, 5f, v => p.CameraTools.SetNative("smoothMovement", v));
                Btn(Loc.Text("Чувствительность и плавность мыши", "Mouse sensitivity and smoothing"), () => { tab = 7; cameraSection = 2; lensFreecam = true; scroll = Vector2.zero; });
            }
            GUILayout.Space(8f); LiveNumber("cameraScale", Loc.Text("Масштаб камеры, ×", "Camera scale, ×"), p.Lenses.CameraScale, .001f, 100f, 1f, p.Lenses.SetCameraScale);
            // Buttons divide or multiply the scale by 10 and drop the text buffer so it shows the
            // new value.
            Row(() => { Btn(Loc.Text("Меньше в 10 раз", "10 times smaller"), () => { p.Lenses.SetCameraScale(p.Lenses.CameraScale / 10f); inputs.Remove("cameraScale"); }); Btn(Loc.Text("Обычный размер · ×1", "Normal size · ×1"), () => { p.Lenses.SetCameraScale(1f); inputs.Remove("cameraScale"); }); Btn(Loc.Text("Больше в 10 раз", "10 times larger"), () => { p.Lenses.SetCameraScale(p.Lenses.CameraScale * 10f); inputs.Remove("cameraScale"); }); });
            Help(Loc.Text("Меньший масштаб даёт мелкие шаги полёта и позволяет снимать ближе к предметам. Для миниатюры попробуй 0,1 или 0,01. Диапазон: 0,001–100. Работает во фрикаме; точки маршрута сохраняют своё положение.", "A smaller scale gives finer flight steps and lets you film closer to objects. Try 0.1 or 0.01 for a miniature. Range: 0.001–100. Applies to freecam; path points retain their positions."));
            Help(Loc.Text("Полёт: WASD; вверх/вниз — Space/F; Q — точная подстройка. Колесо — скорость, Shift + колесо — угол обзора. Клавиша зума + колесо имеет приоритет; настрой её на вкладке «Клавиши». Скорость поворота меняется выше.", "Fly: WASD; up/down: Space/F; precision: Q. Wheel: speed; Shift + wheel: field of view. Zoom key + wheel takes priority; rebind it in Shortcuts. Adjust turn speed above."));
            FilmingOptions();
        }
        /// <summary>
        /// Seed and height locks for returning to the same world and place, plus capture, return
        /// and restart actions.
        /// </summary>
        void SessionPage() {
            var s = p.Session;
            GUILayout.Label(Loc.Text("Один мир · одно место съёмки", "Same world · same filming location"), heading);
            Help(Loc.Text("Красный закрытый замок — закреплено. Зелёный открытый — свободно. Настройки сохраняются после выхода из игры.", "Red closed lock: fixed. Green open lock: unlocked. Settings persist after leaving the game."));
            GUILayout.Space(6f);
            // The box starts at the locked seed when locked, or at the current run's seed
            // otherwise; it is only filled when its buffer is missing.
            if (!inputs.ContainsKey("worldSeed")) inputs["worldSeed"] = (s.SeedLocked.Value ? s.Seed.Value : s.CurrentSeed).ToString(CultureInfo.InvariantCulture);
            // The height box shows the stored height when it is locked or an anchor exists,
            // otherwise the current height.
            if (!inputs.ContainsKey("worldHeight")) inputs["worldHeight"] = Format(s.HeightLocked.Value || s.HasAnchor ? s.Height.Value : s.CurrentHeight);
            Row(() => {
                GUILayout.Label(Loc.Text("Сид мира", "World seed"), label, GUILayout.Width(180f));
                inputs["worldSeed"] = GUILayout.TextField(inputs["worldSeed"], field, GUILayout.Width(330f));
                // The typed text is read at draw time, so the deferred click uses what was in the
                // box when it was clicked.
                string value = inputs["worldSeed"];
                // Clicking a locked seed re-applies the stored seed with the lock off; clicking an
                // unlocked one applies the typed seed and locks it.
                LockButton(s.SeedLocked.Value, s.SeedLocked.Value ? Loc.Text("Закреплён", "Fixed") : Loc.Text("Случайный", "Random"), () => { if (s.SeedLocked.Value) s.ApplySeed(s.Seed.Value.ToString(CultureInfo.InvariantCulture), false); else s.ApplySeed(value, true); });
            });
            Row(() => { Btn(Loc.Text("Взять текущий сид", "Use current seed"), () => { s.UseCurrentSeed(); inputs["worldSeed"] = s.Seed.Value.ToString(CultureInfo.InvariantCulture); }); string value = inputs["worldSeed"]; Btn(Loc.Text("Применить сид", "Apply seed"), () => s.ApplySeed(value, s.SeedLocked.Value)); });
            GUILayout.Label(Loc.Text("Сейчас: ", "Current: ") + s.CurrentSeed + Loc.Text(". Закрепляется стартовый сид забега. Изменение вступит в силу при новом запуске уровня.", ". Locks the run's starting seed. Changes apply on a new run."), label);
            GUILayout.Space(12f);
            Row(() => {
                GUILayout.Label(Loc.Text("Высота игрока, м", "Player height, m"), label, GUILayout.Width(180f));
                inputs["worldHeight"] = GUILayout.TextField(inputs["worldHeight"], field, GUILayout.Width(330f));
                string value = inputs["worldHeight"];
                // The same locking pattern as the seed, using the stored or typed height.
                LockButton(s.HeightLocked.Value, s.HeightLocked.Value ? Loc.Text("Возврат включён", "Return enabled") : Loc.Text("Обычный старт", "Normal start"), () => { if (s.HeightLocked.Value) s.ApplyHeight(Format(s.Height.Value), false); else s.ApplyHeight(value, true); });
            });
            // Does nothing until the session is ready; otherwise it writes the current height into
            // the box and applies it with the current lock state.
            Row(() => { Btn(Loc.Text("Взять текущую высоту", "Use current height"), () => { if (!s.Ready()) return; inputs["worldHeight"] = Format(s.CurrentHeight); s.ApplyHeight(inputs["worldHeight"], s.HeightLocked.Value); }); string value = inputs["worldHeight"]; Btn(Loc.Text("Применить высоту", "Apply height"), () => s.ApplyHeight(value, s.HeightLocked.Value)); });
            GUILayout.Label(Loc.Text("Сейчас: ", "Current: ") + s.CurrentHeight.ToString("0.00") + Loc.Text(" м. ", " m. ") + s.PlaceName, label);
            // On a successful capture, both boxes are refreshed from the saved seed and height.
            Btn(Loc.Text("Запомнить это место и закрепить оба замка", "Save this location and lock both settings"), () => { if (s.Capture(true)) { inputs["worldSeed"] = s.Seed.Value.ToString(CultureInfo.InvariantCulture); inputs["worldHeight"] = Format(s.Height.Value); } });
            Help(Loc.Text("Сохраняются участок мира, точная позиция и взгляд игрока. При включённом фрикаме сохраняется и его ракурс. Ручное изменение высоты выбирает новую высоту вместо точной точки.", "Saves the world section, exact player position and view. Active freecam view is saved too. Editing the height replaces the exact location with an altitude."));
            Help(Loc.Text("Возврат включает съёмочные читы, бессмертие и ноуклип, чтобы не упасть при загрузке. Поддерживается основной мир в том же режиме игры; новые забеги получают выбранные настройки.", "Returning enables filming cheats, godmode and noclip to prevent falling on load. Supports the main world in the same game mode. Settings apply to new runs."));
            Row(() => { Btn(Loc.Text("Вернуться сейчас", "Return now"), s.ReturnNow); Btn(Loc.Text("Перезапустить с этими настройками", "Restart with these settings"), s.Restart); });
            if (s.Restoring) Btn(Loc.Text("Отменить возврат", "Cancel return"), () => s.Cancel(true));
            GUILayout.Label(Loc.Text("Случайный сид + закреплённая высота = та же высота в другом мире. Оба красных замка + сохранённое место = повторная съёмка той же локации.", "Random seed + locked height: same altitude in a different world. Both red locks + a saved location: film the same place again."), label);
        }
        /// <summary>
        /// Wide button tinted red when locked and green when unlocked, with a padlock drawn from
        /// rectangles on Repaint; the click is deferred.
        /// </summary>
        void LockButton(bool locked, string text, Action action) {
            Color saved = GUI.backgroundColor;
            GUI.backgroundColor = locked ? new Color(1f, .25f, .25f) : new Color(.2f, 1f, .4f);
            // The leading spaces leave room on the left for the padlock.
            if (GUILayout.Button("      " + text, button, GUILayout.Width(300f), GUILayout.Height(46f))) pending = action;
            Rect rect = GUILayoutUtility.GetLastRect(); GUI.backgroundColor = saved;
            // The padlock is drawn only when painting; the button above handles input.
            if (Event.current.type != EventType.Repaint) return;
            Color savedColor = GUI.color; GUI.color = locked ? new Color(1f, .35f, .35f) : new Color(.25f, 1f, .45f);
            float x = rect.x + 14f, y = rect.y + 8f;
            GUI.DrawTexture(new Rect(x, y + 14f, 22f, 16f), Texture2D.whiteTexture);
            // A long left shackle leg (14) closes the lock and a short one (9) shows it open; the
            // top bar and the right leg stay the same.
            GUI.DrawTexture(new Rect(x + 3f, y + 3f, 4f, locked ? 14f : 9f), Texture2D.whiteTexture); GUI.DrawTexture(new Rect(x + 3f, y, 16f, 4f), Texture2D.whiteTexture); GUI.DrawTexture(new Rect(x + 15f, y + 3f, 4f, 14f), Texture2D.whiteTexture);
            // A dark keyhole on the lock body.
            GUI.color = new Color(.06f, .07f, .09f); GUI.DrawTexture(new Rect(x + 9f, y + 19f, 4f, 7f), Texture2D.whiteTexture); GUI.color = savedColor;
        }
        /// <summary>
        /// Selects a route point, clamped to the valid range (-1 for an empty route), records the
        /// route revision and fills the seven text fields from that point.
        /// </summary>
        void Select(int i) {
            selected = p.Route.Count == 0 ? -1 : Mathf.Clamp(i, 0, p.Route.Count - 1); routeRevision = p.Route.Revision; if (selected < 0) return;
            // Rotation is stored as a quaternion, so the angles shown are its Euler form and may
            // differ from what was typed, e.g. a pitch of -10 can read back as 350.
            CameraMark m = p.Route.At(selected); Vector3 r = m.Rotation.eulerAngles; float[] v = { m.Position.x, m.Position.y, m.Position.z, r.x, r.y, r.z, m.Fov };
            for (int i2 = 0; i2 < v.Length; i2++) routeFields[i2] = Format(v[i2]);
        }
        void ApplyPoint() {
            // All seven fields must parse as finite numbers; otherwise a status message is shown
            // and the point is left unchanged.
            float[] v = new float[7]; for (int i = 0; i < 7; i++) if (!Parse(routeFields[i], out v[i])) { p.Status = Loc.Text("Введи координаты, углы и обзор числами.", "Enter numeric coordinates, angles and field of view."); return; }
            p.Route.Edit(selected, new Vector3(v[0], v[1], v[2]), new Vector3(v[3], v[4], v[5]), v[6]);
        }
        /// <summary>
        /// Path page: add, undo, clear, duration, editing the selected point and a list of every
        /// point.
        /// </summary>
        void RoutePage() {
            // Any change to the route, including from hotkeys, reloads the selected point's
            // fields.
            if (routeRevision != p.Route.Revision) Select(selected);
            GUILayout.Label(Loc.Text("Проезд по точкам · ", "Camera path · ") + p.Route.Count + " / 100", heading);
            GUILayout.Label(Loc.Text("Выбери ракурс, добавь точку, перелети дальше и добавь следующую. Каждая точка хранит позицию, направление взгляда и угол обзора.", "Choose a view, add a point, fly to another view and add the next. Each point stores position, rotation and field of view."), label);
            // Adding a point also selects it. Undo is enabled only when the route reports it can
            // undo.
            Row(() => { Btn(Loc.Text("Добавить · ", "Add · ") + p.RoutePointKey.Value, () => { p.Route.Add(); Select(p.Route.Count - 1); }); bool wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && p.Route.CanUndo; Btn(Loc.Text("Отменить правку", "Undo edit"), p.Route.Undo); GUI.enabled = wasEnabled; Btn(Loc.Text("Очистить маршрут", "Clear path"), p.Route.ClearEditable); });
            Number("routeTime", Loc.Text("Длительность проезда, сек.", "Path duration, seconds"), p.RouteDuration, 1f, 600f, 60f);
            if (selected >= 0 && selected < p.Route.Count) {
                GUILayout.Space(8f); GUILayout.Label(Loc.Text("Точка ", "Point ") + (selected + 1), heading);
                Row(() => { Field("X", routeFields, 0); Field(Loc.Text("Y (высота)", "Y (height)"), routeFields, 1); Field("Z", routeFields, 2); });
                Row(() => { Field(Loc.Text("Наклон °", "Pitch °"), routeFields, 3); Field(Loc.Text("Поворот °", "Yaw °"), routeFields, 4); Field(Loc.Text("Крен °", "Roll °"), routeFields, 5); });
                Row(() => { Field(Loc.Text("Обзор °", "FOV °"), routeFields, 6); Btn(Loc.Text("Применить", "Apply"), ApplyPoint); Btn(Loc.Text("Сбросить ввод", "Reset input"), () => Select(selected)); });
                Row(() => { Btn(Loc.Text("Показать этот ракурс", "Preview this point"), () => { p.Route.GoTo(selected); Close(true); }); Btn(Loc.Text("Заменить текущим ракурсом", "Replace with current view"), () => p.Route.ReplaceFromCamera(selected)); });
                Row(() => {
                    // Moving a point keeps the selection on it at its new index; the first and
                    // last points cannot move further out.
                    Btn(Loc.Text("Раньше", "Move earlier"), () => { if (selected > 0) { p.Route.Move(selected, -1); Select(selected - 1); } });
                    Btn(Loc.Text("Позже", "Move later"), () => { if (selected < p.Route.Count - 1) { p.Route.Move(selected, 1); Select(selected + 1); } });
                    Btn(Loc.Text("Удалить точку", "Delete point"), () => p.Route.Remove(selected));
                });
            }
            GUILayout.Space(8f); GUILayout.Label(Loc.Text("Выбери точку для редактирования", "Select a point to edit"), heading);
            // One select button per point, showing its position; the closure uses the copied
            // index.
            for (int i = 0; i < p.Route.Count; i++) { int index = i; Vector3 position = p.Route.At(i).Position; Btn((selected == i ? "▶ " : "") + Loc.Text("Точка ", "Point ") + (i + 1) + "   X " + position.x.ToString("0.##") + "   Y " + position.y.ToString("0.##") + "   Z " + position.z.ToString("0.##"), () => Select(index)); }
            GUILayout.Label(Loc.Text("Повторный запуск воспроизводит тот же путь при 60 кадрах/с. Доступна отмена 20 правок, включая очистку. Точки хранятся в текущем уровне.", "Replay follows the same path at 60 steps per second. Undo supports 20 edits, including clearing. Points last for the current level session."), label);
        }
        /// <summary>
        /// Copies the orbit centre into the text fields and records the revision the fields match.
        /// </summary>
        void SyncCenter() {
            orbitRevision = p.Orbit.Revision; Vector3 c = p.Orbit.Center; centerFields[0] = Format(c.x); centerFields[1] = Format(c.y); centerFields[2] = Format(c.z);
        }
        /// <summary>
        /// All three coordinates must be finite numbers before the centre changes.
        /// </summary>
        void ApplyCenter() { if (!Parse(centerFields[0], out float x) || !Parse(centerFields[1], out float y) || !Parse(centerFields[2], out float z)) { p.Status = Loc.Text("Введи X, Y и Z числами.", "Enter numeric X, Y and Z coordinates."); return; } p.Orbit.SetCenter(new Vector3(x, y, z)); }
        /// <summary>
        /// Orbit page in three steps: the centre, the circle settings and the take.
        /// </summary>
        void OrbitPage() {
            // Reloads the centre fields whenever the orbit changes from outside the page.
            if (orbitRevision != p.Orbit.Revision) SyncCenter();
            GUILayout.Label(Loc.Text("1. Выбери центр", "1. Choose a center"), heading);
            // Capturing a looked-at centre clears every text buffer, since the orbit values change
            // with it.
            Row(() => { Btn(Loc.Text("Объект под взглядом · ", "Surface under crosshair · ") + p.OrbitCenterKey.Value, () => { p.Orbit.CaptureLookedAt(); inputs.Clear(); }); Btn(Loc.Text("Центр здесь, по камере", "Center at camera"), p.Orbit.CaptureHere); });
            GUILayout.Label(Loc.Text("Первый вариант выбирает точку на поверхности объекта. Второй — точную позицию камеры, в том числе внутри объекта. Центр остаётся неподвижным.", "The first option picks a surface point. The second uses the exact camera position, even inside an object. The center stays fixed."), label);
            Row(() => { Field("X", centerFields, 0); Field("Y", centerFields, 1); Field("Z", centerFields, 2); });
            Row(() => { Btn(Loc.Text("Применить центр", "Apply center"), ApplyCenter); Btn(Loc.Text("Сбросить ввод", "Reset input"), SyncCenter); });
            GUILayout.Label(p.Orbit.HasCenter ? Loc.Text("Центр задан.", "Center selected.") : Loc.Text("Центр пока не задан.", "No center selected yet."), label);
            GUILayout.Space(8f); GUILayout.Label(Loc.Text("2. Настрой круг", "2. Configure the orbit"), heading);
            // The height slider shows only -30 to 30 while text can go to ±10000. Every Number row
            // stops a running take before it writes.
            Number("radius", Loc.Text("Радиус круга", "Orbit radius"), p.OrbitRadius, .25f, 10000f, 50f); Number("height", Loc.Text("Высота камеры над центром", "Camera height above center"), p.OrbitHeight, -10000f, 10000f, 30f, -30f); Number("orbitSpeed", Loc.Text("Скорость вращения, °/сек.", "Orbit speed, °/second"), p.OrbitSpeed, .1f, 180f, 90f); Number("startAngle", Loc.Text("Начальный угол, °", "Start angle, °"), p.OrbitStartAngle, 0f, 360f, 360f);
            // A full turn takes 360 / speed seconds: 90 °/s gives 4.0 s.
            GUILayout.Label(Loc.Text("Полный круг: ", "Full orbit: ") + (360f / p.OrbitSpeed.Value).ToString("0.0") + Loc.Text(" сек. Камера всегда направлена в выбранный центр.", " seconds. The camera always faces the selected center."), label);
            GUILayout.Label(Loc.Text("Направление (вид сверху)", "Direction (viewed from above)"), label);
            Row(() => { OrbitDirection(true, Loc.Text("По часовой", "Clockwise")); OrbitDirection(false, Loc.Text("Против часовой", "Counterclockwise")); });
            bool loop = GUILayout.Toggle(p.OrbitLoop.Value, Loc.Text(" Крутиться непрерывно; без галочки — один круг", " Loop continuously; uncheck for one full orbit"), toggle);
            // Changing loop mode stops any running take first.
            if (loop != p.OrbitLoop.Value) { p.StopTakes(); p.OrbitLoop.Value = loop; }
            // Fitting to the camera changes several settings at once, so all buffers are cleared.
            Btn(Loc.Text("Взять радиус, высоту и начальный угол по камере", "Fit radius, height and start angle to camera"), () => { p.Orbit.FitToCamera(); inputs.Clear(); });
            GUILayout.Space(8f); GUILayout.Label(Loc.Text("3. Сними дубль", "3. Record a take"), heading);
            Btn(Loc.Text("Показать начальный ракурс", "Preview starting view"), p.Orbit.Preview);
            GUILayout.Label(Loc.Text("Дубль начинается после заданной паузы. Изменение параметров останавливает движение; снова нажми «Запустить». Радиус считается по горизонтали, высота задаётся отдельно. Камера проходит сквозь стены.", "The take starts after the selected delay. Editing settings stops movement; press Start again. Radius is horizontal; height is separate. The camera passes through walls."), label);
        }
        /// <summary>
        /// Take delay, shared by path and orbit; 0 to 30 seconds.
        /// </summary>
        void TakeDelayControls() {
            Number("delay", Loc.Text("Задержка перед дублем, сек.", "Delay before take, seconds"), p.StartDelay, 0f, 30f, 30f);
            GUILayout.Label(Loc.Text("Общая для маршрута и облёта. 0 — мгновенный старт. Во время отсчёта камера ждёт в начальном ракурсе; меню и пауза приостанавливают отсчёт.", "Shared by path and orbit. 0 starts immediately. During the countdown the camera holds the starting view; menus and pause hold the countdown."), label);
        }
        /// <summary>
        /// Countdown banner shown before a delayed take starts, hidden while the menu is open or
        /// the plugin holds the take. The path's delay is used while the path plays, otherwise the
        /// orbit's.
        /// </summary>
        internal void DrawTakeCountdown() {
            if (Visible || p.HoldTake) return;
            bool route = p.Route.Playing; double remaining = route ? p.Route.DelayRemaining : p.Orbit.DelayRemaining; if (remaining <= 0d) return;
            bool paused = route ? p.Route.Paused : p.Orbit.Paused;
            Styles(); Matrix4x4 savedMatrix = GUI.matrix; int savedDepth = GUI.depth; Color savedColor = GUI.color;
            float scale = Mathf.Min(1.25f, Mathf.Min(Screen.width / 1220f, Screen.height / 820f)), left = (Screen.width / scale - 480f) / 2f;
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale); GUI.depth = -10000;
            try {
                GUI.color = new Color(.055f, .068f, .09f, .92f); GUI.DrawTexture(new Rect(left, 80f, 480f, 114f), Texture2D.whiteTexture);
                GUI.color = Color.white; GUILayout.BeginArea(new Rect(left + 18f, 94f, 444f, 86f));
                // Rounds up, so 2.1 seconds left shows as 3 and the banner reads 1 during the last
                // second.
                double seconds = Math.Ceiling(remaining);
                GUILayout.Label(paused ? Loc.Text("Отсчёт на паузе · {0}", "Countdown paused · {0}", seconds) : route ? Loc.Text("Маршрут через {0}…", "Path starts in {0}…", seconds) : Loc.Text("Облёт через {0}…", "Orbit starts in {0}…", seconds), title);
                GUILayout.Label(paused ? Loc.Text("Продолжить — в меню {0}", "Resume in the {0} menu", p.MenuKey.Value) : Loc.Text("Отменить · {0}", "Cancel · {0}", route ? p.RoutePlayKey.Value : p.OrbitPlayKey.Value), label);
                GUILayout.EndArea();
            } finally { GUI.matrix = savedMatrix; GUI.depth = savedDepth; GUI.color = savedColor; }
        }
        /// <summary>
        /// Direction button; choosing the other direction stops any running take before the setting
        /// changes.
        /// </summary>
        void OrbitDirection(bool clockwise, string text) {
            Color saved = GUI.backgroundColor;
            bool active = p.OrbitClockwise.Value == clockwise;
            if (active) GUI.backgroundColor = new Color(.65f, .74f, .82f);
            Btn((active ? "● " : "○ ") + text, () => { if (p.OrbitClockwise.Value != clockwise) { p.StopTakes(); p.OrbitClockwise.Value = clockwise; } });
            GUI.backgroundColor = saved;
        }
        /// <summary>
        /// Round-trip invariant format ("R"), so a value written into a box parses back to the same
        /// float.
        /// </summary>
        static string Format(float value) => value.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Accepts a comma or a dot as decimal separator and rejects null, text that is not a
        /// number, and non-finite results.
        /// </summary>
        static bool Parse(string s, out float value) => float.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && CameraMath.Finite(value);
        /// <summary>
        /// Labelled text box that edits values[index] in place; null becomes empty.
        /// </summary>
        void Field(string name, string[] values, int index) { GUILayout.Label(name, label, GUILayout.Width(92f)); values[index] = GUILayout.TextField(values[index] ?? "", field, GUILayout.Width(175f)); }
        /// <summary>
        /// LiveNumber bound to a config entry; applying a value stops running takes before writing
        /// it.
        /// </summary>
        void Number(string id, LocalizedText name, BepInEx.Configuration.ConfigEntry<float> setting, float min, float max, float sliderMax, float? sliderMin = null) => LiveNumber(id, name, setting.Value, min, max, sliderMax, value => { p.StopTakes(); setting.Value = value; }, sliderMin);
        /// <summary>
        /// A numeric row: label, text box, Apply button, and a slider under them. Apply checks the
        /// full min–max range; the slider runs from sliderMin (or min) to sliderMax and applies on
        /// every drag step.
        /// </summary>
        void LiveNumber(string id, LocalizedText name, float current, float min, float max, float sliderMax, Action<float> apply, float? sliderMin = null) {
            Color oldColor = GUI.color; bool oldEnabled = GUI.enabled;
            bool preview = previewSlider == id;
            // In preview mode the row stays opaque while the rest of the menu is invisible, and
            // the text box is disabled.
            if (preview) { GUI.color = Color.white; GUI.enabled = false; }
            try {
                // The text box starts at the live value only when it has no buffer yet, so text
                // being typed survives redraws.
                if (!inputs.ContainsKey(id)) inputs[id] = Format(current);
                Row(() => {
                    GUILayout.Label(name, label, GUILayout.Width(360f)); inputs[id] = GUILayout.TextField(inputs[id], field, GUILayout.Width(140f));
                    // Hides the Apply button during the preview so only the label, value and
                    // slider show.
                    if (preview) GUI.color = new Color(1f, 1f, 1f, 0f);
                    // Out-of-range or unparsable text shows the allowed range; success applies the
                    // value and echoes it in the status line.
                    Btn(Loc.Text("Применить", "Apply"), () => { if (!Parse(inputs[id], out float value) || value < min || value > max) { p.Status = Loc.Text("Допустимые значения: {0} … {1}", "Allowed range: {0} … {1}", min, max); return; } apply(value); p.Status = Loc.Text("{0}: {1}", "{0}: {1}", name, Format(value)); });
                    if (preview) GUI.color = Color.white;
                });
                // The slider shows the current value clamped to its own range. For speed with max
                // 1000 and slider max 50, a value of 200 sits at the right end.
                float low = sliderMin ?? min, visible = Mathf.Clamp(current, low, sliderMax);
                // Re-enables only the slider during a preview, so the drag can continue.
                if (preview) GUI.enabled = true;
                int previousControl = GUIUtility.hotControl;
                // Reads the mouse-down state before the slider runs, because the slider uses up
                // the event.
                bool mouseDown = Event.current.type == EventType.MouseDown && Event.current.button == 0 && GUI.enabled;
                float changed = GUILayout.HorizontalSlider(visible, low, sliderMax);
                CaptureSlider(id, previousControl, mouseDown);
                // Only real slider movement applies a value and rewrites the text box; 0.0001
                // ignores rounding noise.
                if (Math.Abs(changed - visible) > .0001f) { apply(changed); inputs[id] = Format(changed); }
                PreviewEndpoint(id, changed);
            } finally { GUI.color = oldColor; GUI.enabled = oldEnabled; }
        }
        /// <summary>
        /// Wraps the controls added by action in one horizontal layout group.
        /// </summary>
        void Row(Action action) { GUILayout.BeginHorizontal(); action(); GUILayout.EndHorizontal(); }
        /// <summary>
        /// Standard button with a 42-unit minimum height; the click only queues action for the next
        /// Tick.
        /// </summary>
        void Btn(string text, Action action) { if (GUILayout.Button(text, button, GUILayout.MinHeight(42f))) pending = action; }
        /// <summary>
        /// Names of the eight inventory filter categories; index 0 means no filter and 7 collects
        /// everything not matched.
        /// </summary>
        static LocalizedText Category(int i) => i == 0 ? Loc.Text("Все", "All") : i == 1 ? Loc.Text("Оружие", "Weapons") : i == 2 ? Loc.Text("Боеприпасы", "Ammunition") : i == 3 ? Loc.Text("Еда и напитки", "Food and drinks") : i == 4 ? Loc.Text("Перки", "Perks") : i == 5 ? Loc.Text("Пустые предметы", "Empty items") : i == 6 ? Loc.Text("Инструменты", "Tools") : Loc.Text("Прочее / расходники", "Other / consumables");
        /// <summary>
        /// Guesses an item's category from its modules, hand asset and a lowercased string of its
        /// name and tags. The first test that matches wins, in the order below.
        /// </summary>
        static int ItemCategory(Item_Object o) {
            Item data = o.itemData;
            string name = o.name + " " + data.itemTag + " " + string.Join(" ", data.itemTags ?? new List<string>());
            string text = name.ToLowerInvariant();
            // Perks are checked first, so any item with a perk module or perk hand asset counts as
            // a perk, whatever its name.
            if (data.executionModules != null && data.executionModules.Any(m => m is ItemExecutionModule_PerkAdder) || data.handItemAsset is HandItem_PerkGiver || text.Contains("perk")) return 4;
            // Empty or used items win over ammo and the rest: a name containing both "empty" and
            // "ammo" gives 5.
            if (text.Contains("empty") || text.Contains("used")) return 5;
            if (text.Contains("ammo") || text.Contains("magazine") || text.Contains("bolt")) return 2;
            // Shooting hand items and weapon-like names.
            if (data.handItemAsset is HandItem_Shoot || text.Contains("weapon") || text.Contains("pistol") || text.Contains("crossbow")) return 1;
            if (text.Contains("food") || text.Contains("drink") || text.Contains("soda") || text.Contains("ration")) return 3;
            // Anything left over, including items with no tags, falls through to category 7.
            if (text.Contains("tool") || text.Contains("flashlight") || text.Contains("hammer")) return 6;
            return 7;
        }
        /// <summary>
        /// Builds the catalog from the combined asset database: each prefab with an Item_Object and
        /// item data, once each, sorted by item name. The catalog stays empty when the database is
        /// null.
        /// </summary>
        void RefreshCatalog() {
            catalog = new List<Item_Object>(); WKAssetDatabase db = CL_AssetManager.GetFullCombinedAssetDatabase(); if (db == null) return;
            var seen = new HashSet<Item_Object>();
            foreach (var prefab in db.itemPrefabs) { if (prefab == null) continue; var item = prefab.GetComponent<Item_Object>(); if (item != null && item.itemData != null && seen.Add(item)) catalog.Add(item); }
            catalog = catalog.OrderBy(o => o.itemData.itemName).ToList(); itemPage = 0;
        }
        /// <summary>
        /// Gives the player one copy of an item. It needs a ready run and an inventory, and first
        /// turns cheats on through the filming options.
        /// </summary>
        void GiveItem(Item_Object o) {
            if (!p.Filming.Ready || Inventory.instance == null) { p.Status = Loc.Text("Сначала начни забег.", "Start a run first."); return; }
            p.Filming.Set(0, true);
            // If cheats are still off after Set, nothing is added.
            if (!CommandConsole.cheatsEnabled) return;
            // Clones the item data and binds it to the catalog object before adding it to the
            // centre of the inventory.
            Item copy = o.itemData.GetClone(null, false);
            copy.SetItemAsset(o);
            Inventory.instance.AddItemToInventoryCenter(copy);
            p.Status = Loc.Text("Выдано: {0}", "Added: {0}", copy.GetFullItemName());
        }
        /// <summary>
        /// Inventory tab: catalog refresh, confirmed clearing, search, category filters and a
        /// 12-item paged grid whose cards give items.
        /// </summary>
        void InventoryPage() {
            GUILayout.Label(Loc.Text("Предметы · нажми карточку для выдачи", "Items · click a card to receive one"), heading);
            Row(() => { Btn(Loc.Text("Обновить каталог", "Refresh catalog"), RefreshCatalog); Btn(Loc.Text("Очистить инвентарь…", "Clear inventory…"), () => confirmClear = true); });
            // The clear is confirmed in a second step; ClearInventory is called by name through
            // reflection, and only during a ready run.
            if (confirmClear) { GUILayout.Label(Loc.Text("Удалить предметы из инвентаря?", "Remove inventory items?"), label); Row(() => { Btn(Loc.Text("Удалить", "Remove"), () => { if (p.Filming.Ready && Inventory.instance != null) AccessTools.Method(typeof(Inventory), "ClearInventory").Invoke(Inventory.instance, null); confirmClear = false; }); Btn(Loc.Text("Отмена", "Cancel"), () => confirmClear = false); }); }
            string search = GUILayout.TextField(itemSearch, field); if (search != itemSearch) { itemSearch = search; itemPage = 0; }
            // Two rows of four buttons, for categories 0 to 7.
            for (int start = 0; start < 2; start++) Row(() => { for (int i = start * 4; i < start * 4 + 4; i++) { int index = i; Btn((itemCategory == i ? "● " : "") + Category(i), () => { itemCategory = index; itemPage = 0; }); } });
            if (catalog == null) { GUILayout.Label(Loc.Text("Нажми «Обновить каталог», чтобы загрузить предметы игры.", "Click Refresh catalog to load game items."), label); return; }
            // Filters by category and by a case-insensitive substring of the full item name and
            // object name; an empty search matches everything.
            var filtered = catalog.Where(o => o != null && (itemCategory == 0 || ItemCategory(o) == itemCategory) && (o.itemData.GetFullItemName() + " " + o.name).IndexOf(itemSearch, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // Twelve per page with at least one page: 25 items give (25+11)/12 = 3 pages; the page
            // is clamped after filtering.
            int pages = Math.Max(1, (filtered.Count + 11) / 12); itemPage = Mathf.Clamp(itemPage, 0, pages - 1);
            GUILayout.Label(Loc.Text("Найдено: {0} · страница {1}/{2}", "Found: {0} · page {1}/{2}", filtered.Count, itemPage + 1, pages), label);
            // Three rows of four, skipping slots past the end of the filtered list.
            for (int r = 0; r < 3; r++) Row(() => { for (int j = itemPage * 12 + r * 4; j < Math.Min(itemPage * 12 + r * 4 + 4, filtered.Count); j++) {
                        Item_Object o = filtered[j];
                        GUILayout.BeginVertical(GUILayout.Width(210f)); Rect column = GUILayoutUtility.GetRect(100f, 88f); if (GUI.Button(column, "", button)) pending = () => GiveItem(o);
                        // Thumbnails come from CinemaItemThumbnails; until one exists, the card
                        // says whether rendering is still running or has finished without an
                        // image.
                        Texture2D preview = thumbnails.Get(o); if (preview != null) GUI.DrawTexture(column, preview, ScaleMode.ScaleToFit, true); else GUI.Label(column, thumbnails.Finished(o) ? Loc.Text("Нет изображения", "No preview") : Loc.Text("Рендер…", "Rendering…"), label); GUILayout.Label(o.itemData.GetFullItemName(), label); GUILayout.EndVertical();
                    } });
            Row(() => { Btn("◀", () => itemPage = Math.Max(0, itemPage - 1)); Btn("▶", () => itemPage = Math.Min(pages - 1, itemPage + 1)); });
        }
        /// <summary>
        /// Goo toggle and six filming switches. Each switch has a Remember toggle that stores
        /// whether to keep it on or off.
        /// </summary>
        void FilmingOptions() {
            GUILayout.Label(Loc.Text("Съёмочные функции", "Filming options"), heading);
            bool goo = GUILayout.Toggle(p.Goo.Disabled.Value, Loc.Text(" Без жижи: подъём и стены", " No goo: rising floor and walls"), toggle);
            if (goo != p.Goo.Disabled.Value) p.Goo.SetDisabled(goo);
            Help(Loc.Text("Выбор сохраняется между забегами. Сними галочку, чтобы вернуть обе угрозы.", "Saved between runs. Untick to restore both hazards."));
            var names = new[] { Loc.Text("Читы", "Cheats"), Loc.Text("Фрикам", "Freecam"), Loc.Text("Бессмертие", "Godmode"), Loc.Text("Ноуклип", "Noclip"), Loc.Text("Без тумана", "No fog"), Loc.Text("Бесконечная выносливость", "Infinite stamina") };
            // Switches are disabled until filming is ready. Turning Remember on stores the
            // switch's current state as the remembered one, and turning it off keeps the old
            // stored value.
            for (int i = 0; i < names.Length; i++) { int item = i; Row(() => { bool wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && p.Filming.Ready; bool now = p.Filming.Current(item); Btn((now ? "● " : "○ ") + names[item] + (now ? Loc.Text(" · выключить", " · turn off") : Loc.Text(" · включить", " · turn on")), () => p.Filming.Set(item, !now)); GUI.enabled = wasEnabled; bool remember = GUILayout.Toggle(p.Filming.Remember[item].Value, Loc.Text(" Запомнить", " Remember"), toggle, GUILayout.Width(180f)); if (remember != p.Filming.Remember[item].Value) { p.Filming.Remember[item].Value = remember; if (remember) p.Filming.Desired[item].Value = now; } }); }
            GUILayout.Label(Loc.Text("Читы отключают статистику забега. «Запомнить» сохраняет и включение, и выключение.", "Cheats disable run statistics. Remember saves both on and off choices."), label);
        }
    }
}
