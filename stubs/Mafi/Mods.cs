// Stand-in for the game's Mafi assemblies, written for this project so the mod can build and run
// here without the game. It is not part of the mod. The mod API (IMod and what the game hands a
// mod), the list of loaded mods, and the game speed the native calendar buttons drive.
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi.Core.Game;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Mods
{
    /// <summary>What the game calls on a mod, in this order: the constructor, RegisterPrototypes,
    /// RegisterDependencies, EarlyInit, Initialize; Dispose at the end.</summary>
    public interface IMod
    {
        ModManifest Manifest { get; }
        bool IsUiOnly { get; }
        Option<IConfig> ModConfig { get; set; }
        ModJsonConfig JsonConfig { get; }

        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
        void MigrateJsonConfig(VersionSlim savedVersion, Mafi.Collections.Dict<string, object> savedValues);
        void Dispose();
    }

    /// <summary>A mod's manifest as the host fills it.</summary>
    public sealed class ModManifest
    {
        public string DisplayName { get; set; }
        public string RootDirectoryPath { get; set; }
        public bool IsThirdParty { get; set; }
    }

    public sealed class LoadedModData
    {
        public LoadedModData(ModManifest manifest, IEnumerable<Assembly> assemblies)
        {
            Manifest = manifest;
            Assemblies = assemblies ?? Array.Empty<Assembly>();
        }

        public ModManifest Manifest { get; }
        public IEnumerable<Assembly> Assemblies { get; }
    }

    /// <summary>The mods the host registered, in registration order.</summary>
    public static class ModsLoader
    {
        private static readonly List<LoadedModData> s_mods = new List<LoadedModData>();

        public static IEnumerable<LoadedModData> LoadedAndFailedMods => s_mods.AsReadOnly();

        public static void Register(LoadedModData mod) => s_mods.Add(mod ?? throw new ArgumentNullException(nameof(mod)));

        public static void Clear() => s_mods.Clear();
    }

    public interface IConfig
    {
    }

    public sealed class ModJsonConfig
    {
        public ModJsonConfig(IMod mod)
        {
        }
    }

    /// <summary>A saved config's version (never migrated here).</summary>
    public sealed class VersionSlim
    {
    }
}

namespace Mafi.Core.Prototypes
{
    public sealed class ProtoRegistrator
    {
    }

    public sealed class ProtosDb
    {
    }
}

namespace Mafi.Core.Game
{
    /// <summary>The game's speed, driven by the native calendar buttons.</summary>
    public sealed class GameSpeedController
    {
        public bool IsPaused { get; private set; }

        /// <summary>1 to 4.</summary>
        public int Speed { get; private set; } = 1;

        /// <summary>The pause button: pauses a running game and resumes a paused one.</summary>
        public void RequestPause() => IsPaused = !IsPaused;

        public void SetSpeed(int speed)
        {
            Speed = Math.Max(1, Math.Min(4, speed));
            IsPaused = false;
        }
    }
}
