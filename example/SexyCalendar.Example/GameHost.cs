using System;
using System.IO;
using System.Reflection;
using Mafi;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace SexyCalendar.Example
{
    /// <summary>
    /// Does the game's part and no more: makes the screen, the HUD with its native calendar, the
    /// escape manager and the resolver; registers and loads the mod as the game does; steps frames.
    /// </summary>
    public sealed class GameHost
    {
        public const string ModDisplayName = "Adaptive Calendar Buttons";

        private readonly DependencyResolverBuilder m_dependencies = new DependencyResolverBuilder();

        /// <summary>freshEngine: start from frame 0 with no behaviours, PlayerPrefs or registered mods.</summary>
        public GameHost(bool freshEngine = true)
        {
            if (freshEngine)
            {
                EngineLoop.Reset();
                ModsLoader.Clear();
            }

            UiRoot = new UiRoot(1920f, 1080f);
            Hud = new HudController(UiRoot);
            EscapeManager = new RootEscapeManager();
            m_dependencies.RegisterInstance(Hud);
            m_dependencies.RegisterInstance<IRootEscapeManager>(EscapeManager);
            Resolver = m_dependencies.BuildResolver();

            // The game keeps its calendar private; the host reads it the way the mod does.
            Calendar = (CalendarControlsHud)typeof(HudController)
                .GetField("m_calendarControls", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Hud);
            SpeedRow = ((PanelBottom)Calendar[0]).Body;
            DateRow = ((PanelBottom)Calendar[1]).Body;
        }

        public UiRoot UiRoot { get; }
        public HudController Hud { get; }
        public RootEscapeManager EscapeManager { get; }
        public DependencyResolver Resolver { get; }
        public SexyCalendarMod Mod { get; private set; }

        /// <summary>The native calendar, its speed row (child 0's Body) and its date row (child 1's Body).</summary>
        public CalendarControlsHud Calendar { get; }
        public Row SpeedRow { get; }
        public Row DateRow { get; }

        /// <summary>Another (third-party) mod, registered before Load as the game lists it.</summary>
        public void RegisterMod(string displayName, Assembly assembly, string rootFolder = null)
        {
            var manifest = new ModManifest { DisplayName = displayName, RootDirectoryPath = rootFolder, IsThirdParty = true };
            ModsLoader.Register(new LoadedModData(manifest, new[] { assembly }));
        }

        /// <summary>
        /// Registers the mod (its folder: modFolder, else the folder of its assembly) and calls it
        /// as the game does: constructor, RegisterPrototypes, RegisterDependencies, EarlyInit,
        /// Initialize(resolver, false).
        /// </summary>
        public void Load(string modFolder = null)
        {
            Assembly assembly = typeof(SexyCalendarMod).Assembly;
            var manifest = new ModManifest
            {
                DisplayName = ModDisplayName,
                RootDirectoryPath = modFolder ?? Path.GetDirectoryName(assembly.Location),
                IsThirdParty = true,
            };
            ModsLoader.Register(new LoadedModData(manifest, new[] { assembly }));

            Mod = new SexyCalendarMod(manifest);
            Mod.RegisterPrototypes(new ProtoRegistrator());
            Mod.RegisterDependencies(m_dependencies, new ProtosDb(), false);
            Mod.EarlyInit(Resolver);
            Mod.Initialize(Resolver, false);
        }

        public void Frames(int count, float deltaSeconds = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Step(deltaSeconds);
            }
        }

        /// <summary>The Escape key: true when a window's handler used it.</summary>
        public bool PressEscape() => EscapeManager.HandleEscapeKey();

        public void Unload()
        {
            Mod?.Dispose();
            Mod = null;
        }
    }
}
