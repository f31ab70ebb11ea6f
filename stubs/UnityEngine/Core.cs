// Stand-in for the Unity engine (UnityEngine), written for this project so the mod can build and
// run here without Unity. It is not part of the mod. It holds only what the mod's sources use,
// plus the frame loop (EngineLoop) a host calls to run frames.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>There are no scenes here, so every object already lives until destroyed.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>Destroying a GameObject stops its behaviours; destroying a behaviour stops it.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (MonoBehaviour component in gameObject.Components)
                {
                    EngineLoop.Unregister(component);
                }
                gameObject.Components.Clear();
            }
            else if (obj is MonoBehaviour behaviour)
            {
                EngineLoop.Unregister(behaviour);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<MonoBehaviour> Components = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>Creates the behaviour and registers it with the frame loop.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T { name = name };
            Components.Add(component);
            EngineLoop.Register(component);
            return component;
        }
    }

    /// <summary>
    /// Declares neither Update nor LateUpdate: like Unity, the frame loop finds the subclass's own
    /// (usually private) methods by name.
    /// </summary>
    public class MonoBehaviour : Object
    {
        internal MethodInfo UpdateMethod;
        internal MethodInfo LateUpdateMethod;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }

        /// <summary>Simulated: it advances only by the steps the host gives EngineLoop.Step.</summary>
        public static float realtimeSinceStartup => (float)EngineLoop.Clock;
    }

    /// <summary>
    /// The frame loop a host drives (stand-in only; Unity runs its own). Each step advances the
    /// clock, calls Update on every live behaviour, runs the due scheduled items of elements in a
    /// panel, then calls LateUpdate.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        /// <summary>Simulated seconds since start, kept in double so long runs stay exact.</summary>
        internal static double Clock;

        public static void Step(float deltaSeconds = 1f / 60f)
        {
            Time.frameCount += 1;
            Clock += deltaSeconds;

            MonoBehaviour[] live = s_behaviours.ToArray();
            foreach (MonoBehaviour behaviour in live)
            {
                Call(behaviour, behaviour.UpdateMethod);
            }

            Scheduler.RunDue(Time.frameCount, Clock);

            foreach (MonoBehaviour behaviour in live)
            {
                Call(behaviour, behaviour.LateUpdateMethod);
            }
        }

        /// <summary>A fresh start: no behaviours, clock and frame count at zero, empty PlayerPrefs.</summary>
        public static void Reset()
        {
            s_behaviours.Clear();
            Time.frameCount = 0;
            Clock = 0;
            PlayerPrefs.DeleteAll();
            Scheduler.Clear();
            VisualElement.ClearPointerCaptures();
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            behaviour.UpdateMethod = FindMessage(behaviour.GetType(), "Update");
            behaviour.LateUpdateMethod = FindMessage(behaviour.GetType(), "LateUpdate");
            s_behaviours.Add(behaviour);
        }

        internal static void Unregister(MonoBehaviour behaviour)
        {
            s_behaviours.Remove(behaviour);
        }

        private static void Call(MonoBehaviour behaviour, MethodInfo method)
        {
            // A behaviour destroyed earlier in this frame gets no further calls.
            if (method != null && s_behaviours.Contains(behaviour))
            {
                method.Invoke(behaviour, null);
            }
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.DeclaredOnly;
            for (Type current = type; current != null && current != typeof(MonoBehaviour); current = current.BaseType)
            {
                MethodInfo method = current.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    return method;
                }
            }
            return null;
        }
    }

    /// <summary>Kept in memory only; DeleteAll gives a fresh start.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> s_values = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue)
        {
            return s_values.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            s_values[key] = value;
        }

        /// <summary>Nothing to write: the values live in memory.</summary>
        public static void Save()
        {
        }

        public static void DeleteAll()
        {
            s_values.Clear();
        }
    }

    /// <summary>Unity's numbering for the two mouse buttons the mod binds.</summary>
    public enum KeyCode
    {
        Mouse0 = 323,
        Mouse1 = 324,
    }

    public class Texture2D : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class RenderTexture : Object
    {
    }
}
