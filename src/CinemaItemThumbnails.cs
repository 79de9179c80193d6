/*
 * Renders small preview images of items off-screen and caches them, spreading the work over
 * frames. Get returns a cached texture, or queues the item once and returns null. Each Tick
 * renders at most one queued item, storing null when nothing could be drawn or rendering threw, so
 * Finished tells a done item from a pending one. Render copies the item's enabled sprites and
 * meshes into a hidden hierarchy with unlit materials, shoots it with a one-shot orthographic
 * camera and reads a 160 by 160 texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WhiteKnuckle.Cinema
{
    internal sealed class CinemaItemThumbnails
    {
        /// <summary>
        /// A null value marks an item that had nothing to draw or whose render threw, so it is
        /// never queued again.
        /// </summary>
        private readonly Dictionary<Item_Object, Texture2D> cache = new Dictionary<Item_Object, Texture2D>();
        private readonly Queue<Item_Object> queue = new Queue<Item_Object>();
        private readonly HashSet<Item_Object> requested = new HashSet<Item_Object>();

        internal Texture2D Get(Item_Object item)
        {
            if (cache.TryGetValue(item, out var texture))
                return texture;
            // HashSet.Add returns false for an item already pending, so repeated polls from the UI
            // enqueue it only once.
            if (requested.Add(item))
                queue.Enqueue(item);
            return null;
        }

        internal void Tick()
        {
            if (queue.Count == 0)
                return;
            // One item per call keeps the cost of rendering spread across frames.
            var item = queue.Dequeue();
            // A destroyed Unity object compares equal to null, so such items are dropped
            // unrendered.
            if (item == null)
                return;
            try { cache[item] = Render(item); }
            catch (System.Exception exception)
            {
                Debug.LogWarning("WK Cinema thumbnail: " + item.name + " " + exception.Message);
                // Caching null counts the item as finished, so later Get calls return null without
                // retrying.
                cache[item] = null;
            }
        }

        /// <summary>
        /// True once processed, even when the stored thumbnail is null.
        /// </summary>
        internal bool Finished(Item_Object item) => cache.ContainsKey(item);

        /// <summary>
        /// Because requested is emptied too, any item passed to Get afterwards is queued and
        /// rendered afresh.
        /// </summary>
        internal void Clear()
        {
            foreach (var texture in cache.Values)
                if (texture != null)
                    Object.Destroy(texture);
            cache.Clear();
            queue.Clear();
            requested.Clear();
        }

        private static Texture2D Render(Item_Object item)
        {
            GameObject holder = null, cameraHolder = null;
            RenderTexture target = null;
            // ReadPixels reads from RenderTexture.active, which is changed below; the caller's
            // value is restored in finally.
            var previous = RenderTexture.active;
            var temporaryResources = new List<Object>();
            Texture2D thumbnail = null;
            try
            {
                holder = new GameObject("Cinema item thumbnail visuals");
                holder.hideFlags = HideFlags.HideAndDontSave;
                holder.transform.position = new Vector3(100000f, 100000f, 100000f);
                var renderers = new List<Renderer>();
                // Textured parts use the first shader found in this chain; untextured parts prefer
                // Unlit/Color and fall back to the same chain.
                var spriteShader = Shader.Find("Unlit/Texture") ?? Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
                var meshShader = Shader.Find("Unlit/Color") ?? spriteShader;
                foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
                {
                    if (!renderer.enabled)
                        continue;
                    var sprite = renderer as SpriteRenderer;
                    var meshFilter = renderer.GetComponent<MeshFilter>();
                    var skinned = renderer as SkinnedMeshRenderer;
                    // Only sprites, renderers whose MeshFilter has a mesh, and skinned meshes are
                    // copied.
                    if (sprite == null && (meshFilter == null || meshFilter.sharedMesh == null) && skinned == null)
                        continue;
                    var owner = new GameObject("visual");
                    // Layer 31 is the only layer the thumbnail camera sees, since int.MinValue has
                    // just bit 31 set.
                    owner.layer = 31;
                    owner.transform.SetParent(holder.transform, false);
                    // Offsets are measured from the item's world position, so the copies keep the
                    // item's layout around the holder.
                    owner.transform.localPosition = renderer.transform.position - item.transform.position;
                    owner.transform.rotation = renderer.transform.rotation;
                    owner.transform.localScale = renderer.transform.lossyScale;
                    if (sprite != null)
                    {
                        if (sprite.sprite == null)
                        {
                            Object.Destroy(owner);
                            continue;
                        }
                        var display = owner.AddComponent<SpriteRenderer>();
                        display.sprite = sprite.sprite;
                        display.color = sprite.color;
                        display.flipX = sprite.flipX;
                        display.flipY = sprite.flipY;
                        renderers.Add(display);
                        continue;
                    }
                    Mesh mesh;
                    if (skinned != null)
                    {
                        mesh = new Mesh();
                        // BakeMesh snapshots the current skinned pose into a new mesh, which is
                        // tracked for destruction.
                        skinned.BakeMesh(mesh);
                        temporaryResources.Add(mesh);
                    }
                    else
                    {
                        mesh = meshFilter.sharedMesh;
                    }
                    owner.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var display3D = owner.AddComponent<MeshRenderer>();
                    var materials = new List<Material>();
                    foreach (var original in renderer.sharedMaterials)
                    {
                        Texture source = null;
                        var color = Color.white;
                        if (original != null)
                        {
                            // The first listed property that exists and holds a texture wins, so a
                            // material with an empty _MainTex but a set _BaseMap uses _BaseMap.
                            foreach (var property in new[] { "_MainTex", "_BaseMap", "_Albedo", "_Texture" })
                            {
                                if (!original.HasProperty(property))
                                    continue;
                                source = original.GetTexture(property);
                                if (source != null)
                                    break;
                            }
                            // This colour is used only when no texture was found.
                            if (original.HasProperty("_Color"))
                                color = original.GetColor("_Color");
                        }
                        var shader = source != null ? spriteShader : meshShader;
                        if (shader == null)
                            throw new System.InvalidOperationException("Preview shader unavailable");
                        var material = new Material(shader);
                        temporaryResources.Add(material);
                        if (source != null)
                            material.mainTexture = source;
                        else
                            material.color = color;
                        materials.Add(material);
                    }
                    display3D.sharedMaterials = materials.ToArray();
                    renderers.Add(display3D);
                }
                if (renderers.Count == 0)
                    return null;
                // Starting from the first renderer's bounds keeps the union from including an
                // unrelated origin point.
                var bounds = renderers[0].bounds;
                foreach (var renderer in renderers)
                    bounds.Encapsulate(renderer.bounds);
                // Extents (0.3, 0.4, 0) give radius 0.5, an orthographic half-height of 0.56, a
                // camera 2.1 back from the centre and a far plane at 6.
                var radius = Mathf.Max(0.03f, bounds.extents.magnitude);
                cameraHolder = new GameObject("Cinema thumbnail camera");
                cameraHolder.hideFlags = HideFlags.HideAndDontSave;
                var camera = cameraHolder.AddComponent<Camera>();
                // Disabled so it draws only on the explicit Render call below.
                camera.enabled = false;
                camera.cullingMask = int.MinValue;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                camera.orthographic = true;
                camera.orthographicSize = radius * 1.12f;
                camera.aspect = 1f;
                camera.nearClipPlane = 0.01f;
                camera.farClipPlane = radius * 10f + 1f;
                // The position is set after the rotation because the camera backs away along the
                // rotated forward axis.
                camera.transform.rotation = Quaternion.Euler(12f, 145f, 0f);
                camera.transform.position = bounds.center - camera.transform.forward * (radius * 4f + 0.1f);
                target = new RenderTexture(160, 160, 24, RenderTextureFormat.ARGB32);
                target.Create();
                camera.targetTexture = target;
                camera.Render();
                RenderTexture.active = target;
                thumbnail = new Texture2D(160, 160, TextureFormat.RGBA32, false);
                thumbnail.ReadPixels(new Rect(0f, 0f, 160f, 160f), 0, 0);
                thumbnail.Apply();
                return thumbnail;
            }
            catch
            {
                // Discards a half-built thumbnail before the exception reaches Tick.
                if (thumbnail != null)
                    Object.Destroy(thumbnail);
                throw;
            }
            finally
            {
                RenderTexture.active = previous;
                if (cameraHolder != null)
                {
                    // Object.Destroy is deferred to the end of the frame, so deactivating first
                    // stops these objects from drawing meanwhile.
                    cameraHolder.SetActive(false);
                    Object.Destroy(cameraHolder);
                }
                if (holder != null)
                {
                    holder.SetActive(false);
                    Object.Destroy(holder);
                }
                if (target != null)
                {
                    target.Release();
                    Object.Destroy(target);
                }
                foreach (var resource in temporaryResources)
                    if (resource != null)
                        Object.Destroy(resource);
            }
        }
    }
}
