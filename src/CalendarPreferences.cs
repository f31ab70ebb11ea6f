/*
 * Loads, holds and saves global calendar settings and per-icon records as JSON in PlayerPrefs
 * under one key. Initialize reads once and keeps defaults on a missing, unsupported or broken
 * payload; setters and CaptureEntries change in-memory state and call MarkDirty, which starts a
 * countdown that Tick runs down before SaveNow writes. s_records maps stable ids to records and
 * s_order keeps their order, and the two are changed together. Shutdown flushes pending changes
 * and clears state only when that succeeds, so Initialize can load again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Mafi;
using UnityEngine;

namespace SexyCalendar
{
    /// <summary>
    /// Global collapse preference shared by all recognized calendar overlays.
    /// </summary>
    internal static class CalendarPreferences
    {
        /// <summary>
        /// Single PlayerPrefs key for the whole JSON payload.
        /// </summary>
        private const string StorageKey = "ralsaVik.AdaptiveCalendarUi.GlobalSettings.v1";
        /// <summary>
        /// Dirty Ticks to wait before saving, so a burst of changes is written once.
        /// </summary>
        private const int SaveDelayFrames = 30;

        /// <summary>
        /// Records by stable id, compared ordinally so case matters.
        /// </summary>
        private static readonly Dictionary<string, CalendarPreferenceRecord> s_records =
            new Dictionary<string, CalendarPreferenceRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Order of the ids held in s_records.
        /// </summary>
        private static readonly List<string> s_order = new List<string>();

        private static bool s_initialized;
        private static bool s_dirty;
        private static int s_saveFramesRemaining;
        /// <summary>
        /// Minimum as well as default settings window height; smaller stored or requested heights
        /// are raised to it.
        /// </summary>
        internal const float DefaultSettingsWindowHeight = 572f;

        internal static bool CollapseFeatureEnabled { get; private set; }
        internal static bool HoverRevealEnabled { get; private set; }
        internal static bool ExpandLeft { get; private set; }
        internal static string RevealedIconColorHex { get; private set; }

        internal static Color RevealedIconColor
        {
            get { return CalendarIconColors.ParseOrDefault(RevealedIconColorHex); }
        }
        internal static float SettingsWindowHeight { get; private set; }

        /// <summary>
        /// Runs once until Shutdown; defaults are set first, so a missing key leaves them in place.
        /// </summary>
        internal static void Initialize()
        {
            if (s_initialized)
            {
                return;
            }

            ResetRuntimeState();
            s_initialized = true;

            string payload = PlayerPrefs.GetString(StorageKey, string.Empty);
            if (string.IsNullOrWhiteSpace(payload))
            {
                return;
            }

            try
            {
                CalendarPreferenceFile file;
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(payload)))
                    file = CreateSerializer().ReadObject(stream) as CalendarPreferenceFile;

                // Versions 1 to 4 are read; anything else keeps defaults, and s_initialized stays
                // true so later changes can still be saved over the payload.
                if (file == null || (file.Version != 1 && file.Version != 2 && file.Version != 3 && file.Version != 4))
                {
                    Log.Warning("Sexy Calendar ignored an unsupported global settings file.");
                    return;
                }

                CollapseFeatureEnabled = file.CollapseFeatureEnabled;
                HoverRevealEnabled = file.HoverRevealEnabled;
                RevealedIconColorHex = CalendarIconColors.NormalizeHex(file.RevealedIconColorHex);
                // Data before version 2 has no direction and defaults to left.
                ExpandLeft = file.Version >= 2 ? file.ExpandLeft : true;
                // Example: 400 is raised to 572, 800 stays, and 0, which is also what an omitted
                // member reads back as, NaN or infinity give 572.
                SettingsWindowHeight = IsFinitePositive(file.SettingsWindowHeight)
                    ? Math.Max(DefaultSettingsWindowHeight, file.SettingsWindowHeight)
                    : DefaultSettingsWindowHeight;

                if (file.Entries == null)
                {
                    return;
                }

                foreach (CalendarPreferenceRecord record in file.Entries)
                {
                    // Entries without an id are skipped and, for duplicate ids, the first one
                    // wins.
                    if (record == null || string.IsNullOrWhiteSpace(record.StableId) ||
                        s_records.ContainsKey(record.StableId))
                    {
                        continue;
                    }

                    // Data without ShowWhenExpanded means shown when expanded.
                    if (!record.ShowWhenExpanded.HasValue)
                    {
                        record.ShowWhenExpanded = true;
                    }
                    record.IconColorHex = CalendarIconColors.NormalizeOptionalHex(
                        record.IconColorHex);
                    s_records.Add(record.StableId, record);
                    s_order.Add(record.StableId);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(string.Format("Sexy Calendar ignored invalid global settings: {0}", ex.Message));
                // A partial read is discarded as a whole, leaving defaults.
                ResetRuntimeState();
                s_initialized = true;
            }
        }

        /// <summary>
        /// Example: MarkDirty sets 30; the next 29 Ticks count down to 1, and the 30th reaches 0
        /// and saves. Any further change restarts the count.
        /// </summary>
        internal static void Tick()
        {
            if (!s_dirty)
            {
                return;
            }

            if (--s_saveFramesRemaining > 0)
            {
                return;
            }

            SaveNow();
        }

        /// <summary>
        /// If a pending save fails, state and the initialized flag are kept so nothing held in
        /// memory is lost.
        /// </summary>
        internal static void Shutdown()
        {
            if (s_dirty && !SaveNow())
            {
                return;
            }

            ResetRuntimeState();
            s_initialized = false;
        }

        /// <summary>
        /// False with null for a null, empty or unknown id; a found record is the stored object
        /// itself.
        /// </summary>
        internal static bool TryGet(string stableId, out CalendarPreferenceRecord record)
        {
            record = null;
            return !string.IsNullOrEmpty(stableId) && s_records.TryGetValue(stableId, out record);
        }

        /// <summary>
        /// Returns the index in s_order, -1 for an id not stored, and int.MaxValue for a null or
        /// empty id.
        /// </summary>
        internal static int GetOrder(string stableId)
        {
            return !string.IsNullOrEmpty(stableId) ? s_order.IndexOf(stableId) : int.MaxValue;
        }

        internal static IReadOnlyList<string> EntryIds
        {
            // A copy, so callers cannot change the stored order.
            get { return s_order.ToArray(); }
        }

        /// <summary>
        /// Merges incoming entries into stored records. Blank or repeated ids are dropped, keeping
        /// the first. New ids get records and are appended to the order, known ids get their flags
        /// and normalized colour updated, and stored ids absent from entries stay untouched. A save
        /// is scheduled only when something changed.
        /// </summary>
        internal static void CaptureEntries(IReadOnlyList<CalendarPreferenceValue> entries)
        {
            if (!s_initialized || entries == null)
            {
                return;
            }

            List<CalendarPreferenceValue> incoming = new List<CalendarPreferenceValue>();
            HashSet<string> incomingIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (CalendarPreferenceValue entry in entries)
            {
                if (entry != null && !string.IsNullOrWhiteSpace(entry.StableId) &&
                    incomingIds.Add(entry.StableId))
                {
                    incoming.Add(entry);
                }
            }

            HashSet<string> knownBefore = new HashSet<string>(s_records.Keys, StringComparer.Ordinal);
            bool changed = false;
            foreach (CalendarPreferenceValue value in incoming)
            {
                CalendarPreferenceRecord record;
                if (!s_records.TryGetValue(value.StableId, out record))
                {
                    record = new CalendarPreferenceRecord
                    {
                        StableId = value.StableId,
                        Shown = value.Shown,
                        ShowWhenCollapsed = value.ShowWhenCollapsed,
                        ShowWhenExpanded = value.ShowWhenExpanded,
                        IconColorHex = CalendarIconColors.NormalizeOptionalHex(
                            value.IconColorHex)
                    };
                    s_records.Add(value.StableId, record);
                    changed = true;
                }
                else
                {
                    // A stored null ShowWhenExpanded counts as true, and colours are compared
                    // after normalization, ignoring case.
                    bool recordChanged = record.Shown != value.Shown ||
                                          record.ShowWhenCollapsed != value.ShowWhenCollapsed ||
                                          record.ShowWhenExpanded.GetValueOrDefault(true) != value.ShowWhenExpanded ||
                                          !string.Equals(
                                              record.IconColorHex,
                                              CalendarIconColors.NormalizeOptionalHex(
                                                  value.IconColorHex),
                                              StringComparison.OrdinalIgnoreCase);

                    if (recordChanged)
                    {
                        record.Shown = value.Shown;
                        record.ShowWhenCollapsed = value.ShowWhenCollapsed;
                        record.ShowWhenExpanded = value.ShowWhenExpanded;
                        record.IconColorHex = CalendarIconColors.NormalizeOptionalHex(
                            value.IconColorHex);
                        changed = true;
                    }
                }
            }

            // Preserve manual order positions for durable entries while appending
            // any entry that has not been seen before.
            List<string> reusedIds = incoming
                .Where(entry => knownBefore.Contains(entry.StableId))
                .Select(entry => entry.StableId)
                .ToList();
            // Known ids take their order from entries, but only within the slots they already
            // held. Example: stored A, B, C and entries C, A give reusedIds C, A; slot 0 becomes
            // C, B is skipped, slot 2 becomes A, so the order is C, B, A.
            int reuseIndex = 0;
            for (int i = 0; i < s_order.Count; i++)
            {
                string stableId = s_order[i];
                if (!incomingIds.Contains(stableId) || !knownBefore.Contains(stableId))
                {
                    continue;
                }

                string expected = reusedIds[reuseIndex++];
                if (!string.Equals(stableId, expected, StringComparison.Ordinal))
                {
                    s_order[i] = expected;
                    changed = true;
                }
            }

            // Ids first seen in this call are appended in entries order.
            foreach (CalendarPreferenceValue value in incoming)
            {
                if (!knownBefore.Contains(value.StableId))
                {
                    s_order.Add(value.StableId);
                }
            }

            if (changed)
            {
                MarkDirty();
            }
        }

        internal static void SetCollapseFeatureEnabled(bool enabled)
        {
            if (CollapseFeatureEnabled == enabled)
            {
                return;
            }

            CollapseFeatureEnabled = enabled;
            MarkDirty();
        }

        internal static void SetHoverRevealEnabled(bool enabled)
        {
            if (HoverRevealEnabled == enabled)
            {
                return;
            }

            HoverRevealEnabled = enabled;
            MarkDirty();
        }

        /// <summary>
        /// Horizontal expansion anchor. When true the expanded card grows leftwards
        /// from its collapse anchor; when false it grows rightwards. Defaults to true.
        /// </summary>
        internal static void SetExpandLeft(bool expandLeft)
        {
            if (ExpandLeft == expandLeft)
            {
                return;
            }

            ExpandLeft = expandLeft;
            MarkDirty();
        }

        /// <summary>
        /// Stores the colour as #RRGGBB, so a change only in alpha is not a change.
        /// </summary>
        internal static void SetRevealedIconColor(Color color)
        {
            string hex = CalendarIconColors.ToHex(color);
            if (string.Equals(RevealedIconColorHex, hex, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            RevealedIconColorHex = hex;
            MarkDirty();
        }

        internal static void ResetRevealedIconColor()
        {
            string hex = CalendarIconColors.DefaultRevealedColorHex;
            if (string.Equals(RevealedIconColorHex, hex, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            RevealedIconColorHex = hex;
            MarkDirty();
        }
        /// <summary>
        /// Non-finite or non-positive heights are ignored, others are raised to the default
        /// minimum, and changes under half a unit are not saved.
        /// </summary>
        internal static void SetSettingsWindowHeight(float height)
        {
            if (!IsFinitePositive(height)) { return; }
            height = Math.Max(DefaultSettingsWindowHeight, height);
            if (Math.Abs(SettingsWindowHeight - height) < 0.5f) { return; }
            SettingsWindowHeight = height; MarkDirty();
        }

        /// <summary>
        /// Removes each named id from records and order; unknown, null, empty and repeated ids are
        /// ignored.
        /// </summary>
        internal static void PruneEntries(IEnumerable<string> stableIds)
        {
            if (stableIds == null)
            {
                return;
            }

            bool changed = false;
            foreach (string stableId in stableIds.Distinct(StringComparer.Ordinal))
            {
                if (string.IsNullOrEmpty(stableId))
                {
                    continue;
                }

                if (s_records.Remove(stableId))
                {
                    s_order.Remove(stableId);
                    changed = true;
                }
            }

            if (changed)
            {
                MarkDirty();
            }
        }

        /// <summary>
        /// Before Initialize nothing is marked; each call resets the countdown to the full delay.
        /// </summary>
        private static void MarkDirty()
        {
            if (!s_initialized)
            {
                return;
            }

            s_dirty = true;
            s_saveFramesRemaining = SaveDelayFrames;
        }

        /// <summary>
        /// Writes the ordered records, skipping ids without a record, together with the current
        /// globals, then flushes PlayerPrefs. On failure the data stays dirty and Tick waits 120
        /// Ticks before the next attempt.
        /// </summary>
        private static bool SaveNow()
        {
            try
            {
                CalendarPreferenceFile file = new CalendarPreferenceFile
                {
                    Version = 3,
                    CollapseFeatureEnabled = CollapseFeatureEnabled,
                    HoverRevealEnabled = HoverRevealEnabled,
                    RevealedIconColorHex = RevealedIconColorHex,
                    ExpandLeft = ExpandLeft,
                    SettingsWindowHeight = SettingsWindowHeight,
                    Entries = s_order
                        .Where(id => s_records.ContainsKey(id))
                        .Select(id => s_records[id])
                        .ToList()
                };

                string payload;
                using (MemoryStream stream = new MemoryStream())
                {
                    CreateSerializer().WriteObject(stream, file);
                    payload = Encoding.UTF8.GetString(stream.ToArray());
                }

                PlayerPrefs.SetString(StorageKey, payload);
                PlayerPrefs.Save();
                s_dirty = false;
                return true;
            }
            catch (Exception ex)
            {
                s_saveFramesRemaining = 120;
                Log.Warning(string.Format("Sexy Calendar could not save global settings: {0}", ex.Message));
                return false;
            }
        }

        private static DataContractJsonSerializer CreateSerializer()
        {
            return new DataContractJsonSerializer(typeof(CalendarPreferenceFile));
        }

        /// <summary>
        /// False for NaN, infinities, zero and negatives.
        /// </summary>
        private static bool IsFinitePositive(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        }

        /// <summary>
        /// Defaults: features off, expand left, gold icon colour, minimum window height, no entries
        /// and nothing pending.
        /// </summary>
        private static void ResetRuntimeState()
        {
            s_records.Clear();
            s_order.Clear();
            CollapseFeatureEnabled = false;
            HoverRevealEnabled = false;
            ExpandLeft = true;
            RevealedIconColorHex = CalendarIconColors.DefaultRevealedColorHex;
            SettingsWindowHeight = DefaultSettingsWindowHeight;
            s_dirty = false;
            s_saveFramesRemaining = 0;
        }

        /// <summary>
        /// JSON shape of the stored payload; members with EmitDefaultValue false are left out when
        /// false, zero or null and read back as those defaults.
        /// </summary>
        [DataContract]
        private sealed class CalendarPreferenceFile
        {
            [DataMember(Order = 1)]
            public int Version;

            [DataMember(Order = 2)]
            public bool CollapseFeatureEnabled;

            [DataMember(Order = 3)]
            public bool ExpandLeft;

            [DataMember(Order = 4)]
            public List<CalendarPreferenceRecord> Entries;

            [DataMember(Order = 5, EmitDefaultValue = false)]
            public float SettingsWindowHeight;

            [DataMember(Order = 6, EmitDefaultValue = false)]
            public bool HoverRevealEnabled;

            [DataMember(Order = 7, EmitDefaultValue = false)]
            public string RevealedIconColorHex;
        }
    }
}
