/*
 * Checks how ModTranslation loads per-language JSON packs from a mod folder's translations
 * subfolder and serves strings from them. The tests cover choosing a pack from the current culture
 * tag and falling back to English, then to the key itself. They also cover JSON escape decoding
 * and key overrides, including keys inside nested objects. ModTranslation keeps static state and
 * initialises only once. So every test resets its private statics by reflection through
 * FreshProcess and builds a fresh temporary mod folder with ModFolder, deleting it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mafi.Localization;
using SexyCalendar.Example;
using SexyCalendar.Tests;
using Xunit;

namespace SexyCalendar.TranslationTests
{
    /// <summary>
    /// ModTranslation initialises once per process; each test first puts it back to its start
    /// state (as a new process would have it), so the tests hold in any order.
    /// </summary>
    public class TranslationTests
    {
        /// <summary>
        /// Resets both private static fields by name, so a rename in ModTranslation makes GetField
        /// return null and SetValue throw. The dictionary uses ordinal comparison, so keys match by
        /// exact case and bytes.
        /// </summary>
        private static void FreshProcess(string language)
        {
            const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
            typeof(ModTranslation).GetField("s_initialized", Static).SetValue(null, false);
            typeof(ModTranslation).GetField("s_translations", Static).SetValue(null, new Dictionary<string, string>(StringComparer.Ordinal));
            // Sets the game-wide culture tag that ModTranslation reads when choosing a pack.
            LocalizationManager.CurrentLangInfo.CultureInfoId = language;
        }

        /// <summary>A new mod folder holding translations/&lt;name&gt;.json for each pack given.</summary>
        private static string ModFolder(params (string Name, string Json)[] packs)
        {
            // A GUID in "N" format (32 hex digits, no hyphens) keeps each call's folder unique, so
            // tests never share packs.
            string folder = Path.Combine(Path.GetTempPath(), "SexyCalendarTranslations_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "translations"));
            foreach (var pack in packs)
            {
                File.WriteAllText(Path.Combine(folder, "translations", pack.Name + ".json"), pack.Json);
            }
            return folder;
        }

        [Fact]
        public void AGermanPackTranslatesTheSettingsAndDiscoveryWindows()
        {
            FreshProcess("de-DE");
            string folder = ModFolder(("de", @"{
  ""Adaptive Calendar Buttons - Settings"": ""Kalendertasten - Einstellungen"",
  ""Revealable Buttons"": ""Einblendbare Tasten"",
  ""Refresh"": ""Aktualisieren"",
  ""Name: {0}"": ""Bezeichnung: {0}""
}"));
            var host = new GameHost();
            // Loading with this folder makes the host initialise translations from it under de-DE.
            host.Load(folder);
            host.Frames(5);

            Player.Click(Player.Gear(host));
            var settings = Player.Texts(host.UiRoot.RootElement).ToList();
            Assert.Contains("Kalendertasten - Einstellungen", settings);
            Assert.Contains("Einblendbare Tasten", settings);
            Assert.Contains("Aktualisieren", settings);
            Assert.DoesNotContain("Adaptive Calendar Buttons - Settings", settings);
            // Strings missing from the pack stay in English.
            Assert.Contains("Enable revealable calendar buttons", settings);
            Assert.Contains("Reset to defaults", settings);

            // Button 2 on the gear opens the discovery window.
            Player.PointerUp(Player.Gear(host), 2);
            var discovery = Player.Texts(host.UiRoot.RootElement).ToList();
            // The pack's format string is filled after translation, so {0} becomes the unchanged
            // mod name.
            Assert.Contains("Bezeichnung: Adaptive Calendar Buttons", discovery);
            Assert.DoesNotContain(discovery, t => t.StartsWith("Name: "));
            host.Unload();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void EscapesAreDecodedAndALaterDuplicateKeyWins()
        {
            FreshProcess("de");
            string folder = ModFolder(("de", @"{
  ""Say \""hi\"""": ""Sag \""hallo\"""",
  ""Lines"": ""eins\nzwei\tdrei"",
  ""Path"": ""C:\\new\\table"",
  ""Refresh"": ""Erst"",
  ""nested"": { ""Refresh"": ""Zuletzt"" }
}"));
            // Called directly without a host: Initialize reads the pack, and Get looks keys up.
            ModTranslation.Initialize(folder);
            Assert.Equal("Sag \"hallo\"", ModTranslation.Get("Say \"hi\""));
            Assert.Equal("eins\nzwei\tdrei", ModTranslation.Get("Lines"));
            Assert.Equal(@"C:\new\table", ModTranslation.Get("Path"));
            // The nested object's Refresh is read too, and being later it replaces "Erst".
            Assert.Equal("Zuletzt", ModTranslation.Get("Refresh"));
            // A key absent from the pack returns itself.
            Assert.Equal("Close", ModTranslation.Get("Close"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void TheLanguageTagPicksThePackWithEnglishAsFallback()
        {
            string folder = ModFolder(
                ("zh-Hant", @"{ ""Refresh"": ""重新整理"" }"),
                ("zh", @"{ ""Refresh"": ""刷新"" }"),
                ("pt", @"{ ""Refresh"": ""Atualizar"" }"),
                ("en", @"{ ""Refresh"": ""Rescan"" }"));
            string emptyFolder = ModFolder();
            string RefreshIn(string language, string modFolder)
            {
                FreshProcess(language);
                ModTranslation.Initialize(modFolder);
                return ModTranslation.Get("Refresh");
            }

            // A full tag picks the pack named by its first two subtags: zh-Hant-TW → zh-Hant.
            Assert.Equal("重新整理", RefreshIn("zh-Hant-TW", folder));
            // With no zh-Hans pack, the primary subtag zh is used.
            Assert.Equal("刷新", RefreshIn("zh-Hans", folder));
            Assert.Equal("Atualizar", RefreshIn("pt-BR", folder));
            // No fr pack exists, so fr-FR and the unknown tag "x" both fall back to en.
            Assert.Equal("Rescan", RefreshIn("fr-FR", folder));
            Assert.Equal("Rescan", RefreshIn("x", folder));
            // With no packs at all, not even en, Get returns the key itself.
            Assert.Equal("Refresh", RefreshIn("pt-BR", emptyFolder));

            // Once initialised, a later call (another language, another folder) changes nothing.
            FreshProcess("pt-BR");
            ModTranslation.Initialize(folder);
            // The culture change and the second Initialize come after initialisation, so the pt
            // pack loaded first stays in use.
            LocalizationManager.CurrentLangInfo.CultureInfoId = "zh-Hant";
            ModTranslation.Initialize(folder);
            Assert.Equal("Atualizar", ModTranslation.Get("Refresh"));
            Directory.Delete(folder, true);
            Directory.Delete(emptyFolder, true);
        }
    }
}
