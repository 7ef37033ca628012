// Stand-in for the Unity engine's core (UnityEngine.dll), which cannot be had here. It holds only
// the members that the plugin, the start in example/ and the tests use, plus EngineLoop, which
// plays the engine's frame. It is not Unity's code and does none of its rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
        private bool destroyed;

        public string name { get; set; }

        public static void Destroy(Object target)
        {
            Destroy(target, 0f);
        }

        public static void Destroy(Object target, float delay)
        {
            if (target != null)
                pendingDestroys.Add(new KeyValuePair<Object, float>(target, Time.unscaledTime + delay));
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject owner = target as GameObject ?? (target as Component)?.gameObject;
            if (owner != null)
                owner.keptOnLoad = true;
        }

        public static Object FindObjectOfType(Type type)
        {
            return GameObject.live.Where(owner => owner.activeInHierarchy)
                                  .SelectMany(owner => owner.components)
                                  .FirstOrDefault(type.IsInstanceOfType);
        }

        /// <summary>Carries out the destroys whose time has come, as the engine does each frame.</summary>
        internal static void DestroyDue()
        {
            while (true)
            {
                int due = pendingDestroys.FindIndex(entry => entry.Value <= Time.unscaledTime);
                if (due < 0)
                    return;
                Object target = pendingDestroys[due].Key;
                pendingDestroys.RemoveAt(due);
                if (target != null)
                    target.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = ReferenceEquals(left, null) || left.destroyed;
            bool rightNull = ReferenceEquals(right, null) || right.destroyed;
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public override bool Equals(object other)
        {
            return other is Object target && this == target;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        public bool activeInHierarchy
        {
            get { return this != null; }
        }

        /// <summary>Adds the component and, as the engine does, runs a MonoBehaviour's Awake at once.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            live.Remove(this);
            foreach (Component component in components.ToArray())
                component.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            gameObject.components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Calls the engine's message by name, private methods too.</summary>
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                                    null, Type.EmptyTypes, null);
            method?.Invoke(this, null);
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            Send("OnDestroy");
        }
    }

    /// <summary>The engine's frame, which the host (example/ or a test) calls once a frame.</summary>
    public static class EngineLoop
    {
        /// <summary>
        /// Advances Time by one frame, carries out the destroys that are due, then runs Update and
        /// then OnGUI on every live, active MonoBehaviour.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Object.DestroyDue();
            Send("Update");
            GUI.lastTexture = null;
            Send("OnGUI");
        }

        private static void Send(string message)
        {
            MonoBehaviour[] behaviours = GameObject.live.SelectMany(owner => owner.components).OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour != null && behaviour.gameObject.activeInHierarchy)
                    behaviour.Send(message);
            }
        }
    }

    public static class Time
    {
        // Kept in double so that long runs do not lose frames to rounding.
        private static double clock;

        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; }

        public static float unscaledTime
        {
            get { return (float)clock; }
        }

        internal static void Advance(float unscaledDelta)
        {
            clock += unscaledDelta;
            deltaTime = unscaledDelta * timeScale;
        }
    }

    /// <summary>The host feeds the keyboard, mouse and sticks through the setters.</summary>
    public static class Input
    {
        // The axes set up in the input settings; any other name is an error, as in the engine.
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>
        {
            { "Horizontal", 0f },
            { "Vertical", 0f }
        };

        public static bool anyKey { get; set; }

        public static float GetAxisRaw(string axisName)
        {
            if (!axes.TryGetValue(axisName, out float value))
                throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            return value;
        }

        public static void SetAxisRaw(string axisName, float value)
        {
            GetAxisRaw(axisName);
            axes[axisName] = value;
        }
    }

    public class UnityException : Exception
    {
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static float Abs(float value)
        {
            return Math.Abs(value);
        }

        public static float Sin(float radians)
        {
            return (float)Math.Sin(radians);
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }
    }

    public static class Random
    {
        private static readonly System.Random generator = new System.Random();

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)generator.NextDouble() * (maxInclusive - minInclusive);
        }
    }
}
