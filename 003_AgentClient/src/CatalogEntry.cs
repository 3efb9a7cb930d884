/*
 * Defines the JSON shape of one catalog record as read from and written to the catalog file and
 * the catalog service response. Each property maps to a snake_case key. DriverCatalog filters
 * these records by Field, Manufacturer and Model and orders them by Priority.
 */
using System.Text.Json.Serialization;
using App.Strings;

namespace Agent.Client;

public class CatalogEntry
{
    [JsonPropertyName("oid")]
    public string Oid { get; set; } = StringTable.GetString14();

    [JsonPropertyName("name")]
    public string Name { get; set; } = StringTable.GetString14();

    [JsonPropertyName("category")]
    public string Category { get; set; } = StringTable.GetString14();

    /// <summary>
    /// The default is the same value the catalog finders accept as a match for any manufacturer.
    /// </summary>
    [JsonPropertyName("manufacturer")]
    public string Manufacturer { get; set; } = StringTable.GetString19();

    [JsonPropertyName("model")]
    public string? Model { get; set; } = null;

    [JsonPropertyName("field")]
    public string? Field { get; set; } = null;

    /// <summary>
    /// A missing priority sorts as 10 in both finders, so it ranks after any explicit value below
    /// 10.
    /// </summary>
    [JsonPropertyName("priority")]
    public int? Priority { get; set; } = null;

    [JsonPropertyName("formula")]
    public string? Formula { get; set; } = null;

    [JsonPropertyName("walk_tree")]
    public string? WalkTree { get; set; } = null;
}
