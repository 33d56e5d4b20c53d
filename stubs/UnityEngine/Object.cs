// Stand-in for the Unity engine's object model (plain): objects that can be destroyed and compare equal
// to null afterwards, game objects holding components, and the message calls Unity makes (Awake,
// OnDestroy, SendMessage). The host (the example, a test) drives the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private int m_instanceID = ++s_nextId;
        private bool m_destroyed;

        public string name { get; set; }

        public int GetInstanceID() => m_instanceID;

        public static implicit operator bool(Object value) => !IsNull(value);
        public static bool operator ==(Object first, Object second)
            => IsNull(first) || IsNull(second) ? IsNull(first) && IsNull(second) : ReferenceEquals(first, second);
        public static bool operator !=(Object first, Object second) => !(first == second);
        public override bool Equals(object other) => other is Object value ? this == value : other == null && IsNull(this);
        public override int GetHashCode() => m_instanceID;

        private static bool IsNull(Object value) => ReferenceEquals(value, null) || value.m_destroyed;

        /// <summary>
        /// Destruction happens at once, OnDestroy included; Unity's Destroy waits until the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (IsNull(value)) return;
            if (value is GameObject gameObject)
                foreach (var component in gameObject.Components.ToArray()) Destroy(component);
            else if (value is Component component)
            {
                Invoke(component, "OnDestroy");
                component.gameObject.Components.Remove(component);
            }
            value.m_destroyed = true;
            if (value is GameObject) GameObject.Live.Remove((GameObject)value);
        }

        /// <summary>
        /// Only components are searched; Unity also finds game objects asked for by type.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.Live.SelectMany(gameObject => gameObject.Components).OfType<T>().ToArray();

        /// <summary>Copies the original game object with copies of its components, each woken as Unity does.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? throw new NotSupportedException("Only game objects are instantiated.");
            // The copy keeps the source's name; Unity appends "(Clone)" to it.
            var copy = new GameObject(source.name);
            copy.transform.position = position;
            foreach (var component in source.Components)
            {
                if (component is Transform) continue;
                // MemberwiseClone leaves every reference field pointing where the source's did, so
                // a link to another component of the source is not moved to the copy as Unity
                // does.
                var clone = (Component)component.MemberwiseClone();
                clone.m_instanceID = ++s_nextId;
                copy.Attach(clone);
            }
            return copy as T;
        }

        /// <summary>Runs a parameterless message method found on the type or its bases, as Unity does.</summary>
        internal static void Invoke(object target, string methodName)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(target, null); }
                catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
                return;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            Live.Add(this);
            Attach(new Transform());
        }

        public GameObject gameObject => this;
        public Transform transform => GetComponent<Transform>();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in Components)
                if (component is T match) return match;
            return default;
        }

        public void SendMessage(string methodName)
        {
            foreach (var component in Components.ToArray()) Invoke(component, methodName);
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            Invoke(component, "Awake");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        /// <summary>
        /// A plain field that nothing normalizes; Unity's forward is read from and written to the
        /// rotation.
        /// </summary>
        public Vector3 forward = Vector3.forward;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && this;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Collider : Component
    {
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
    }
}
