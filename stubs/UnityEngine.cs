// A plain stand-in for the Unity engine, not the engine: only what the game's scripts and the host
// program in example/ call. A GameObject made with `new` is a prefab until Instantiate puts a copy
// of it into the scene; Scene.RunFrame runs one frame of it. No renderer and no speaker: Gizmos draw
// nothing, and Debug.Log and AudioSource write to the console.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => new(0, 0);
        public static Vector2 up => new(0, 1);
        public static Vector2 right => new(1, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public override string ToString() => $"({x}, {y})";
    }

    /// <summary>
    /// Record equality compares exact floats, unlike Unity's == on vectors, which counts nearly
    /// equal ones as equal.
    /// </summary>
    public record struct Vector3(float x, float y, float z = 0)
    {
        public static Vector3 right => new(1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// A zero vector gives NaN components here, unlike Unity, which returns the zero vector.
        /// </summary>
        public Vector3 normalized => this * (1 / MathF.Sqrt(x * x + y * y + z * z));
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Random
    {
        private static readonly System.Random random = new();

        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public enum KeyCode { UpArrow, DownArrow, RightArrow, LeftArrow }

    public static class Input
    {
        internal static KeyCode? keyDown;

        public static bool GetKeyDown(KeyCode key) => keyDown == key;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message, Object context = null) => Console.WriteLine(message);
    }

    public static class Gizmos
    {
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    public class Object
    {
        public virtual string name { get; set; }

        // Copies the prefab's public fields, as Unity copies its serialized ones; lists start anew.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = new GameObject(original.name + "(Clone)");
            clone.transform.position = position;
            foreach (var component in original.components)
            {
                var copy = (Component)Activator.CreateInstance(component.GetType());
                foreach (var field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!typeof(IList).IsAssignableFrom(field.FieldType))
                        field.SetValue(copy, field.GetValue(component));
                }
                copy.gameObject = clone;
                clone.components.Add(copy);
            }
            Scene.objects.Add(clone);
            Scene.Send(clone.components, "Awake");
            return clone;
        }

        public static void Destroy(Object obj)
        {
            var gameObject = (GameObject)obj;
            // This removes the object and sends OnDestroy at once, unlike Unity, which destroys at
            // the end of the frame. An object not in the scene gets no OnDestroy.
            if (Scene.objects.Remove(gameObject))
                Scene.Send(gameObject.components, "OnDestroy");
        }
    }

    public class GameObject : Object
    {
        public readonly Transform transform;
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        // Called after every frame's updates; Mirror's stand-in calls its SyncVar hooks here.
        internal virtual void AfterUpdate() { }
    }

    public class Collider2D : Component
    {
        public float radius = 0.5f;
    }

    public static class Physics2D
    {
        /// <summary>
        /// Each collider is treated as a circle of its radius around its object's position, unlike
        /// Unity, which tests each collider's own shape.
        /// </summary>
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius) =>
            Scene.objects.Select(o => o.GetComponent<Collider2D>())
                .Where(c => c != null && Vector2.Distance(c.transform.position, point) < radius + c.radius).ToArray();
    }

    public class AudioClip : Object { }

    public class AudioSource : Component
    {
        public void PlayOneShot(AudioClip clip) => Console.WriteLine("sound: " + clip.name);
    }

    // The stand-in's own part: what the Unity player does, for the host program to call.
    public static class Scene
    {
        internal static readonly List<GameObject> objects = new();

        // One frame: Start once on each new MonoBehaviour, then Update on all, as Unity calls them.
        public static void RunFrame(float deltaTime, KeyCode? keyDown = null)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Input.keyDown = keyDown;
            var behaviours = objects.SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
            Send(behaviours.Where(b => !b.started).ToList(), "Start");
            behaviours.ForEach(b => b.started = true);
            Send(behaviours, "Update");
            behaviours.ForEach(b => b.AfterUpdate());
        }

        public static void Clear()
        {
            foreach (var gameObject in objects.ToList())
                Object.Destroy(gameObject);
        }

        internal static void Send(IEnumerable<Component> components, string message)
        {
            foreach (var component in components)
                component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text;
    }
}
