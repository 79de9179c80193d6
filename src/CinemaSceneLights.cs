/*
 * Lets the user pick level lamps near the view camera and give each one a render-time override of
 * on/off, brightness percentage and blackout permission, stored as CinemaSceneLight entries.
 * Picking collects eligible lamps within PickerRange, sorted by distance, and then either takes
 * the lamp that projects closest to the frame centre or takes a lamp chosen directly. Overrides
 * are never written to lamps for good. BeginRender pushes them into one reusable
 * SceneLightRenderScope, and RestoreRender undoes them; Tick, Clear, Reset, ResetAll and
 * SetBlackout all call RestoreRender before they change state. In blackout every eligible lamp
 * passed to BeginRender goes dark unless it is allowed, and ProbeSelected turns the chosen lamp
 * off for one second so it can be spotted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WhiteKnuckle.Cinema
{
    internal sealed class CinemaSceneLights
    {
        /// <summary>
        /// Lamp being probed. It renders switched off until realtime reaches probeUntil, which the
        /// Probing property checks.
        /// </summary>
        private CL_Lamp probe;
        private float probeUntil;
        private readonly CinemaPlugin p;
        /// <summary>
        /// Non-null only between BeginRender and RestoreRender. It always points at reusableScope
        /// and makes a second BeginRender return null until the scope is restored.
        /// </summary>
        private SceneLightRenderScope renderScope;
        /// <summary>
        /// At most one entry per lamp, because Select and RestoreOverride look the source up before
        /// adding. An entry stays until its lamp is destroyed, play ends or Clear runs.
        /// </summary>
        private readonly List<CinemaSceneLight> entries = new List<CinemaSceneLight>();
        private readonly List<CL_Lamp> nearby = new List<CL_Lamp>();
        private readonly SceneLightRenderScope reusableScope = new SceneLightRenderScope();

        internal CinemaSceneLights(CinemaPlugin plugin)
        {
            p = plugin;
        }

        internal event Action<CinemaSceneLight> Changed;
        internal event Action AllReset;
        internal event Action BlackoutChanged;

        internal CinemaSceneLight Selected { get; private set; }
        internal bool Blackout { get; private set; }
        /// <summary>
        /// Radius in world units used by RefreshNearby. It is squared in the comparison, so no
        /// square roots are taken.
        /// </summary>
        internal float PickerRange = 100f;
        internal IReadOnlyList<CinemaSceneLight> Items { get { return entries; } }
        internal IReadOnlyList<CL_Lamp> Nearby { get { return nearby; } }
        private bool Probing { get { return probe != null && Time.realtimeSinceStartup < probeUntil; } }

        private void Notify(CinemaSceneLight item)
        {
            if (Changed != null) Changed(item);
        }

        internal void ProbeSelected()
        {
            // Needs a living selection. Calling again just moves the deadline to one second past
            // now.
            if (Selected == null || !Selected.Alive) return;
            probe = Selected.Source;
            probeUntil = Time.realtimeSinceStartup + 1f;
        }

        internal void RefreshNearby()
        {
            // Cleared first, so the list is empty whenever there is no camera or no active run.
            nearby.Clear();
            var camera = CinemaPlugin.ViewCamera;
            if (camera == null || !CL_GameManager.IsInGame() || CL_GameManager.IsLoading()) return;
            Vector3 origin = camera.transform.position;
            // Inactive lamps are included, so switched-off lamps can still be picked.
            foreach (CL_Lamp source in UnityEngine.Object.FindObjectsByType<CL_Lamp>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (!Eligible(source) || (source.transform.position - origin).sqrMagnitude > PickerRange * PickerRange)
                    continue;
                nearby.Add(source);
            }
            // Sorted by squared distance from the camera. This gives the same order as true
            // distance and puts the nearest lamp first.
            nearby.Sort((a, b) =>
            {
                Vector3 ad = a.transform.position - origin;
                Vector3 bd = b.transform.position - origin;
                return ad.sqrMagnitude.CompareTo(bd.sqrMagnitude);
            });
            p.Status = Loc.Text(
                "Найдено источников в радиусе {0:0} м: {1}", "Light sources found within {0:0} m: {1}",
                PickerRange, nearby.Count);
        }

        internal bool Project(CL_Lamp source, out Vector3 point)
        {
            point = default(Vector3);
            var camera = CinemaPlugin.ViewCamera;
            if (!Eligible(source) || camera == null) return false;
            // Unity projects with the camera's own fieldOfView. A z of 0 or less means the lamp is
            // behind the camera.
            point = camera.WorldToScreenPoint(source.transform.position);
            if (!CameraMath.Finite(point.x) || !CameraMath.Finite(point.y) || !CameraMath.Finite(point.z) || point.z <= 0)
                return false;
            Rect rect = camera.pixelRect;
            float lensFov = p.Lenses.ProjectionFov(camera);
            // The lens may render with a field of view other than camera.fieldOfView, so offsets
            // from the rect centre are scaled by tan(camera half-angle) / tan(lens half-angle). A
            // 60° camera with a 30° lens gives 0.577 / 0.268 ≈ 2.15, which moves a point 100 px
            // from centre out to about 215 px.
            float ratio = (float)(Math.Tan(camera.fieldOfView * Math.PI / 360.0) /
                                  Math.Tan(lensFov * Math.PI / 360.0));
            point.x = rect.center.x + (point.x - rect.center.x) * ratio;
            point.y = rect.center.y + (point.y - rect.center.y) * ratio;
            // Succeeds only if the scaled point lies inside the pixel rect, so a lamp pushed off
            // screen by a narrower lens is rejected.
            return CameraMath.Finite(point.x) && CameraMath.Finite(point.y) && rect.Contains(new Vector2(point.x, point.y));
        }

        internal bool SelectAlongView()
        {
            RefreshNearby();
            var camera = CinemaPlugin.ViewCamera;
            if (camera == null) return false;
            // Only lamps within 60 px of the centre qualify. The limit is kept squared (3600) to
            // match the squared pixel distances below.
            CL_Lamp best = null; float bestDistance = 60f * 60f;
            foreach (CL_Lamp source in nearby)
            {
                Vector3 point;
                if (!Project(source, out point)) continue;
                float dx = point.x - camera.pixelRect.center.x;
                float dy = point.y - camera.pixelRect.center.y;
                float distance = dx * dx + dy * dy;
                // On a tie the earlier lamp is kept, and after the sort that is the one nearer in
                // the world.
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = source;
            }
            // With no candidate, best is null and fails Eligible, so control reaches the status
            // message.
            if (Select(best))
            {
                return true;
            }
            p.Status = Loc.Text(
                "У центра кадра нет источника. Открой маркеры и выбери нужный номер мышью или в списке.", "No source near the frame center. Open markers and choose a number with the mouse or in the list.");
            return false;
        }

        internal bool Eligible(CL_Lamp source)
        {
            // Lamps in invalid or unloaded scenes, and lamps already held by p.Lights, get no
            // scene-light override.
            return source != null &&
                   source.gameObject.scene.IsValid() && source.gameObject.scene.isLoaded &&
                   !p.Lights.ContainsSource(source);
        }

        internal bool Select(CL_Lamp source)
        {
            if (!Eligible(source)) return false;
            var item = entries.Find(x => x.Source == source);
            // Reselecting a lamp reuses its existing entry and keeps its settings.
            if (item == null) { item = new CinemaSceneLight { Source = source }; entries.Add(item); }
            Selected = item;
            p.Status = Loc.Text(
                "Выбран свет уровня: {0} · #{1}", "Selected level light: {0} · #{1}", source.name, item.Id);
            return true;
        }

        private bool Owns(CinemaSceneLight item)
        {
            // Alive uses Unity's null check, so entries for destroyed lamps are rejected along
            // with items this class does not hold.
            return item != null && item.Alive && entries.Contains(item);
        }

        internal bool IsAllowed(CinemaSceneLight item)
        {
            // During blackout an entry also needs AllowInBlackout to count as allowed.
            return Owns(item) && item.Enabled && (!Blackout || item.AllowInBlackout);
        }

        internal void SetEnabled(CinemaSceneLight item, bool value)
        {
            if (!Owns(item)) return;
            item.Enabled = value;
            // While blackout is on, enabling a lamp also grants blackout permission and disabling
            // it revokes that permission, so the lamp's visible state follows the switch.
            if (Blackout) item.AllowInBlackout = value;
            Notify(item);
        }

        internal void SetBrightness(CinemaSceneLight item, float value)
        {
            if (!Owns(item) || !CameraMath.Finite(value)) return;
            // Brightness is a percentage: 100 keeps the lamp's intensity, 0 darkens it and 200
            // doubles it. Non-finite values were rejected above.
            item.Brightness = Mathf.Clamp(value, 0f, 200f);
            Notify(item);
        }

        internal void Reset(CinemaSceneLight item)
        {
            if (!Owns(item)) return;
            // Any open scope is undone first, so the restore compares against the values it
            // actually applied.
            RestoreRender();
            // These defaults make Changed false, so BeginRender no longer applies this entry.
            item.Enabled = true; item.Brightness = 100f; item.AllowInBlackout = false;
            Notify(item);
            p.Status = Loc.Text(
                "Этот источник снова использует освещение игры.", "This source uses the game's lighting again.");
        }

        internal void ResetAll()
        {
            RestoreRender();
            foreach (var item in entries)
            {
                item.Enabled = true; item.Brightness = 100f; item.AllowInBlackout = false;
            }
            // A single AllReset event takes the place of per-item Changed notifications.
            if (AllReset != null) AllReset();
            p.Status = Loc.Text(
                "Изменения света уровня сброшены.", "Level light overrides reset.");
        }

        internal void Tick()
        {
            // Any scope left open is undone before entries are pruned or cleared.
            RestoreRender();
            if (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading()) { Clear(); return; }
            // Drops entries whose lamps were destroyed, and the next line drops a dead selection
            // for the same reason.
            entries.RemoveAll(x => !x.Alive);
            nearby.RemoveAll(x => x == null);
            if (Selected != null && !Selected.Alive) Selected = null;
        }

        internal void Clear()
        {
            RestoreRender();
            // Also forgets the probe and blackout, so BeginRender has nothing to apply until new
            // overrides arrive.
            entries.Clear(); nearby.Clear(); Selected = null; probe = null; Blackout = false;
        }

        /// <summary>
        /// Loads a saved override with no clamping, no notification and no status text. Ineligible
        /// lamps are skipped silently.
        /// </summary>
        internal void RestoreOverride(CL_Lamp source, bool enabled, float brightness, bool allowInBlackout = false)
        {
            if (!Eligible(source)) return;
            var item = entries.Find(x => x.Source == source);
            if (item == null) { item = new CinemaSceneLight { Source = source }; entries.Add(item); }
            item.Enabled = enabled;
            item.Brightness = brightness;
            item.AllowInBlackout = allowInBlackout;
        }

        internal bool HasOverride(CL_Lamp source)
        {
            // True only for a living entry whose settings differ from the defaults.
            return entries.Exists(x => x.Alive && x.Source == source && x.Changed);
        }

        internal void SetBlackout(bool value)
        {
            // Setting the current value is a no-op with no event and no status text.
            if (Blackout == value) return;
            RestoreRender();
            Blackout = value;
            if (BlackoutChanged != null) BlackoutChanged();
            p.Status = value
                ? Loc.Text(
                    "Блэкаут включён. Твой свет Cinema и разрешённые источники продолжают работать.", "Blackout enabled. Your Cinema lights and allowed sources keep working.")
                : Loc.Text(
                    "Освещение уровня восстановлено. Твои индивидуальные настройки сохранены.", "Level lighting restored. Your individual settings are retained.");
        }

        internal void RestoreBlackout(bool value)
        {
            // Sets the flag directly, with no render restore, no BlackoutChanged event and no
            // status text.
            Blackout = value;
        }

        /// <summary>
        /// Returns null if a scope is already open, or if there is nothing to apply: no blackout,
        /// no active probe and no living changed entry. Any scope it returns must later be closed
        /// with RestoreRender.
        /// </summary>
        internal SceneLightRenderScope BeginRender(IList<CL_Lamp> registered = null)
        {
            if (renderScope != null || (!Blackout && !Probing &&
                !entries.Exists(x => x.Alive && x.Changed)))
                return null;
            renderScope = reusableScope;
            // Blackout takes the per-lamp path only when the caller passes the registered lamps.
            // Without them it falls through to the override path below.
            if (Blackout && registered != null)
            {
                foreach (var source in registered)
                {
                    if (!Eligible(source)) continue;
                    var item = entries.Find(x => x.Source == source);
                    // In blackout a lamp stays lit only if it has an entry that is enabled and
                    // allowed, and only while it is not the probe. Lamps without an entry are
                    // applied at 100% but switched off.
                    var allowed = item != null && item.AllowInBlackout && item.Enabled && (!Probing || source != probe);
                    // relight equals allowed, so an allowed lamp is forced active and made to
                    // bypass the lightmap even if the game had it off.
                    renderScope.Apply(source, allowed, item == null ? 100f : item.Brightness, allowed);
                }
            }
            else
            {
                foreach (var item in entries)
                    if (item.Alive && item.Changed && (!Probing || item.Source != probe)) renderScope.Apply(item);
                if (Probing)
                    renderScope.Apply(new CinemaSceneLight { Source = probe, Enabled = false });
            }
            return renderScope;
        }

        internal void RestoreRender()
        {
            // Clearing the field lets the next BeginRender reuse the same scope object.
            if (renderScope != null) { renderScope.Restore(); renderScope = null; }
        }
    }

    internal sealed class CinemaSceneLight
    {
        internal CL_Lamp Source;
        internal bool Enabled = true;
        internal float Brightness = 100f;
        internal bool AllowInBlackout;
        internal bool Alive { get { return Source != null; } }
        internal int Id { get { return Source.GetInstanceID(); } }
        /// <summary>
        /// Compares against the defaults Reset writes: enabled, 100% brightness and no blackout
        /// permission.
        /// </summary>
        internal bool Changed { get { return !Enabled || Brightness != 100f || AllowInBlackout; } }
    }

    internal sealed class SceneLightRenderScope
    {
        internal void Apply(CinemaSceneLight item)
        {
            // Plain overrides never relight, so a lamp the game has switched off stays off.
            Apply(item.Source, item.Enabled, item.Brightness, false);
        }

        internal void Apply(CL_Lamp source, bool enabled, float brightness, bool relight)
        {
            // A lamp whose base intensity is not finite is left untouched and is not recorded.
            if (source == null || !CameraMath.Finite(source.intensity)) return;
            // For example, intensity 2 at brightness 150 becomes 3.
            float intensity = source.intensity * brightness / 100f;
            if (!CameraMath.Finite(intensity)) return;
            // The lamp ends up active only if it was already on or is being relit, is enabled, and
            // has brightness above 0%.
            bool active = (source.lampActive || relight) && enabled && brightness > 0f;
            // Relit lamps fully bypass the lightmap, and all other lamps keep their current bypass
            // value.
            float bypass = relight ? 1f : source.bypassLightmap;
            // The original values are recorded before anything is written, so Restore can put them
            // back.
            saved.Add(new Saved
            {
                Source = source, OriginalIntensity = source.intensity, AppliedIntensity = intensity,
                OriginalActive = source.lampActive, AppliedActive = active,
                OriginalBypass = source.bypassLightmap, AppliedBypass = bypass
            });
            source.intensity = intensity;
            source.lampActive = active;
            source.bypassLightmap = bypass;
        }

        internal void Restore()
        {
            foreach (var item in saved)
            {
                if (item.Source == null) continue;
                // Each field is reverted only if it still holds the applied value, so a change the
                // game made while the scope was open survives the restore.
                if (item.Source.intensity == item.AppliedIntensity) item.Source.intensity = item.OriginalIntensity;
                if (item.Source.bypassLightmap == item.AppliedBypass) item.Source.bypassLightmap = item.OriginalBypass;
                if (item.Source.lampActive == item.AppliedActive) item.Source.lampActive = item.OriginalActive;
            }
            // Emptied so the reused scope starts with no records next time.
            saved.Clear();
        }

        private struct Saved
        {
            internal CL_Lamp Source;
            internal float OriginalIntensity, AppliedIntensity, OriginalBypass, AppliedBypass;
            internal bool OriginalActive, AppliedActive;
        }

        private readonly List<Saved> saved = new List<Saved>();
    }
}
