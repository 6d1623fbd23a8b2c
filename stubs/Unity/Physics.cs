// Stand-in for Unity physics, lights, terrain and the UI, TextMeshPro, VFX and Cinemachine
// components that src/ touches.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    // Axis-aligned in world space; rotation is not modelled.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class Terrain : Behaviour { }

    public class Light : Behaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        // Box colliders of the scene whose top face lies under a downward ray within reach.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            // Unlike Unity's RaycastAll, which casts in any direction, this stub answers only rays
            // pointing straight down; any other direction gives no hits.
            if (direction.y >= 0f || MathF.Abs(direction.x) + MathF.Abs(direction.z) > 1e-4f) return Array.Empty<RaycastHit>();
            var hits = new List<RaycastHit>();
            // Unlike Unity, only box colliders are tested, and only their top face. Capsules and
            // every other collider type never report a hit, and neither do the sides or underside
            // of a box.
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                var c = box.transform.TransformPoint(box.center);
                var half = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
                float top = c.y + half.y;
                if (MathF.Abs(origin.x - c.x) > half.x || MathF.Abs(origin.z - c.z) > half.z) continue;
                if (top > origin.y || origin.y - top > maxDistance) continue;
                hits.Add(new RaycastHit { collider = box, point = new Vector3(origin.x, top, origin.z) });
            }
            return hits.ToArray();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        [NonSerialized] private List<UnityAction<T0>> _listeners = new();

        public void AddListener(UnityAction<T0> call) => (_listeners ??= new()).Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in (_listeners ??= new()).ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class ContentSizeFitter : Behaviour { }
}

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<string, Vector4> _vector4 = new();

        // The effect asset's exposed Vector4 properties; set up by whoever builds the effect.
        public void DeclareVector4(string name, Vector4 value) => _vector4[name] = value;

        public bool HasVector4(string name) => _vector4.ContainsKey(name);

        public void SetVector4(string name, Vector4 value)
        {
            if (HasVector4(name)) _vector4[name] = value;
        }

        public Vector4 GetVector4(string name) => _vector4.TryGetValue(name, out var v) ? v : default;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.Events;

    public class TMP_Dropdown : Behaviour
    {
        private int _value;

        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) => this.text = text;
            public string text;
        }

        public class DropdownEvent : UnityEvent<int> { }

        public List<OptionData> options = new();

        public DropdownEvent onValueChanged = new();

        // The text the closed pulldown shows.
        public string captionText { get; private set; } = "";

        // Setting the value, as a pick does, raises onValueChanged when it changes.
        public int value
        {
            get => _value;
            set
            {
                int clamped = Math.Max(0, Math.Min(value, options.Count - 1));
                if (clamped == _value) return;
                _value = clamped;
                RefreshShownValue();
                onValueChanged.Invoke(_value);
            }
        }

        public void RefreshShownValue() => captionText = _value < options.Count ? options[_value].text : "";
    }
}

namespace Cinemachine
{
    public class CinemachineVirtualCameraBase : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Transform Follow { get; set; }
    }

    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase { }
}
