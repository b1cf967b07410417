// Stand-in for UnityEngine.Transform and RectTransform: the hierarchy and rotation-free
// transform maths (position and scale through every parent), and the RectTransform layout
// rectangle computed from anchors, pivot, sizeDelta and the parent's rect.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Transform : Component
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new();
        private Vector3 m_LocalPosition;
        private Vector3 m_LocalScale = Vector3.one;

        internal Transform()
        {
        }

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value);
        }

        /// <summary>
        /// Internal here, while Unity exposes root publicly.
        /// </summary>
        internal Transform root => m_Parent is null ? this : m_Parent.root;

        public int childCount => m_Children.Count;

        public virtual Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        /// <summary>
        /// Internal here, unlike Unity's public lossyScale.
        /// </summary>
        internal Vector3 lossyScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 position
        {
            get => m_Parent is null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }

        // Transforms here carry no rotation, so the axes are the world axes.
        public Vector3 up => Vector3.up;
        public Vector3 right => Vector3.right;
        public Vector3 forward => Vector3.forward;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 inParent = localPosition + Vector3.Scale(m_LocalScale, position);
            return m_Parent is null ? inParent : m_Parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = m_Parent is null ? position : m_Parent.InverseTransformPoint(position);
            return Divide(inParent - localPosition, m_LocalScale);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 inParent = Vector3.Scale(m_LocalScale, vector);
            return m_Parent is null ? inParent : m_Parent.TransformVector(inParent);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 inParent = m_Parent is null ? vector : m_Parent.InverseTransformVector(vector);
            return Divide(inParent, m_LocalScale);
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is not null && parent.IsChildOf(this))
                throw new InvalidOperationException($"Cannot parent '{name}' under its own descendant '{parent.name}'.");
            Vector3 world = position;
            Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            SetParentRaw(parent);
            // Only position and scale are kept here; Unity's worldPositionStays also keeps world
            // rotation, which these transforms do not have.
            if (worldPositionStays)
            {
                m_LocalScale = parent is null ? scale : Divide(scale, parent.lossyScale);
                position = world;
            }
            if (wasActive != gameObject.activeInHierarchy) EngineLoop.RefreshTree(gameObject);
        }

        /// <summary>Re-links the hierarchy only: no placement change and no messages.</summary>
        internal void SetParentRaw(Transform parent)
        {
            if (ReferenceEquals(m_Parent, parent)) return;
            if (parent is null) gameObject.m_Scene = gameObject.scene;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>
        /// An out-of-range index throws the list's ArgumentOutOfRangeException here, where Unity
        /// throws a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];

        /// <summary>A direct child by name, or a '/'-separated path of names.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.m_Children.Find(child => !child.m_Destroyed && child.name == part);
                if (current is null) return null;
            }
            return current;
        }

        public void SetAsLastSibling()
        {
            // A root transform is left as it is here, unlike Unity, which moves a root object to
            // the end of its scene's root order.
            if (m_Parent is null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1,
        }

        private Vector2 m_AnchorMin = new(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition;
        private Vector2 m_SizeDelta = new(100f, 100f);
        private Vector2 m_Pivot = new(0.5f, 0.5f);

        internal RectTransform()
        {
        }

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        public Vector3 anchoredPosition3D
        {
            get => new(m_AnchoredPosition.x, m_AnchoredPosition.y, base.localPosition.z);
            set
            {
                m_AnchoredPosition = new Vector2(value.x, value.y);
                base.localPosition = new Vector3(0f, 0f, value.z);
            }
        }

        /// <summary>The rectangle in local space, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        // Only x and y follow the anchors; z is kept in the base transform.
        public override Vector3 localPosition
        {
            get
            {
                Vector2 xy = AnchorReference() + m_AnchoredPosition;
                return new Vector3(xy.x, xy.y, base.localPosition.z);
            }
            set
            {
                m_AnchoredPosition = new Vector2(value.x, value.y) - AnchorReference();
                base.localPosition = new Vector3(0f, 0f, value.z);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 delta = m_SizeDelta;
            delta[i] = size - ParentRect().size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = delta;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            // Throws on a null or short array, unlike Unity, which logs this message as an error
            // and returns without filling anything.
            if (fourCornersArray == null || fourCornersArray.Length < 4)
                throw new ArgumentException("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // A parent without a RectTransform contributes an empty rectangle at its origin.
        private Rect ParentRect() => m_Parent is RectTransform parentRect ? parentRect.rect : default;

        private Vector2 Size()
        {
            Rect parentRect = ParentRect();
            return Vector2.Scale(parentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
        }

        // Where the pivot sits for anchoredPosition zero: the pivot's point of the anchor rectangle.
        private Vector2 AnchorReference()
        {
            Rect parentRect = ParentRect();
            Vector2 min = parentRect.min + Vector2.Scale(parentRect.size, m_AnchorMin);
            Vector2 max = parentRect.min + Vector2.Scale(parentRect.size, m_AnchorMax);
            return min + Vector2.Scale(max - min, m_Pivot);
        }
    }
}
