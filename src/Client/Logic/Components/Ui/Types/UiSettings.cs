/*
 * UiSettings has no members. UiSettingsChanged carries a type and value pair, and JSON writing
 * leaves out either field while it holds its default of 0 or false.
 */
using System;
using System.Text.Json.Serialization;
namespace Shared.Client.Logic.Components.Ui.Types;

public class UiSettings
{
}

public class UiSettingsChanged
{
    [JsonPropertyName("type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Type;
    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Value;
}
