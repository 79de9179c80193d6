/*
 * Changes how the player's hands and the HUD look in a vertical 9:16 framing, and runs a
 * fixed-rate frame clock. PortraitHands hooks Camera.onPreCull and Camera.onPostRender. Before one
 * of the player's cameras culls, it moves and scales the hand, accessory and held-item roots
 * toward a portrait target, or hides their renderers. After that same camera renders, it puts
 * everything back. PortraitHud.Tick narrows the horizontal anchors of a set of game UI roots
 * around the canvas centre, undoing the previous call's changes first. Both classes record
 * original and applied values and restore only fields still equal to what they wrote. TakeClock
 * pins capture rate, target frame rate and vsync at 60 while active, and restores the saved values
 * on Stop.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace WhiteKnuckle.Cinema
{
    // Presents the player's two hand models inside the portrait frame.
    // Transforms and renderer visibility are changed only for the current
    // render pass and restored afterwards.
    internal sealed class PortraitHands
    {
        private readonly CinemaPlugin p;
        internal readonly ConfigEntry<bool> Enabled;
        internal readonly ConfigEntry<bool> ShowFrame;
        internal readonly ConfigEntry<bool> CenterHands;
        internal readonly ConfigEntry<bool> HideLeft, HideRight;
        /// <summary>
        /// Percent settings. F gives them their ranges. BeforeRender adds Height to the per-hand
        /// LeftHeight or RightHeight.
        /// </summary>
        internal readonly ConfigEntry<float> Spacing, Height, LeftHeight, RightHeight;
        internal readonly ConfigEntry<float> Size;
        /// <summary>
        /// Camera whose pre-cull pass applied the current changes. AfterRender restores only for
        /// this camera. It is null when nothing is applied.
        /// </summary>
        private Camera renderOwner;
        /// <summary>
        /// connected stops the render handlers from being subscribed twice. faulted is set when a
        /// pass throws, and blocks every later pass until Connect, Clear or Reset resets it.
        /// </summary>
        private bool connected, faulted;
        /// <summary>
        /// One entry per root moved in the current pass. Each hand has up to three roots and there
        /// are two hands, hence the capacity of 6.
        /// </summary>
        private readonly List<Move> moves = new List<Move>(6);
        private readonly List<Hidden> hidden = new List<Hidden>(32);
        /// <summary>
        /// Six renderer caches indexed as hand*3 plus 0 for the hand model, 1 for the accessory and
        /// 2 for the held item.
        /// </summary>
        private readonly Cache[] cache = new[] { new Cache(), new Cache(), new Cache(), new Cache(), new Cache(), new Cache() };
        /// <summary>
        /// Holds the parent and the local position and scale from before and after a move. Restore
        /// uses these to detect reparenting or later game edits.
        /// </summary>
        private struct Move
        {
            internal Transform Root, Parent;
            internal Vector3 OriginalLocal, AppliedLocal, OriginalScale, AppliedScale;
        }
        private struct Hidden { internal Renderer Renderer; internal bool Previous; }
        /// <summary>
        /// Caches the renderers under one root. The list is rebuilt when the root changes or once a
        /// real-time second has passed.
        /// </summary>
        private sealed class Cache
        {
            internal Transform Root;
            internal Renderer[] Renderers = new Renderer[0];
            internal readonly List<Renderer> Grips = new List<Renderer>();
            internal float Next;
            internal Renderer[] Get(Transform root, bool findGrips = false)
            {
                // realtimeSinceStartup keeps the refresh interval in real time, unaffected by
                // timeScale or captureFramerate.
                if (Root != root || Time.realtimeSinceStartup >= Next)
                {
                    Root = root;
                    // Inactive children are included here. VisibleAnchor filters out renderers
                    // that would not draw.
                    Renderers = root == null ? new Renderer[0]
                        : root.GetComponentsInChildren<Renderer>(true);
                    Grips.Clear();
                    // With findGrips set, Grips collects the SpriteRenderers that also carry a
                    // Hand_SpriteController. The held-item slot always asks for these.
                    if (findGrips)
                        foreach (Renderer r in Renderers)
                            if (r is SpriteRenderer
                                && r.GetComponent<Hand_SpriteController>() != null)
                                Grips.Add(r);
                    // A list built at 10.2 s is reused until 11.2 s unless a different root is
                    // passed.
                    Next = Time.realtimeSinceStartup + 1f;
                }
                return Renderers;
            }
            internal void Clear()
            {
                // Next = 0 forces a rebuild on the next Get.
                Root = null; Renderers = new Renderer[0]; Grips.Clear(); Next = 0f;
            }
        }

        /// <summary>
        /// Binds every setting under the "PlayerPortrait" section. The defaults here match the
        /// values Reset writes back.
        /// </summary>
        internal PortraitHands(CinemaPlugin plugin)
        {
            p = plugin;
            Enabled = B("Enabled", false, Loc.Text(
                "Вертикальный режим вида от игрока", "Portrait mode for the player view"));
            ShowFrame = B("ShowFrame", true, Loc.Text(
                "Показывать рамку 9:16 в вертикальном режиме",
                "Show the 9:16 guide in portrait mode"));
            CenterHands = B("CenterHands", true, Loc.Text(
                "Собирать руки и предметы внутри вертикального кадра",
                "Bring hands and held items into the portrait frame"));
            HideLeft = B("HideLeft", false, Loc.Text(
                "Скрыть левую руку и предмет только визуально",
                "Visually hide the left hand and held item"));
            HideRight = B("HideRight", false, Loc.Text(
                "Скрыть правую руку и предмет только визуально",
                "Visually hide the right hand and held item"));
            Spacing = F("SpacingPercent", 100f, 0f, 200f, Loc.Text(
                    "Расстояние между руками в вертикальном кадре, %",
                    "Hand spacing in the portrait frame, %"));
            Height = F("HandsHeightPercent", 0f, -80f, 80f, Loc.Text(
                    "Общий сдвиг обеих рук вверх, % высоты экрана; без изменения размера",
                    "Shared upward offset of both hands, % of screen height; preserves size"));
            LeftHeight = F("LeftHeightPercent", 0f, -80f, 80f, Loc.Text(
                    "Сдвиг левой руки вверх, % высоты экрана",
                    "Left hand upward offset, % of screen height"));
            RightHeight = F("RightHeightPercent", 0f, -80f, 80f, Loc.Text(
                    "Сдвиг правой руки вверх, % высоты экрана",
                    "Right hand upward offset, % of screen height"));
            Size = F("HandSizePercent", 65f, 25f, 100f, Loc.Text(
                "Размер рук и предметов в вертикальном режиме, %",
                "Hand and held-item size in portrait mode, %"));
        }
        private ConfigEntry<bool> B(string key, bool value, LocalizedText text)
        {
            return p.Config.Bind("PlayerPortrait", key, value, text.Bilingual);
        }
        /// <summary>
        /// Attaches the min/max range to the entry. A stored value that is not finite, such as NaN,
        /// is replaced with the default.
        /// </summary>
        private ConfigEntry<float> F(string key, float value, float min, float max,
            LocalizedText text)
        {
            ConfigEntry<float> e = p.Config.Bind("PlayerPortrait", key, value,
                new ConfigDescription(text.Bilingual, new AcceptableValueRange<float>(min, max)));
            if (!CameraMath.Finite(e.Value)) e.Value = value;
            return e;
        }
        /// <summary>
        /// True only with portrait mode and the frame enabled, in game, not loading, not in freecam
        /// and with the inventory closed.
        /// </summary>
        internal bool DrawGuide { get {
            return Enabled.Value && ShowFrame.Value && !CameraTools.Freecam
                && CL_GameManager.IsInGame() && !CL_GameManager.IsLoading()
                && !CinemaInventory.IsOpen;
        } }

        /// <summary>
        /// Subscribing twice would run each handler twice per camera. Connecting also clears
        /// faulted so a new session can retry.
        /// </summary>
        internal void Connect()
        {
            if (connected) return;
            connected = true; faulted = false;
            Camera.onPreCull += BeforeRender;
            Camera.onPostRender += AfterRender;
        }
        internal void Disconnect()
        {
            // Clear runs even when not connected, so applied changes and cached renderer lists are
            // always dropped.
            if (connected) { Camera.onPreCull -= BeforeRender; Camera.onPostRender -= AfterRender; connected = false; }
            Clear();
        }
        internal void Clear()
        {
            Restore();
            foreach (Cache entry in cache) entry.Clear();
            faulted = false;
        }
        internal void Restore()
        {
            // Moves are undone newest-first. If one root was moved twice, its later move's
            // original equals the earlier applied value, so the chain unwinds back to the first
            // original.
            for (int i = moves.Count - 1; i >= 0; --i)
            {
                Move m = moves[i];
                // Skips destroyed roots and roots whose parent changed, because the saved local
                // values belong to the old parent space.
                if (m.Root == null || m.Root.parent != m.Parent) continue;
                // Only undo values the game has not changed since they were applied.
                if ((m.Root.localScale - m.AppliedScale).sqrMagnitude < 1e-12f)
                    m.Root.localScale = m.OriginalScale;
                if ((m.Root.localPosition - m.AppliedLocal).sqrMagnitude < 1e-12f)
                    m.Root.localPosition = m.OriginalLocal;
            }
            foreach (Hidden h in hidden)
                if (h.Renderer != null) h.Renderer.forceRenderingOff = h.Previous;
            // renderOwner is cleared so AfterRender does nothing until the next applied pass.
            moves.Clear(); hidden.Clear(); renderOwner = null;
        }
        private static bool Finite(Vector3 v) { return CameraMath.Finite(v.x) && CameraMath.Finite(v.y) && CameraMath.Finite(v.z); }
        /// <summary>
        /// A point counts only when it is finite and lies beyond the near plane. Viewport z is the
        /// distance from the camera in world units.
        /// </summary>
        private static bool Project(Camera camera, Vector3 point, out Vector3 viewport)
        {
            viewport = camera.WorldToViewportPoint(point);
            return Finite(viewport) && viewport.z > camera.nearClipPlane;
        }
        /// <summary>
        /// Uses the bounds centre of the first renderer this camera would actually draw. The
        /// renderer must be enabled, active, not forced off, on a layer in the culling mask and,
        /// for sprites, have a sprite.
        /// </summary>
        private static bool VisibleAnchor(Camera camera, IList<Renderer> renderers,
            out Vector3 anchor, out Vector3 viewport)
        {
            for (int i = 0; i < renderers.Count; ++i)
            {
                Renderer r = renderers[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy
                    || r.forceRenderingOff || (camera.cullingMask & (1 << r.gameObject.layer)) == 0)
                    continue;
                SpriteRenderer sprite = r as SpriteRenderer;
                if (sprite != null && sprite.sprite == null) continue;
                anchor = r.bounds.center;
                if (Finite(anchor) && Project(camera, anchor, out viewport)) return true;
            }
            anchor = viewport = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Runs on every camera's pre-cull. Restoring first means changes from an earlier camera
        /// whose post-render never restored them cannot stack on the next pass.
        /// </summary>
        internal void BeforeRender(Camera camera)
        {
            Restore();
            if (faulted || camera == null || !CL_GameManager.IsInGame()
                || CL_GameManager.IsLoading() || CameraTools.Freecam || CinemaInventory.IsOpen)
                return;
            ENT_Player player = ENT_Player.playerObject;
            // Only the player's main, inventory and overlay cameras are affected.
            if (player == null || player.hands == null || (camera != player.cam
                && camera != player.inventoryCam && camera != player.overlayCam)) return;
            bool centered = Enabled.Value && CenterHands.Value;
            // Hiding and height offsets work even with portrait mode off. Only size and centering
            // need Enabled. With nothing differing from normal, nothing is touched.
            if (!Enabled.Value && !centered && !HideLeft.Value && !HideRight.Value
                && Height.Value == 0f && LeftHeight.Value == 0f && RightHeight.Value == 0f)
                return;
            // Set before any change so AfterRender for this camera restores even a partly applied
            // pass.
            renderOwner = camera;
            try
            {
                // At most two hands. Index 0 reads HideLeft and LeftHeight, index 1 the right-hand
                // settings.
                for (int i = 0; i < player.hands.Length && i < 2; ++i)
                {
                    ENT_Player.Hand hand = player.hands[i];
                    if (hand == null) continue;
                    bool hide = i == 0 ? HideLeft.Value : HideRight.Value;
                    // A hand whose IsHolding() returns true is left as the game placed it unless
                    // it is being hidden.
                    if (hand.IsHolding() && !hide) continue;
                    HandItem item = hand.inventoryHand == null ? null : hand.GetHandItem();
                    Transform main = hand.handModel;
                    Transform accessory = hand.accessoryBase == null ? null : hand.accessoryBase.transform;
                    Transform held = item == null ? null : item.transform;
                    // With Height 10 and LeftHeight 5, the left hand gets an offset of 15.
                    float extra = Height.Value + (i == 0 ? LeftHeight.Value : RightHeight.Value);
                    // i*3 selects cache slots 0–2 for the left hand and 3–5 for the right.
                    DrawHand(camera, main, accessory, held, i * 3, hide, centered, extra);
                }
            }
            catch (Exception ex)
            {
                // Partial changes are undone and faulted stops later passes. A delegate that
                // throws the wrapped exception is handed to Guard.
                Restore();
                faulted = true;
                p.Guard(delegate { throw new InvalidOperationException("Player portrait presentation paused; reset the hand view to retry.", ex); });
            }
        }

        /// <summary>
        /// Decides which of the three transforms are independent roots, then either hides their
        /// renderers or moves and scales them around one shared anchor.
        /// </summary>
        private void DrawHand(Camera camera, Transform main, Transform accessory,
            Transform held, int index, bool hide, bool centered, float height)
        {
            // Held items may be parented anywhere under a hand; only independent
            // roots participate in transform movement.
            bool heldRoot = held != null && !Under(held, main) && !Under(held, accessory);
            bool mainRoot = main != null && main != held && !Under(main, held)
                && !Under(main, accessory);
            bool accessoryRoot = accessory != null && accessory != main && accessory != held
                && !Under(accessory, main) && !Under(accessory, held);
            // Hiding a root covers its nested transforms too, since the cached list includes all
            // child renderers.
            if (hide)
            {
                if (mainRoot) Hide(cache[index].Get(main));
                if (accessoryRoot) Hide(cache[index + 1].Get(accessory));
                if (heldRoot) Hide(cache[index + 2].Get(held, true));
                return;
            }
            // Size 65 gives a scale of 0.65 in portrait mode. Otherwise the scale is 1, so only
            // centering or height can move a hand.
            float scale = Enabled.Value ? Size.Value / 100f : 1f;
            if (!centered && height == 0f && scale == 1f) return;
            Vector3 anchor = Vector3.zero, viewport = Vector3.zero;
            bool found = false;
            // Anchor preference runs from held-item grip sprites, to any held-item renderer, to
            // the hand model, to the accessory.
            if (held != null)
            {
                Cache entry = cache[index + 2];
                Renderer[] renderers = entry.Get(held, true);
                found = VisibleAnchor(camera, entry.Grips, out anchor, out viewport)
                    || VisibleAnchor(camera, renderers, out anchor, out viewport);
            }
            if (!found && main != null) found = VisibleAnchor(camera, cache[index].Get(main), out anchor, out viewport);
            if (!found && accessory != null)
                found = VisibleAnchor(camera, cache[index + 1].Get(accessory), out anchor, out viewport);
            if (!found) return;
            // PortraitLayout.Place gets the anchor's viewport position with the camera aspect,
            // centering, spacing and height. Its result is turned back into a world point.
            Vector3 target = camera.ViewportToWorldPoint(PortraitLayout.Place(
                viewport, camera.aspect, centered, Spacing.Value, height));
            if (!Finite(target) || !CameraMath.Finite(scale)) return;
            // Every root uses the same anchor and target, so the hand, accessory and item keep
            // their placement relative to each other.
            if (mainRoot) Present(main, anchor, target, scale);
            if (accessoryRoot) Present(accessory, anchor, target, scale);
            if (heldRoot) Present(held, anchor, target, scale);
        }
        private static bool Under(Transform root, Transform ancestor)
        {
            // IsChildOf is true for the transform itself, so equality is excluded. A null ancestor
            // never contains anything.
            return ancestor != null && root != ancestor && root.IsChildOf(ancestor);
        }
        /// <summary>
        /// The anchor lands on the target and the root's offset from it shrinks by size. With
        /// anchor (0,0,1), root (0.2,0,1), target (0.1,0.3,1) and size 0.5, the root goes to
        /// (0.2,0.3,1).
        /// </summary>
        private void Present(Transform root, Vector3 anchor, Vector3 target, float size)
        {
            Vector3 oldGlobal = root.position, oldScale = root.localScale;
            Vector3 newGlobal = target + (oldGlobal - anchor) * size;
            Transform parent = root.parent;
            // Stored in parent space because Restore compares and writes localPosition.
            Vector3 newLocal = parent == null ? newGlobal : parent.InverseTransformPoint(newGlobal);
            moves.Add(new Move
            {
                Root = root, Parent = parent, OriginalLocal = root.localPosition,
                AppliedLocal = newLocal, OriginalScale = oldScale, AppliedScale = oldScale * size
            });
            // Apply portrait scale to the current value every render pass.
            root.localScale = oldScale * size; root.localPosition = newLocal;
        }
        /// <summary>
        /// Renderers already recorded this pass are skipped. This keeps Previous as the flag from
        /// before the pass, not the true this method wrote.
        /// </summary>
        private void Hide(Renderer[] renderers)
        {
            for (int j = 0; j < renderers.Length; ++j)
            {
                Renderer r = renderers[j]; if (r == null) continue;
                bool already = false;
                foreach (Hidden h in hidden) if (h.Renderer == r) { already = true; break; }
                if (already) continue;
                hidden.Add(new Hidden { Renderer = r, Previous = r.forceRenderingOff });
                r.forceRenderingOff = true;
            }
        }
        internal void AfterRender(Camera camera) { if (camera == renderOwner) Restore(); }
        /// <summary>
        /// Non-finite input is ignored. The clamp matches the setting's range, and restoring first
        /// lets the next pass start from the game's own values.
        /// </summary>
        internal void SetHeight(float value)
        {
            if (!CameraMath.Finite(value)) return;
            Restore(); Height.Value = Mathf.Clamp(value, -80f, 80f);
        }
        internal void ResetHeight()
        {
            // Only the three height settings change. The config is saved right away.
            Restore(); LeftHeight.Value = RightHeight.Value = Height.Value = 0f;
            p.Config.Save();
            p.Status = Loc.Text("Высота рук сброшена. Размер и остальные настройки сохранены.",
                "Hand height reset. Size and other settings are unchanged.");
        }
        /// <summary>
        /// Writes back every default from the constructor and clears faulted, so a paused
        /// presentation runs again.
        /// </summary>
        internal void Reset()
        {
            Restore(); faulted = false;
            Enabled.Value = false; ShowFrame.Value = true; CenterHands.Value = true;
            HideLeft.Value = HideRight.Value = false;
            LeftHeight.Value = RightHeight.Value = Height.Value = 0f;
            Spacing.Value = 100f; Size.Value = 65f;
            p.Config.Save();
            p.Status = Loc.Text("Обычное положение и видимость рук восстановлены.",
                "Normal hand placement and visibility restored.");
        }
    }

    // Fits existing HUD/subtitle roots inside the vertical frame.
    // Every touched RectTransform is restored.
    internal sealed class PortraitHud
    {
        private readonly CinemaPlugin p;
        internal readonly ConfigEntry<bool> Fit;
        /// <summary>
        /// Set when a Tick throws. It blocks fitting until Clear.
        /// </summary>
        private bool faulted;
        /// <summary>
        /// Outermost UI roots gathered in the current Tick. Nested roots are collapsed into their
        /// ancestor.
        /// </summary>
        private readonly List<RectTransform> roots = new List<RectTransform>(10);
        private readonly List<State> changed = new List<State>(10);
        internal PortraitHud(CinemaPlugin plugin)
        {
            p = plugin;
            Fit = p.Config.Bind("PlayerPortrait", "FitHud", true,
                Loc.Config("Переносить игровые индикаторы и субтитры внутрь вертикального кадра",
                "Fit gameplay indicators and subtitles inside the portrait frame"));
        }
        private struct State { internal RectTransform Root; internal Vector2 Min, Max, Position, Size, NewMin, NewMax, NewPosition, NewSize; }
        internal void Restore()
        {
            // Undone newest-first. A field is restored only if it still equals the written value
            // under Unity's approximate Vector2 equality.
            for (int i = changed.Count - 1; i >= 0; --i)
            {
                State s = changed[i]; if (s.Root == null) continue;
                if (s.Root.anchorMin == s.NewMin) s.Root.anchorMin = s.Min;
                if (s.Root.anchorMax == s.NewMax) s.Root.anchorMax = s.Max;
                if (s.Root.anchoredPosition == s.NewPosition) s.Root.anchoredPosition = s.Position;
                if (s.Root.sizeDelta == s.NewSize) s.Root.sizeDelta = s.Size;
            }
            changed.Clear(); roots.Clear();
        }
        internal void Clear() { Restore(); faulted = false; }
        /// <summary>
        /// Null or non-RectTransform roots are ignored. A root inside one already kept, or the same
        /// one, is dropped, and kept roots inside the new one are removed. For example, if B sits
        /// under A, only A remains whatever the order.
        /// </summary>
        private void Add(Transform root)
        {
            RectTransform rect = root as RectTransform;
            if (rect == null) return;
            foreach (RectTransform existing in roots)
                if (rect.IsChildOf(existing)) return;
            for (int i = roots.Count - 1; i >= 0; --i)
                if (roots[i].IsChildOf(rect)) roots.RemoveAt(i);
            roots.Add(rect);
        }
        internal void Tick()
        {
            // Each call undoes the previous layout before deciding again, so setting changes show
            // on the next call.
            Restore();
            if (faulted || !p.Portrait.Enabled.Value || !Fit.Value || CameraTools.Freecam
                || !CL_GameManager.IsInGame() || CL_GameManager.IsLoading()
                || CinemaInventory.IsOpen)
                return;
            CL_UIManager ui = CL_UIManager.instance;
            RectTransform canvas = ui == null ? null : ui.canvas as RectTransform;
            if (canvas == null || Screen.height <= 0) return;
            // 9/16 divided by the screen aspect. At 1920x1080 that is 0.5625/1.7778 ≈ 0.316. At
            // 1080x1920 it is 1, and the method returns.
            float scale = Mathf.Min(1f, 0.5625f / (
                (float)Screen.width / Screen.height));
            if (scale >= 1f || scale <= 0f) return;
            try
            {
                // Each root is added separately so a missing one does not
                // leave the other roots unfitted.
                Add(ui.uiMeterLayoutRoot);
                Add(ui.runInfoRoot == null ? null : ui.runInfoRoot.transform);
                Add(ui.subtitleParent);
                Add(ui.header == null ? null : ui.header.transform);
                Add(ui.ascentHeader == null ? null : ui.ascentHeader.transform);
                Add(ui.highscoreHeader == null ? null : ui.highscoreHeader.transform);
                Add(ui.tipHeader == null ? null : ui.tipHeader.transform);
                Add(ui.safeAreaText == null ? null : ui.safeAreaText.transform);
                Add(ui.reviveGroup == null ? null : ui.reviveGroup.transform);
                foreach (RectTransform item in roots)
                {
                    RectTransform parent = item.parent as RectTransform;
                    // Skips roots without a RectTransform parent, the canvas itself, anything
                    // outside the canvas, and parents of zero width, which would divide by zero in
                    // RemapAnchor.
                    if (parent == null || item == canvas || !item.IsChildOf(canvas)
                        || parent.rect.width <= 0f) continue;
                    State s = new State { Root = item, Min = item.anchorMin, Max = item.anchorMax,
                        Position = item.anchoredPosition, Size = item.sizeDelta };
                    s.NewMin = RemapAnchor(s.Min, parent, canvas, scale);
                    s.NewMax = RemapAnchor(s.Max, parent, canvas, scale);
                    // Only the horizontal offset is scaled. Vertical placement stays the same.
                    s.NewPosition = new Vector2(s.Position.x * scale, s.Position.y);
                    // Horizontally stretched roots scale their size offset along
                    // with the anchors; point-anchored roots keep their width.
                    s.NewSize = new Vector2(Math.Abs(s.Max.x - s.Min.x) > 0.0001f
                        ? s.Size.x * scale : s.Size.x, s.Size.y);
                    changed.Add(s);
                    item.anchorMin = s.NewMin; item.anchorMax = s.NewMax;
                    item.anchoredPosition = s.NewPosition; item.sizeDelta = s.NewSize;
                }
            }
            catch (Exception ex)
            {
                Restore(); faulted = true;
                p.Guard(delegate { throw new InvalidOperationException("Portrait HUD layout paused; reset the portrait view to retry.", ex); });
            }
        }
        /// <summary>
        /// Converts the anchor's x into a point in the parent rect, then into canvas space. It
        /// pulls that point toward the canvas centre by scale and converts back to a normalized
        /// anchor. y is kept.
        /// </summary>
        private static Vector2 RemapAnchor(Vector2 anchor, RectTransform parent,
            RectTransform canvas, float scale)
        {
            // Reposition from the parent's actual footprint.
            Vector3 local = new Vector3(
                parent.rect.xMin + parent.rect.width * anchor.x,
                parent.rect.yMin + parent.rect.height * anchor.y, 0f);
            local = parent.TransformPoint(local);
            local = canvas.InverseTransformPoint(local);
            // Example: for a 1920-wide parent equal to the canvas, anchor x 1 is at 960, becomes
            // 303.75, and maps back to (303.75+960)/1920 ≈ 0.658.
            local.x = canvas.rect.center.x + (local.x - canvas.rect.center.x) * scale;
            local = canvas.TransformPoint(local);
            local = parent.InverseTransformPoint(local);
            return new Vector2((local.x - parent.rect.xMin) / parent.rect.width,
                anchor.y);
        }
    }

    /// <summary>
    /// A 60 fps frame counter. A negative count is the start delay still to run, and Seconds counts
    /// from zero once it ends.
    /// </summary>
    internal sealed class TakeClock
    {
        /// <summary>
        /// Settings saved on Start and written back on Stop.
        /// </summary>
        private int oldCapture, oldTarget, oldVsync;
        private long frame;
        internal bool Active { get; private set; }
        internal double Seconds { get { return Math.Max(0L, frame) / 60d; } }
        internal double DelayRemaining { get { return !Active ? 0d : Math.Max(0L, -frame) / 60d; } }
        internal void Start(float delay)
        {
            // Stopping first makes a restart restore the real previous settings before saving them
            // again, instead of saving the pinned 60 values.
            Stop();
            oldCapture = Time.captureFramerate; oldTarget = Application.targetFrameRate;
            oldVsync = QualitySettings.vSyncCount;
            // A delay of 1.5 s gives frame -90, so DelayRemaining reaches 0 after 90 Advance
            // calls. Non-finite delays become 0 and others are clamped to 0–30 s.
            frame = -(long)Math.Round((CameraMath.Finite(delay) ? Mathf.Clamp(delay, 0f, 30f) : 0f) * 60f);
            Active = true; Maintain();
        }
        /// <summary>
        /// Reapplies all three settings on every call while active.
        /// </summary>
        internal void Maintain()
        {
            if (!Active) return;
            Time.captureFramerate = 60; Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 0;
        }
        internal void Advance() { if (Active) ++frame; }
        internal void Stop()
        {
            if (!Active) return;
            Active = false;
            // Only runs after a Start, so the saved fields hold real values.
            Time.captureFramerate = oldCapture; Application.targetFrameRate = oldTarget;
            QualitySettings.vSyncCount = oldVsync;
        }
    }
}
