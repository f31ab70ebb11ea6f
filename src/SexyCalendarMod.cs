/*
 * Game-facing mod entry point, built from the mod's manifest. It reports itself UI-only and has no
 * config. During prototype registration it only loads translations from the mod's root folder.
 * Initialize resolves the HUD controller and root escape manager and passes them to the calendar
 * controller, and Dispose shuts that controller down.
 */
using System;
using Mafi;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using Mafi.Unity.Ui.Hud;

namespace SexyCalendar
{
    /// <summary>
    /// UI-only mod entry point for calendar discovery and settings controls.
    /// </summary>
    public sealed class SexyCalendarMod : IMod
    {
        public ModManifest Manifest { get; }
        public bool IsUiOnly { get { return true; } }
        public Option<IConfig> ModConfig { get; set; }
        public ModJsonConfig JsonConfig { get; }

        public SexyCalendarMod(ModManifest manifest)
        {
            Manifest = manifest ?? throw new ArgumentNullException("manifest");
            ModConfig = Option<IConfig>.None;
            JsonConfig = new ModJsonConfig(this);
        }

        /// <summary>
        /// No prototypes are registered here. This hook only loads the language pack, and
        /// ModTranslation ignores any repeat call.
        /// </summary>
        public void RegisterPrototypes(ProtoRegistrator registrator) { ModTranslation.Initialize(Manifest.RootDirectoryPath); }
        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded) { }

        public void EarlyInit(DependencyResolver resolver)
        {
            Log.Info("Sexy Calendar discovery foundation initialized.");
        }

        public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
        {
            try
            {
                SexyCalendarController.Initialize(
                    resolver.Resolve<HudController>(),
                    resolver.Resolve<IRootEscapeManager>());
            }
            catch (Exception ex)
            {
                // Failures while resolving services or setting up the controller are logged by
                // message only and are not rethrown.
                Log.Warning(string.Format("Sexy Calendar could not initialize: {0}", ex.Message));
            }
        }

        public void MigrateJsonConfig(
            VersionSlim savedVersion,
            Mafi.Collections.Dict<string, object> savedValues) { }

        public void Dispose()
        {
            SexyCalendarController.Shutdown();
        }
    }
}
