// Stand-in for the Unity engine (UnityEngine): Transform hierarchy and RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Vector3 _lp;
        [NonSerialized] internal Quaternion _lr = Quaternion.identity;
        [NonSerialized] internal Vector3 _ls = Vector3.one;
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }

        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        // World scale, ignoring skew from rotated parents.
        Vector3 Lossy => _parent == null ? _ls : Vector3.Scale(_parent.Lossy, _ls);

        public Transform parent => _parent;
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            for (var p = parent; p != null; p = p._parent) if (ReferenceEquals(p, this)) return;
            bool was = _go.activeInHierarchy;
            Vector3 wp = position, ws = Lossy;
            Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                _ls = parent == null ? ws : Div(ws, parent.Lossy);
            }
            if (was != _go.activeInHierarchy) EngineHost.Activate(_go, !was);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) =>
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) => Turn(Quaternion.Euler(eulers.x, eulers.y, eulers.z), relativeTo);

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) => Turn(Quaternion.AngleAxis(angle, axis), relativeTo);

        void Turn(Quaternion q, Space space)
        {
            if (space == Space.Self) _lr = _lr * q;
            else rotation = q * rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var v = _lp + _lr * Vector3.Scale(_ls, position);
            return _parent == null ? v : _parent.TransformPoint(v);
        }

        /// <summary>
        /// Internal in this stub, while Unity's Transform exposes InverseTransformPoint publicly.
        /// </summary>
        internal Vector3 InverseTransformPoint(Vector3 position)
        {
            var v = _parent == null ? position : _parent.InverseTransformPoint(position);
            return Div(Quaternion.Inverse(_lr) * (v - _lp), _ls);
        }

        static Vector3 Div(Vector3 a, Vector3 b) =>
            new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        /// <summary>
        /// For a root object (no parent) both sibling calls do nothing here, whereas Unity reorders
        /// root objects within the scene.
        /// </summary>
        public void SetAsFirstSibling() { if (_parent != null) { _parent._children.Remove(this); _parent._children.Insert(0, this); } }
        public void SetAsLastSibling() { if (_parent != null) { _parent._children.Remove(this); _parent._children.Add(this); } }

        // Walks a snapshot, so destroying or moving children in the loop is safe.
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        // Puts another Transform (a RectTransform) in this one's place on the object and in the hierarchy.
        internal void SwapTo(Transform t)
        {
            t._go = _go; t._lp = _lp; t._lr = _lr; t._ls = _ls; t._parent = _parent; t._children = _children;
            foreach (var c in _children) c._parent = t;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = t;
            _go._comps[_go._comps.IndexOf(this)] = t;
            _go._tr = t;
            _destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _pos, _size = new Vector2(100f, 100f), _pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        /// <summary>
        /// Unlike Unity, where anchoredPosition and localPosition move together, this value is
        /// stored apart from the Transform's local position, so setting one never changes the
        /// other.
        /// </summary>
        public Vector2 anchoredPosition { get => _pos; set => _pos = value; }
        public Vector2 sizeDelta { get => _size; set => _size = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }

        // Edges relative to the anchors: min = pos - size * pivot, max = pos + size * (1 - pivot).
        public Vector2 offsetMin
        {
            get => _pos - Vector2.Scale(_size, _pivot);
            set { var max = offsetMax; _size = max - value; _pos = value + Vector2.Scale(_size, _pivot); }
        }

        public Vector2 offsetMax
        {
            get => _pos + Vector2.Scale(_size, Vector2.one - _pivot);
            set { var min = offsetMin; _size = value - min; _pos = min + Vector2.Scale(_size, _pivot); }
        }
    }
}
