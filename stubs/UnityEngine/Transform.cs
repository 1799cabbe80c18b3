// Stand-in for the Unity engine's Transform: the hierarchy, with world position, rotation and
// scale computed from the parents.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal Transform parentLink;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get { return parentLink; }
            set { SetParent(value, true); }
        }

        public Transform root => parentLink == null ? this : parentLink.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 lossyScale => parentLink == null ? localScale : Vector3.Scale(parentLink.lossyScale, localScale);

        public Vector3 position
        {
            get { return parentLink == null ? localPosition : parentLink.TransformPoint(localPosition); }
            set { localPosition = parentLink == null ? value : parentLink.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentLink == null ? localRotation : parentLink.rotation * localRotation; }
            set { localRotation = parentLink == null ? value : Quaternion.Inverse(parentLink.rotation) * value; }
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>
        /// In this stub, points are mapped with the lossy scale and the world rotation. Under
        /// rotated parents with non-uniform scale this can differ from Unity, whose TransformPoint
        /// uses the full local-to-world matrix and so keeps the shear that such parents produce.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            return position + rotation * Vector3.Scale(lossyScale, point);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            return Vector3.Unscale(Quaternion.Inverse(rotation) * (point - position), lossyScale);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var p = position;
            var r = rotation;
            var s = lossyScale;
            Link(newParent);
            if (worldPositionStays)
            {
                SetPositionAndRotation(p, r);
                localScale = newParent == null ? s : Vector3.Unscale(s, newParent.lossyScale);
            }

            Engine.Wake(gameObject);
        }

        /// <summary>
        /// Moves the transform under another one without touching its local values or waking it.
        /// </summary>
        internal void Link(Transform newParent)
        {
            parentLink?.children.Remove(this);
            parentLink = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// A child by name, or a path of names separated by '/'.
        /// </summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }

            return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parentLink)
            {
                if (t == other) return true;
            }

            return false;
        }
    }
}
