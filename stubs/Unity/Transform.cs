// Stand-in for Unity's Transform and RectTransform: the hierarchy and local/world placement,
// computed from position, rotation and scale (rotation-free scale for lossyScale).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform? parentRaw;
        internal readonly List<Transform> children = new();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform? parent
        {
            get => parentRaw;
            set => SetParent(value, true);
        }

        public Transform root => parentRaw == null ? this : parentRaw.root;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform? p) => SetParent(p, true);

        public void SetParent(Transform? p, bool worldPositionStays)
        {
            SetParentRaw(p, worldPositionStays);
            gameObject.RefreshActivation();
        }

        internal void SetParentRaw(Transform? p, bool worldPositionStays)
        {
            if (p == parentRaw) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentRaw?.children.Remove(this);
            parentRaw = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 position
        {
            get => parentRaw == null ? localPosition : parentRaw.TransformPoint(localPosition);
            set => localPosition = parentRaw == null ? value : parentRaw.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentRaw == null ? localRotation : parentRaw.rotation * localRotation;
            set => localRotation = parentRaw == null ? value : Quaternion.Inverse(parentRaw.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => parentRaw == null ? localScale : Vector3.Scale(parentRaw.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentRaw == null ? local : parentRaw.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = parentRaw == null ? point : parentRaw.InverseTransformPoint(point);
            Vector3 p = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(Div(p.x, localScale.x), Div(p.y, localScale.y), Div(p.z, localScale.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Transform? Find(string path)
        {
            Transform? current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }

            return current;
        }

    }

    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Size comes only from sizeDelta, and offsetMin and offsetMax are independent fields. In
        /// Unity, stretched anchors add the parent's size times (anchorMax - anchorMin), and the
        /// offsets derive from anchoredPosition and sizeDelta, so the two differ whenever anchorMin
        /// and anchorMax differ.
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        /// <summary>
        /// Sets sizeDelta to size directly, which matches Unity only when the anchors meet on that
        /// axis.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
            => sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);

        internal void CopyTo(RectTransform other)
        {
            other.anchoredPosition = anchoredPosition;
            other.sizeDelta = sizeDelta;
            other.anchorMin = anchorMin;
            other.anchorMax = anchorMax;
            other.pivot = pivot;
            other.offsetMin = offsetMin;
            other.offsetMax = offsetMax;
        }
    }
}
