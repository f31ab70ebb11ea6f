/*
 * Two shapes of one per-icon preference: CalendarPreferenceValue, whose ShowWhenExpanded is always
 * a value, and the serialized CalendarPreferenceRecord, where ShowWhenExpanded and IconColorHex
 * are nullable and left out of JSON when unset.
 */
using System.Runtime.Serialization;

namespace SexyCalendar;

internal sealed class CalendarPreferenceValue
{
    internal string StableId { get; set; }
    internal bool Shown { get; set; }
    internal bool ShowWhenCollapsed { get; set; }
    internal bool ShowWhenExpanded { get; set; }
    /// <summary>Optional user colour for this icon. Null follows the widget theme.</summary>
    internal string? IconColorHex { get; set; }
}

[DataContract]
internal sealed class CalendarPreferenceRecord
{
    [DataMember(Order = 1)]
    public string? StableId;

    [DataMember(Order = 2)]
    public bool Shown;

    [DataMember(Order = 3)]
    public bool ShowWhenCollapsed;

    /// <summary>
    /// Loading fills a missing value with true.
    /// </summary>
    [DataMember(Order = 4, EmitDefaultValue = false)]
    public bool? ShowWhenExpanded;

    [DataMember(Order = 5, EmitDefaultValue = false)]
    public string? IconColorHex;
}
