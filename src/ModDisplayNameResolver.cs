/*
 * Builds, once, a lookup from each assembly of a loaded or failed third-party mod to that mod's
 * trimmed manifest display name, and answers lookups from it. Clear empties the table and lets
 * Initialize rebuild it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Core.Mods;

namespace SexyCalendar
{
    /// <summary>
    /// Maps third-party mod assemblies to the human display name from their mod manifest.
    /// </summary>
    internal static class ModDisplayNameResolver
    {
        private static readonly Dictionary<Assembly, string> s_names = new Dictionary<Assembly, string>();
        private static bool s_initialized;

        internal static void Initialize()
        {
            if (s_initialized) { return; }
            // The flag is set before the scan. If the scan throws, the table is emptied but stays
            // marked initialized, so TryGet fails for every assembly until Clear is called.
            s_initialized = true;
            try
            {
                foreach (LoadedModData loaded in ModsLoader.LoadedAndFailedMods)
                {
                    ModManifest manifest = loaded.Manifest;
                    if (manifest == null || !manifest.IsThirdParty ||
                        string.IsNullOrWhiteSpace(manifest.DisplayName)) { continue; }
                    foreach (Assembly assembly in loaded.Assemblies)
                    {
                        // When two mods list the same assembly, the first mod enumerated keeps it.
                        if (assembly != null && !s_names.ContainsKey(assembly))
                        { s_names.Add(assembly, manifest.DisplayName.Trim()); }
                    }
                }
            }
            catch { s_names.Clear(); }
        }

        internal static bool TryGet(Assembly assembly, out string displayName)
        {
            displayName = null;
            return assembly != null && s_names.TryGetValue(assembly, out displayName) &&
                   !string.IsNullOrWhiteSpace(displayName);
        }

        internal static void Clear() { s_names.Clear(); s_initialized = false; }
    }
}
