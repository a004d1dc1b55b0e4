// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): objects, components, a transform with a world
// pose, cameras, the line and mesh components the mod reads, and one call (StandIn.Engine.Frame) that runs a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : default;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

        public static float Angle(Vector3 from, Vector3 to)
        {
            // A zero-length vector makes this a division by zero and the result NaN, whereas Unity
            // returns 0 for it.
            var cos = (from.x * to.x + from.y * to.y + from.z * to.z) / (from.magnitude * to.magnitude);
            return (float)(Math.Acos(Math.Clamp(cos, -1f, 1f)) * 180.0 / Math.PI);
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
    }

    public struct Bounds
    {
        public Vector3 size;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        public virtual string name { get; set; }

        public int GetInstanceID() => (int)Pointer;

        /// <summary>A copy of the object with its components and children.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            // The copied behaviours get no Awake call here, unlike Unity, which runs Awake on the
            // components of an active clone.
            var copy = original.Copy(null);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>The stand-in loads no other scene, so every object stays.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.Pointer = NewPointer();
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public string tag = "Untagged";
        public HideFlags hideFlags;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            StandIn.Engine.Objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: OnEnable and OnDisable are never called, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>An injected type is made through its pointer constructor; Awake runs at once.</summary>
        public Component AddComponent(Type type)
        {
            var injected = type.GetConstructor(new[] { typeof(IntPtr) });
            if (injected != null && !ClassInjector.Registered.Contains(type))
            {
                throw new InvalidOperationException($"{type.Name} is not registered in IL2CPP.");
            }
            var component = (Component)(injected != null ? injected.Invoke(new object[] { NewPointer() }) : Activator.CreateInstance(type));
            Attach(component);
            // Awake runs even when the object is inactive, whereas Unity waits until the object is
            // first activated.
            StandIn.Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) where T : class =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            (includeInactive || activeInHierarchy ? components.OfType<T>() : Enumerable.Empty<T>())
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal GameObject Copy(Transform parent)
        {
            var copy = new GameObject(name) { tag = tag, hideFlags = hideFlags, activeSelf = activeSelf };
            copy.components.Clear();
            foreach (var component in components)
            {
                copy.Attach(component is Transform ? new Transform() : (Component)component.Clone());
            }
            var t = copy.transform;
            (t.position, t.forward, t.up, t.localScale) = (transform.position, transform.forward, transform.up, transform.localScale);
            t.SetParent(parent);
            foreach (var child in transform.children)
            {
                child.gameObject.Copy(t);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }

        public MonoBehaviour(IntPtr pointer) => Pointer = pointer;
    }

    /// <summary>A pose in world space: moving a parent does not move its children.</summary>
    public class Transform : Component
    {
        public Vector3 position;
        /// <summary>
        /// forward and up are stored as separate vectors, so setting one leaves the other as it
        /// was; in Unity both come from a single rotation.
        /// </summary>
        public Vector3 forward = new(0f, 0f, 1f);
        public Vector3 up = Vector3.up;
        public Vector3 localScale = Vector3.one;
        internal readonly List<Transform> children = new();

        public Transform parent { get; private set; }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Camera : Component
    {
        public float fieldOfView = 60f;

        /// <summary>The first active camera tagged MainCamera.</summary>
        public static Camera main => StandIn.Engine.Live<Camera>().FirstOrDefault(c => c.gameObject.tag == "MainCamera");
    }

    public class LineRenderer : Component
    {
        private Vector3[] _positions = Array.Empty<Vector3>();

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public Vector3 GetPosition(int index) => _positions[index];
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>The engine's frame loop over every object made since the last <see cref="Reset"/>.</summary>
    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;
        internal static readonly List<GameObject> Objects = new();

        public static IEnumerable<GameObject> All => Objects;

        /// <summary>Time moves on, Update then LateUpdate run on every live behaviour, then each camera renders.</summary>
        public static void Frame(int count = 1)
        {
            for (var i = 0; i < count; i++)
            {
                Time.unscaledTime += FrameSeconds;
                Time.frameCount++;
                var behaviours = Live<MonoBehaviour>().ToList();
                // Start, OnEnable and FixedUpdate are never called here, unlike Unity; only Update
                // and LateUpdate run.
                behaviours.ForEach(b => Call(b, "Update"));
                behaviours.ForEach(b => Call(b, "LateUpdate"));
                foreach (var camera in Live<Camera>().ToList())
                {
                    RenderPipelineManager.beginCameraRendering?.Invoke(default, camera);
                }
            }
        }

        /// <summary>An empty world: no object, no render hook, nobody in it.</summary>
        public static void Reset()
        {
            Objects.Clear();
            RenderPipelineManager.beginCameraRendering = null;
            Sons.Gui.PauseMenu.IsActive = false;
            TheForest.Utils.LocalPlayer.IsInWorld = false;
            TheForest.Utils.LocalPlayer.Inventory.RightHandItem = null;
            Sons.Items.Core.ItemDatabaseManager.Items.Clear();
        }

        internal static IEnumerable<T> Live<T>() where T : class =>
            Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>());

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(target, null);
    }
}
