// Stand-in for UnityEngine (the engine): Transform (hierarchy, local/world position, rotation and scale) and
// RectTransform (anchors, pivot, sizeDelta, anchoredPosition and the rect computed from the parent's rect).
// World scale is the product of local scales (lossyScale), as Unity approximates it; no skew.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        Vector3 lpos;
        internal Quaternion lrot = Quaternion.identity;
        internal Vector3 lscale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> children = new List<Transform>();

        internal virtual Vector3 LocalPosition { get => lpos; set => lpos = value; }

        public Vector3 localPosition { get => LocalPosition; set => LocalPosition = value; }
        public Quaternion localRotation { get => lrot; set => lrot = Quaternion.Normalize(value); }
        public Vector3 localScale { get => lscale; set => lscale = value; }

        public Vector3 position
        {
            get => m_parent == null ? LocalPosition : m_parent.TransformPoint(LocalPosition);
            set => LocalPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? lrot : m_parent.rotation * lrot;
            set => lrot = Quaternion.Normalize(m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? lscale : Vector3.Scale(m_parent.lossyScale, lscale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = LocalPosition + lrot * Vector3.Scale(lscale, p);
            return m_parent == null ? v : m_parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(lrot) * (local - LocalPosition);
            return new Vector3(Div(v.x, lscale.x), Div(v.y, lscale.y), Div(v.z, lscale.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => children.Count;
        /// <summary>
        /// In this stub an index out of range throws the list's ArgumentOutOfRangeException, unlike
        /// Unity, which raises its own "Transform child out of bounds" error.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent) return;
            if (parent != null && parent.IsChildOf(this)) { Debug.LogError("Cannot make '" + name + "' a child of itself or of its own child."); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            m_parent?.children.Remove(this);
            m_parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
                lscale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (parent != null) SetScene(this, parent.gameObject.sceneHandle);
            Lifecycle.RefreshTree(gameObject);
        }
        internal static void SetScene(Transform t, int handle)
        {
            t.gameObject.sceneHandle = handle;
            foreach (Transform child in t.children) SetScene(child, handle);
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_pivot = new Vector2(0.5f, 0.5f), m_sizeDelta = new Vector2(100f, 100f);
        Vector2 m_anchoredPosition;
        float m_z;

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        // The pivot's position relative to the anchor reference point; it stays put when anchors or the parent change,
        // and localPosition follows from it (as in Unity).
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }

        // A root RectTransform (e.g. a canvas) has no parent rect, so its size is its sizeDelta.
        Rect ParentRect() => m_parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        public Rect rect
        {
            get
            {
                Rect p = ParentRect();
                Vector2 size = new Vector2(p.width * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x,
                                           p.height * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y);
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }
        Vector2 AnchorReference()
        {
            Rect p = ParentRect();
            return new Vector2(p.x + p.width * Mathf.LerpUnclamped(m_anchorMin.x, m_anchorMax.x, m_pivot.x),
                               p.y + p.height * Mathf.LerpUnclamped(m_anchorMin.y, m_anchorMax.y, m_pivot.y));
        }
        internal override Vector3 LocalPosition
        {
            get { Vector2 r = AnchorReference(); return new Vector3(r.x + m_anchoredPosition.x, r.y + m_anchoredPosition.y, m_z); }
            set { Vector2 r = AnchorReference(); m_anchoredPosition = new Vector2(value.x - r.x, value.y - r.y); m_z = value.z; }
        }
    }
}
