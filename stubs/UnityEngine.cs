// Stand-in for the Unity engine (UnityEngine and UnityEngine.AI): the members the plugin calls, and
// the engine's part that the host plays: prefab assets outside the scene, Instantiate, Destroy and
// the frame step. Vector and rotation math hands on to System.Numerics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        internal bool destroyed;

        public string name { get; set; }
        public int GetInstanceID() => id;

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object left, Object right) => left ? (object)left == right : !right;
        public static bool operator !=(Object left, Object right) => !(left == right);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        /// <summary>
        /// Makes a live copy of a GameObject and its children: each component a new instance with its
        /// public and [SerializeField] fields copied, references into the original's hierarchy
        /// pointed at the copy's; all are filled before any wakes.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            // Only a GameObject can be copied here; Unity also instantiates a lone component or
            // another object, which this cast rejects.
            Transform root = ((GameObject)(Object)original).transform;
            foreach (Transform source in root.Hierarchy())
            {
                var copy = new GameObject(source.gameObject.name);
                map[source.gameObject] = copy;
                map[source] = copy.transform;
                if (source != root)
                    copy.transform.SetParent((Transform)map[source.parent]);
                copy.transform.localPosition = source.localPosition;
                copy.transform.localRotation = source.localRotation;
                copy.transform.localScale = source.localScale;
                foreach (Component part in source.gameObject.components.Where(part => part is not Transform))
                    map[part] = copy.Add(part.GetType(), false);
            }
            foreach (KeyValuePair<Object, Object> pair in map.Where(pair => pair.Key is Component && pair.Key is not Transform))
                for (Type type = pair.Key.GetType(); type != null; type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                            field.SetValue(pair.Value, Remap(field.GetValue(pair.Key), map));
            var created = (GameObject)map[original];
            created.name = original.name + "(Clone)";
            created.transform.position = position;
            created.transform.rotation = rotation;
            foreach (Behaviour behaviour in map.Values.OfType<Behaviour>().ToList())
                Engine.Wake(behaviour);
            return (T)(Object)created;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object obj)
                return map.TryGetValue(obj, out Object mapped) ? mapped : value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                    copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                    copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }

        /// <summary>
        /// Destroys a GameObject and its children at once: OnDisable on every enabled behaviour, then
        /// OnDestroy on every woken one.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            // Unity destroys at the end of the frame; here the objects leave Engine.Scene and read
            // as null at once.
            List<GameObject> objects = ((GameObject)obj).transform.Hierarchy().Select(part => part.gameObject).ToList();
            List<Component> parts = objects.SelectMany(item => item.components).ToList();
            foreach (Behaviour behaviour in parts.OfType<Behaviour>().Where(behaviour => behaviour.active))
            {
                behaviour.active = false;
                behaviour.Send("OnDisable");
            }
            foreach (Behaviour behaviour in parts.OfType<Behaviour>().Where(behaviour => behaviour.awoken))
                behaviour.Send("OnDestroy");
            foreach (Component part in parts)
                part.destroyed = true;
            foreach (GameObject item in objects)
            {
                item.destroyed = true;
                Engine.Scene.Remove(item);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private readonly bool asset;

        /// <summary>
        /// An asset (a prefab in a bundle) stays outside the scene: its components never wake and are
        /// never stepped.
        /// </summary>
        public GameObject(string name, bool asset = false)
        {
            this.name = name;
            this.asset = asset;
            transform = (Transform)Add(typeof(Transform), false);
            if (!asset)
                Engine.Scene.Add(this);
        }

        public Transform transform { get; }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)Add(typeof(T), !asset);

        internal Component Add(Type type, bool wake)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (wake && component is Behaviour behaviour)
                Engine.Wake(behaviour);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public class Behaviour : Component
    {
        private bool on = true;
        internal bool awoken;
        internal bool active;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value)
                    return;
                on = value;
                // OnEnable needs a woken behaviour; OnDisable follows only an OnEnable.
                if (value ? awoken && !destroyed : active)
                {
                    active = value;
                    Send(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => active;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 right => rotation * Vector3.right;

        /// <summary>
        /// Keeps the local values, so a child is placed by its localPosition.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            // Unity's SetParent(parent) keeps the world position instead and changes the local
            // values to match.
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Transform Find(string name) => children.FirstOrDefault(child => child.gameObject.name == name);

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(localScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        internal IEnumerable<Transform> Hierarchy() => children.SelectMany(child => child.Hierarchy()).Prepend(this);
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Unity applies MovePosition during the next physics step; here the transform moves at
        /// once, with no collision.
        /// </summary>
        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rotation) => this.rotation = rotation;
    }

    public sealed class AudioClip : Object
    {
        public AudioClip(string name) => this.name = name;
    }

    public sealed class AudioSource : Component
    {
        public AudioClip clip;
        public bool loop;
        public float pitch = 1f;

        /// <summary>
        /// Every one-shot played, in order, so that a run can read what was heard.
        /// </summary>
        public List<(AudioClip clip, float volume, float pitch)> Played { get; } = new List<(AudioClip, float, float)>();

        /// <summary>
        /// Unlike Unity, nothing is heard: PlayOneShot only records the clip, the volume and the
        /// current pitch, and Stop has no sound to end.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) => Played.Add((clip, volumeScale, pitch));
        public void Stop() { }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        internal N.Vector3 Numerics => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 value) => new Vector3(value.X, value.Y, value.Z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 difference = target - current;
            float distance = difference.magnitude;
            return distance <= maxDistanceDelta || distance == 0f ? target : current + difference / distance * maxDistanceDelta;
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        private const float Deg2Rad = (float)(Math.PI / 180.0);
        public float x;
        public float y;
        public float z;
        public float w;

        private Quaternion(N.Quaternion value) { x = value.X; y = value.Y; z = value.Z; w = value.W; }

        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);
        private N.Quaternion Numerics => new N.Quaternion(x, y, z, w);

        // Rotates about z, then x, then y, as the engine does.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Deg2Rad, x * Deg2Rad, z * Deg2Rad));

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            N.Vector3 axisZ = N.Vector3.Normalize(forward.Numerics);
            N.Vector3 axisX = N.Vector3.Normalize(N.Vector3.Cross(upwards.Numerics, axisZ));
            N.Vector3 axisY = N.Vector3.Cross(axisZ, axisX);
            return new Quaternion(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(
                axisX.X, axisX.Y, axisX.Z, 0f, axisY.X, axisY.Y, axisY.Z, 0f, axisZ.X, axisZ.Y, axisZ.Z, 0f, 0f, 0f, 0f, 1f)));
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(N.Quaternion.Dot(a.Numerics, b.Numerics)), 1f);
            return dot > 1f - 1e-6f ? 0f : (float)(Math.Acos(dot) * 2.0 / Deg2Rad);
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            return angle == 0f ? to : new Quaternion(N.Quaternion.Slerp(from.Numerics, to.Numerics, Math.Min(1f, maxDegreesDelta / angle)));
        }

        public static Quaternion Inverse(Quaternion rotation) => new Quaternion(N.Quaternion.Inverse(rotation.Numerics));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.Numerics * b.Numerics);
        public static Vector3 operator *(Quaternion rotation, Vector3 point) => Vector3.From(N.Vector3.Transform(point.Numerics, rotation.Numerics));
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Repeat(float t, float length) => Math.Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class Time
    {
        public static double timeAsDouble { get; internal set; }
        public static float time => (float)timeAsDouble;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime => deltaTime;
        public static double unscaledTimeAsDouble => timeAsDouble;
        /// <summary>
        /// Fixed at 0.02 s and read-only, unlike Unity, where it can be set (0.02 s is Unity's
        /// default).
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => source.Next(minInclusive, maxExclusive);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class LayerMask
    {
        // Only the Default layer (layer 0) exists here.
        public static int GetMask(params string[] layerNames) => layerNames.Contains("Default") ? 1 : 0;
    }

    public static class Physics
    {
        /// <summary>
        /// The only collider is a floor plane at y = 0 on the Default layer.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            Vector3 unit = direction.normalized;
            float distance = unit.y == 0f ? -1f : -origin.y / unit.y;
            // Unity leaves hitInfo empty on a miss; here the point is filled even when false is
            // returned.
            hitInfo = new RaycastHit { point = origin + unit * distance };
            return (layerMask & 1) != 0 && distance >= 0f && distance <= maxDistance;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min) { }
    }

    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { }
    }

    /// <summary>
    /// The engine's part, played by the host: the scene and the frame step.
    /// </summary>
    public static class Engine
    {
        private static double fixedTime;
        public static readonly List<GameObject> Scene = new List<GameObject>();

        /// <summary>
        /// Advances the clocks by one frame, runs FixedUpdate once per fixed step that fits, then
        /// Update and LateUpdate, on every enabled behaviour in the scene.
        /// </summary>
        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.timeAsDouble += deltaTime;
            for (; fixedTime + Time.fixedDeltaTime <= Time.timeAsDouble + 1e-9; fixedTime += Time.fixedDeltaTime)
                Send("FixedUpdate");
            Send("Update");
            Send("LateUpdate");
        }

        private static void Send(string message)
        {
            foreach (Behaviour behaviour in Scene.SelectMany(item => item.components).OfType<Behaviour>().ToList())
                if (behaviour.isActiveAndEnabled)
                    behaviour.Send(message);
        }

        internal static void Wake(Behaviour behaviour)
        {
            behaviour.awoken = true;
            behaviour.Send("Awake");
            // A behaviour that turned itself off in Awake gets no OnEnable.
            if (behaviour.enabled && !behaviour.destroyed)
            {
                behaviour.active = true;
                behaviour.Send("OnEnable");
            }
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    /// <summary>
    /// The navigation mesh is one open, flat floor at y = 0.
    /// </summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return Math.Abs(sourcePosition.y) <= maxDistance;
        }

        // With no obstacles the path is the straight line from start to end.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
