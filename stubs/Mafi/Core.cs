// Stand-in for the game's Mafi assemblies, written for this project so the mod can build and run
// here without the game. It is not part of the mod. Core helpers: Log, Option, ColorRgba, the
// dependency resolver, Dict, and the localization types.
using System;
using System.Collections.Generic;

namespace Mafi
{
    /// <summary>One line per message on standard output, marked with its level.</summary>
    public static class Log
    {
        public static void Info(string message) => Console.WriteLine("[Info] " + message);

        public static void Warning(string message) => Console.WriteLine("[Warning] " + message);
    }

    /// <summary>A value that may be absent (null converts to None).</summary>
    public readonly struct Option<T> where T : class
    {
        private readonly T m_value;

        private Option(T value)
        {
            m_value = value;
        }

        public static Option<T> None => default;

        public bool HasValue => m_value != null;

        /// <summary>Throws when there is no value.</summary>
        public T Value => m_value ?? throw new InvalidOperationException("The option has no value.");

        public T ValueOrNull => m_value;

        public static implicit operator Option<T>(T value) => new Option<T>(value);
    }

    /// <summary>The game's colour type (channels 0-1).</summary>
    public readonly struct ColorRgba
    {
        private readonly float m_r;
        private readonly float m_g;
        private readonly float m_b;
        private readonly float m_a;

        public ColorRgba(float r, float g, float b, float a)
        {
            m_r = r;
            m_g = g;
            m_b = b;
            m_a = a;
        }

        internal UnityEngine.Color ToUnityColor() => new UnityEngine.Color(m_r, m_g, m_b, m_a);
    }

    /// <summary>The host registers instances here, then builds the resolver the mods get.</summary>
    public sealed class DependencyResolverBuilder
    {
        private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();

        public void RegisterInstance<T>(T instance) where T : class
        {
            m_instances[typeof(T)] = instance ?? throw new ArgumentNullException(nameof(instance));
        }

        public DependencyResolver BuildResolver() => new DependencyResolver(new Dictionary<Type, object>(m_instances));
    }

    public sealed class DependencyResolver
    {
        private readonly Dictionary<Type, object> m_instances;

        internal DependencyResolver(Dictionary<Type, object> instances)
        {
            m_instances = instances;
        }

        /// <summary>The instance registered for T; throws when none was.</summary>
        public T Resolve<T>()
        {
            if (m_instances.TryGetValue(typeof(T), out object instance))
            {
                return (T)instance;
            }
            throw new InvalidOperationException("No instance of " + typeof(T).FullName + " was registered.");
        }
    }
}

namespace Mafi.Collections
{
    public class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}

namespace Mafi.Localization
{
    /// <summary>A text ready to show.</summary>
    public readonly struct LocStrFormatted
    {
        private readonly string m_value;

        public LocStrFormatted(string value)
        {
            m_value = value;
        }

        public string Value => m_value ?? string.Empty;

        public bool IsNotEmpty => Value.Length != 0;
    }

    public static class LocStrExtensions
    {
        /// <summary>The text as it is (the game would look it up in its own translations).</summary>
        public static LocStrFormatted AsLoc(this string text) => new LocStrFormatted(text);
    }

    public static class LocalizationManager
    {
        public static LangInfo CurrentLangInfo { get; } = new LangInfo();
    }

    public sealed class LangInfo
    {
        /// <summary>The game's language tag, e.g. "en", "pt-BR", "zh-Hant"; the host sets it.</summary>
        public string CultureInfoId { get; set; } = "en";
    }
}
