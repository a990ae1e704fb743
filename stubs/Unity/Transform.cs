// Stand-in for UnityEngine's Transform and RectTransform: parent/child hierarchy with plain local pose and rect fields.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        protected Transform() { }

        // Subclasses (RectTransform) may derive the local position from their own fields.
        internal virtual Vector3 LocalPos { get => m_localPosition; set => m_localPosition = value; }

        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent is null ? LocalPos : m_parent.TransformPoint(LocalPos);
            set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(LocalPos, m_localRotation, m_localScale);
                return m_parent is null ? local : m_parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        // Hierarchy
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (!(t.m_parent is null)) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Transform p = parent;
            if (ReferenceEquals(p, m_parent)) return;
            for (Transform t = p; !(t is null); t = t.m_parent)
                if (ReferenceEquals(t, this)) { Debug.LogError("SetParent: a transform cannot be parented to itself or its own child."); return; }
            Vector3 worldPos = position; Quaternion worldRot = rotation; Vector3 worldScale = lossyScale;
            bool wasActive = m_gameObject.activeInHierarchy;
            if (!(m_parent is null)) m_parent.m_children.Remove(this);
            m_parent = p;
            if (!(p is null)) p.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPos; rotation = worldRot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ps.x != 0f ? worldScale.x / ps.x : 0f, ps.y != 0f ? worldScale.y / ps.y : 0f, ps.z != 0f ? worldScale.z / ps.z : 0f);
            }
            if (wasActive != m_gameObject.activeInHierarchy) Runtime.ActiveChanged(m_gameObject, !wasActive);
        }
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.m_parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        // Finds a direct child by name, or a descendant by a "child/grandchild" path; inactive children are found too.
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_children) if (c.m_gameObject.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        private List<Transform> Siblings => m_parent is null ? null : m_parent.m_children;
        /// <summary>
        /// A transform without a parent always reports sibling index 0 here, and SetSiblingIndex
        /// leaves it unchanged, unlike Unity, where root objects keep an order among the scene's
        /// roots.
        /// </summary>
        public int GetSiblingIndex() => Siblings?.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            List<Transform> s = Siblings;
            if (s == null) return;
            s.Remove(this);
            s.Insert(Mathf.Clamp(index, 0, s.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        // AddComponent<RectTransform>() on a plain Transform: swap the transform in place, keeping the hierarchy.
        internal void ReplaceWith(Type transformType)
        {
            Transform n = (Transform)Create(transformType, m_gameObject);
            n.m_localPosition = m_localPosition; n.m_localRotation = m_localRotation; n.m_localScale = m_localScale;
            n.m_parent = m_parent;
            n.m_children = m_children;
            foreach (Transform c in m_children) c.m_parent = n;
            if (!(m_parent is null)) m_parent.m_children[m_parent.m_children.IndexOf(this)] = n;
            m_gameObject.m_components[m_gameObject.m_components.IndexOf(this)] = n;
            m_gameObject.m_transform = n;
            m_children = new List<Transform>();
            m_parent = null;
            m_destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        // Size: the parent rect's share between the anchors plus sizeDelta; origin at the pivot.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (m_parent is RectTransform p) size += Vector2.Scale(p.rect.size, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The point in the parent's local space that anchoredPosition is measured from.
        private Vector2 AnchorReference()
        {
            if (!(m_parent is RectTransform p)) return Vector2.zero;
            Rect pr = p.rect;
            Vector2 anchor = new Vector2(anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x, anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y);
            return pr.min + Vector2.Scale(pr.size, anchor);
        }
        internal override Vector3 LocalPos
        {
            get { Vector2 p = AnchorReference() + anchoredPosition; return new Vector3(p.x, p.y, m_localPosition.z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorReference(); m_localPosition.z = value.z; }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }
    }
}
