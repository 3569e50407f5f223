// Stand-in for the Unity engine: game objects with components, cloning, the messages Unity sends
// (Awake, OnDestroy, Update), the math types and game time. Only what src/, the game's stand-in
// and the example call. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // Clones the game object and each of its components; no array is shared with the original.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var clone = new GameObject(original.name + "(Clone)");
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.transform.parent = parent;

            foreach (Component component in original.components)
            {
                var copy = (Component)component.MemberwiseClone();
                copy.awake = false;
                for (Type type = copy.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(copy) is Array array) field.SetValue(copy, array.Clone());
                    }
                }
                clone.Attach(copy);
            }
            return clone;
        }

        /// <summary>
        /// Unity removes the object after the frame's updates and also destroys a lone component.
        /// Here only a game object's components get OnDestroy, at once, and the object stays
        /// usable.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components) component.Send("OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            // The transform is kept apart from the component list, so GetComponent<Transform>
            // gives null here, while Unity returns the transform.
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T found) return found;
            }
            return null;
        }

        // Components of an inactive object wake when it is activated, as in Unity.
        public void SetActive(bool value)
        {
            active = value;
            if (value)
            {
                foreach (Component component in components.ToArray()) Wake(component);
            }
        }

        /// <summary>
        /// A message that no component answers passes silently here, while Unity's SendMessage logs
        /// an error by default.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray()) component.Send(methodName);
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (active) Wake(component);
            return component;
        }

        static void Wake(Component component)
        {
            if (component.awake) return;
            component.awake = true;
            component.Send("Awake");
        }
    }

    public class Component : Object
    {
        internal bool awake;

        public GameObject gameObject { get; internal set; }

        // Calls the message's method, public or not, where the component has one.
        internal void Send(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, null);
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; set; }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public record struct Vector2Int(int x, int y);

    /// <summary>
    /// Equality here is exact, while Unity's == on Vector3 allows a small tolerance; the text form
    /// also differs from Unity's.
    /// </summary>
    public record struct Vector3(float x, float y, float z);

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double half = angle * Math.PI / 360.0;
            float sin = (float)Math.Sin(half);
            return new Quaternion(axis.x * sin, axis.y * sin, axis.z * sin, (float)Math.Cos(half));
        }
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        // Translation, rotation and scale: the matrix that places one instance.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4
        {
            m00 = (1f - 2f * (q.y * q.y + q.z * q.z)) * s.x, m01 = 2f * (q.x * q.y - q.z * q.w) * s.y, m02 = 2f * (q.x * q.z + q.y * q.w) * s.z, m03 = pos.x,
            m10 = 2f * (q.x * q.y + q.z * q.w) * s.x, m11 = (1f - 2f * (q.x * q.x + q.z * q.z)) * s.y, m12 = 2f * (q.y * q.z - q.x * q.w) * s.z, m13 = pos.y,
            m20 = 2f * (q.x * q.z - q.y * q.w) * s.x, m21 = 2f * (q.y * q.z + q.x * q.w) * s.y, m22 = (1f - 2f * (q.x * q.x + q.y * q.y)) * s.z, m23 = pos.z,
            m33 = 1f
        };

        public Vector3 GetPosition() => new Vector3(m03, m13, m23);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;

        public static float Max(float a, float b) => a > b ? a : b;

        // Equal within a tolerance relative to the larger value.
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Max(1e-6f * Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    /// <summary>
    /// Time.time is read-only in Unity; here it has a setter.
    /// </summary>
    public static class Time
    {
        // Seconds of game time; the host's frame loop moves it on.
        public static float time { get; set; }
    }
}
