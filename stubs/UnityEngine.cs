// Stands in for the Unity engine (UnityEngine, UnityEngine.UI): objects with Unity's null-after-Destroy,
// GameObjects holding components, transforms, a frame loop (PlayerLoop, host API) that runs
// Awake/Start/Update/OnDestroy found by reflection, a flat ground plus capsule and box colliders for
// physics queries, and input made of the keys the host presses for the next frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> s_live = new();
        private static int s_nextInstanceID;
        private int _instanceID;
        internal bool _destroyed;

        protected Object() => Register(this);

        public virtual string name { get; set; }

        public int GetInstanceID() => _instanceID;

        internal static void Register(Object obj)
        {
            obj._instanceID = ++s_nextInstanceID;
            obj._destroyed = false;
            s_live.Add(obj);
        }

        internal static void MarkDestroyed(Object obj)
        {
            obj._destroyed = true;
            s_live.Remove(obj);
        }

        private static bool IsNull(Object obj) => obj is null || obj._destroyed;

        // Unity's semantics: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public override bool Equals(object other) => other is Object obj ? this == obj : other is null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Runs OnDestroy on the object's behaviours at once, then the object counts as null.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction is finished before this returns, so the object compares equal to null on
            // the very next line. Unity delays it until after the current frame's Update loop, and
            // the object still counts as live until then.
            if (obj == null) return;
            if (obj is GameObject gameObject) gameObject.DestroyAll();
            else if (obj is Component component && component is not Transform) component.gameObject.DestroyComponents(new[] { component });
        }

        /// <summary>
        /// Empty, since this stub has no scenes; Unity marks the object to survive scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Clones the original's GameObject (components, fields and children) under the parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original is Component component ? component.gameObject : (GameObject)(Object)original;
            var copy = source.Clone(parent, source.name + "(Clone)");
            return original is Component originalComponent
                ? (T)(Object)copy._components[source._components.IndexOf(originalComponent)]
                : (T)(Object)copy;
        }

        /// <summary>Live objects of type T; components and GameObjects only while active in the hierarchy.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var obj in s_live)
            {
                if (obj is not T match) continue;
                if (obj is Component component && (component.gameObject is null || !component.gameObject.activeInHierarchy)) continue;
                if (obj is GameObject gameObject && !gameObject.activeInHierarchy) continue;
                found.Add(match);
            }
            return found.ToArray();
        }
    }

    public enum FindObjectsSortMode { None }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        private bool _active = true;

        /// <summary>A GameObject with a Transform (a RectTransform when listed) and the listed components.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (var type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        private GameObject(GameObject source, string name)
        {
            this.name = name;
            layer = source.layer;
            _active = source._active;
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag; Unity also runs OnEnable or OnDisable on the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and runs its Awake.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = Attach((Component)Activator.CreateInstance(componentType, true));
            // Awake runs here even when the GameObject is inactive; Unity puts it off until the
            // object first becomes active.
            PlayerLoop.Send(component, "Awake");
            return component;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in _components)
            {
                if (component is T match) return match;
            }
            return default;
        }

        /// <summary>
        /// Inactive children are searched too. Unity's overload without includeInactive returns
        /// only components on active GameObjects.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            var found = GetComponent<T>();
            if (found is not null) return found;
            foreach (var child in transform._children)
            {
                found = child.gameObject.GetComponentInChildren<T>();
                if (found is not null) return found;
            }
            return default;
        }

        internal GameObject Clone(Transform parent, string cloneName)
        {
            var copy = new GameObject(this, cloneName);
            foreach (var component in _components) copy.Attach(component.CloneFor());
            copy.transform = (Transform)copy._components[0];
            copy.transform.SetParent(parent, false);
            foreach (var child in transform._children.ToArray()) child.gameObject.Clone(copy.transform, child.gameObject.name);
            foreach (var component in copy._components.ToArray()) PlayerLoop.Send(component, "Awake");
            return copy;
        }

        internal void DestroyAll()
        {
            foreach (var child in transform._children.ToArray()) child.gameObject.DestroyAll();
            DestroyComponents(_components.ToArray());
            transform.SetParent(null, true);
            MarkDestroyed(this);
        }

        internal void DestroyComponents(Component[] components)
        {
            foreach (var component in components) PlayerLoop.Send(component, "OnDestroy");
            foreach (var component in components)
            {
                if (component is not Transform) _components.Remove(component);
                MarkDestroyed(component);
            }
        }
    }

    public class Component : Object
    {
        internal bool _started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal bool IsLive => !_destroyed && gameObject is not null && gameObject.activeInHierarchy;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T GetComponentInParent<T>()
        {
            for (var current = transform; current is not null; current = current._parent)
            {
                var found = current.gameObject.GetComponent<T>();
                if (found is not null) return found;
            }
            return default;
        }

        internal virtual Component CloneFor()
        {
            // Every field is copied as is, so a field pointing at another component or child of
            // the same object still points at the original's. Unity copies serialized fields and
            // redirects such references to the matching parts of the copy.
            var copy = (Component)MemberwiseClone();
            Register(copy);
            copy._started = false;
            return copy;
        }
    }

    /// <summary>
    /// There is no enabled flag here, so every behaviour on an active GameObject gets Start and
    /// Update. Unity skips disabled behaviours.
    /// </summary>
    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;
        public Transform root => _parent is null ? this : _parent.root;
        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            // Only position and rotation are kept; Unity also adjusts localScale so the world
            // scale stays the same.
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var inParent = _localPosition + _localRotation * Vector3.Scale(localScale, point);
            return _parent is null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (_parent is not null) point = _parent.InverseTransformPoint(point);
            var local = Quaternion.Inverse(_localRotation) * (point - _localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        internal override Component CloneFor()
        {
            var copy = (Transform)base.CloneFor();
            copy._parent = null;
            copy._children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class Camera : Behaviour { }

    /// <summary>
    /// The velocity is only stored and nothing here moves the object, where Unity's physics step
    /// would.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen-space overlay only: the rectangle's lower-left corner sits at its anchored position.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = new Vector2(
                screenPoint.x - rect.anchoredPosition.x - rect.sizeDelta.x * rect.pivot.x,
                screenPoint.y - rect.anchoredPosition.y - rect.sizeDelta.y * rect.pivot.y);
            return true;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 right => new(1f, 0f, 0f);

        public float this[int index]
        {
            get => index == 0 ? x : index == 1 ? y : z;
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else z = value;
            }
        }

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static float Angle(Vector3 from, Vector3 to)
        {
            var lengths = from.magnitude * to.magnitude;
            if (lengths < 1e-10f) return 0f;
            return MathF.Acos(Math.Clamp(Dot(from, to) / lengths, -1f, 1f)) * 180f / MathF.PI;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        /// <summary>Degrees; rotates about z, then x, then y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            static Quaternion Axis(float degrees, float ax, float ay, float az)
            {
                var half = degrees * MathF.PI / 360f;
                var sin = MathF.Sin(half);
                return new Quaternion(ax * sin, ay * sin, az * sin, MathF.Cos(half));
            }

            return Axis(y, 0f, 1f, 0f) * Axis(x, 1f, 0f, 0f) * Axis(z, 0f, 0f, 1f);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            var norm = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return norm > 0f ? new Quaternion(-q.x / norm, -q.y / norm, -q.z / norm, q.w / norm) : q;
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        public static Color white => new(1f, 1f, 1f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "character", "piece", "terrain", "static_solid", "Default_small", "vehicle", "viewblock",
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            var mask = 0;
            foreach (var layerName in layerNames)
            {
                var layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal RaycastHit(Vector3 point, Vector3 normal, float distance)
        {
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Vector3 point { get; }
        public Vector3 normal { get; }
        public float distance { get; }
    }

    public class Collider : Component
    {
        internal virtual bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            return false;
        }
    }

    /// <summary>
    /// Has no Raycast of its own, so rays from Physics.Raycast pass through capsules here, while
    /// Unity's rays hit them.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>Axis: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction = 1;
        /// <summary>Defaults to standing on the object's origin.</summary>
        public Vector3 center = new(0f, 1f, 0f);

        internal void GetSegment(out Vector3 a, out Vector3 b, out float worldRadius)
        {
            var scale = transform.lossyScale;
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            var axisScale = Math.Abs(scale[Math.Clamp(direction, 0, 2)]);
            var radiusScale = 0f;
            for (var i = 0; i < 3; i++)
            {
                if (i != Math.Clamp(direction, 0, 2)) radiusScale = Math.Max(radiusScale, Math.Abs(scale[i]));
            }
            worldRadius = radius * radiusScale;
            var half = Math.Max(0f, height * axisScale / 2f - worldRadius);
            var worldCenter = transform.TransformPoint(center);
            var worldAxis = transform.rotation * axis;
            a = worldCenter - worldAxis * half;
            b = worldCenter + worldAxis * half;
        }
    }

    /// <summary>An axis-aligned box (rotation ignored) for floors the host places, e.g. dungeon interiors.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var boxCenter = transform.position + center;
            var half = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            var axis = -1;
            for (var i = 0; i < 3; i++)
            {
                var offset = origin[i] - boxCenter[i];
                if (Math.Abs(direction[i]) < 1e-8f)
                {
                    if (Math.Abs(offset) > half[i]) return false;
                    continue;
                }
                var t1 = (-half[i] - offset) / direction[i];
                var t2 = (half[i] - offset) / direction[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter)
                {
                    enter = t1;
                    axis = i;
                }
                exit = Math.Min(exit, t2);
            }
            if (axis < 0 || enter < 0f || enter > exit || enter > maxDistance) return false;
            var normal = Vector3.zero;
            normal[axis] = -Math.Sign(direction[axis]);
            hit = new RaycastHit(origin + direction * enter, normal, enter);
            return true;
        }
    }

    /// <summary>
    /// A flat ground (layer "terrain") at GroundHeight under every point, plus the live, active
    /// colliders: rays hit the ground, capsules and boxes; overlaps find capsules only.
    /// </summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        private static readonly int TerrainLayer = LayerMask.NameToLayer("terrain");

        /// <summary>Host API: the height of the flat ground.</summary>
        public static float GroundHeight { get; set; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var found = false;
            foreach (var hit in Cast(origin, direction, maxDistance, layerMask))
            {
                if (found && hit.distance >= hitInfo.distance) continue;
                hitInfo = hit;
                found = true;
            }
            return found;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var count = 0;
            foreach (var hit in Cast(origin, direction, maxDistance, layerMask))
            {
                if (count == results.Length) break;
                results[count++] = hit;
            }
            return count;
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var count = 0;
            foreach (var capsule in Object.FindObjectsByType<CapsuleCollider>(FindObjectsSortMode.None))
            {
                if (count == results.Length) break;
                if ((layerMask & (1 << capsule.gameObject.layer)) == 0) continue;
                capsule.GetSegment(out var a, out var b, out var r);
                if (SegmentDistance(point0, point1, a, b) <= radius + r) results[count++] = capsule;
            }
            return count;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            if ((layerMask & (1 << TerrainLayer)) != 0 && direction.y < 0f && origin.y >= GroundHeight)
            {
                var distance = (origin.y - GroundHeight) / -direction.y;
                if (distance <= maxDistance) hits.Add(new RaycastHit(origin + direction * distance, Vector3.up, distance));
            }
            foreach (var collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if ((layerMask & (1 << collider.gameObject.layer)) != 0
                    && collider.Raycast(origin, direction, maxDistance, out var hit)) hits.Add(hit);
            }
            return hits;
        }

        /// <summary>The shortest distance between the segments p1-q1 and p2-q2.</summary>
        internal static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            const float Epsilon = 1e-8f;
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a <= Epsilon && e <= Epsilon) return r.magnitude;
            if (a <= Epsilon)
            {
                s = 0f;
                t = Math.Clamp(f / e, 0f, 1f);
            }
            else
            {
                var c = Vector3.Dot(d1, r);
                if (e <= Epsilon)
                {
                    t = 0f;
                    s = Math.Clamp(-c / a, 0f, 1f);
                }
                else
                {
                    var b = Vector3.Dot(d1, d2);
                    var denominator = a * e - b * b;
                    s = denominator > Epsilon ? Math.Clamp((b * f - c * e) / denominator, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Math.Clamp(-c / a, 0f, 1f);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Math.Clamp((b - c) / a, 0f, 1f);
                    }
                }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).magnitude;
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    /// <summary>Input is what the host presses for the next frame (PlayerLoop.Step clears it).</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new();
        private static readonly HashSet<KeyCode> Pressed = new();

        /// <summary>Host API: settable.</summary>
        public static Vector3 mousePosition { get; set; }

        /// <summary>Host API: the keys are held during the next Step; the non-modifier ones are also pressed.</summary>
        public static void Press(params KeyCode[] keys)
        {
            foreach (var key in keys)
            {
                Held.Add(key);
                // Modifier keys are held but never pressed, so GetKeyDown is always false for them
                // here. In Unity, GetKeyDown is true in the frame any key goes down, modifiers
                // included.
                if (key < KeyCode.RightShift || key > KeyCode.LeftAlt) Pressed.Add(key);
            }
        }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        internal static void EndFrame()
        {
            Held.Clear();
            Pressed.Clear();
        }
    }

    /// <summary>Host API: the frame loop.</summary>
    public static class PlayerLoop
    {
        private static readonly ConcurrentQueue<Action> MainThreadQueue = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>Queues an action for the next Step, from any thread.</summary>
        internal static void Post(Action action) => MainThreadQueue.Enqueue(action);

        /// <summary>
        /// One frame: advances Time, runs queued main-thread actions, Start once on behaviours not yet
        /// started, then Update on every live, active behaviour in creation order; then the pressed
        /// keys are released.
        /// </summary>
        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            while (MainThreadQueue.TryDequeue(out var action)) Run(action);
            var behaviours = new List<MonoBehaviour>();
            foreach (var obj in Object.s_live)
            {
                if (obj is MonoBehaviour behaviour) behaviours.Add(behaviour);
            }
            foreach (var behaviour in behaviours)
            {
                if (!behaviour.IsLive || behaviour._started) continue;
                behaviour._started = true;
                Send(behaviour, "Start");
            }
            foreach (var behaviour in behaviours)
            {
                if (behaviour.IsLive) Send(behaviour, "Update");
            }
            Input.EndFrame();
        }

        /// <summary>Destroys every object (running OnDestroy) and resets Time, input, physics and the game's and loader's statics.</summary>
        public static void Reset()
        {
            foreach (var obj in Object.s_live.ToArray())
            {
                if (obj is GameObject gameObject && !gameObject._destroyed && gameObject.transform.parent is null) Object.Destroy(gameObject);
            }
            Object.s_live.Clear();
            MainThreadQueue.Clear();
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
            Input.EndFrame();
            Input.mousePosition = default;
            Physics.GroundHeight = 0f;
            global::StandInWorld.Reset();
            BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
        }

        /// <summary>Calls the behaviour's parameterless method of that name (any accessibility), as Unity does; exceptions are logged.</summary>
        internal static void Send(Component component, string message)
        {
            if (component is not MonoBehaviour) return;
            var key = (component.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = key.Item1; method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[key] = method;
            }
            if (method != null) Run(() => method.Invoke(component, null));
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                System.Console.Error.WriteLine("[Error:Unity] " + ((error as TargetInvocationException)?.InnerException ?? error));
            }
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Only so the namespace exists: the plugin imports UnityEngine.UI but uses none of its types.</summary>
    public class Graphic : MonoBehaviour { }
}
