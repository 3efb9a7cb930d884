/*
 * Keeps a list of catalog entries in a JSON file under the common application-data folder, caches
 * it in memory and answers ranked lookups by field, manufacturer and model. GetCatalog tries the
 * cache, then the file, then a built-in fallback list. RefreshCatalogAsync downloads a new list,
 * overwrites the file and replaces the cache. Both finders call GetCatalog, normalize the
 * requested model, filter, then sort by how well the model matches and then by priority.
 * ClassifyModel maps a free-form model string to a manufacturer-like key and does not read the
 * catalog.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Text.Json;
using App.Strings;

namespace Agent.Client;

public static class DriverCatalog
{
    /// <summary>
    /// Computed once, under the same application-data subfolder that SettingsStore uses for its
    /// ConfigDir.
    /// </summary>
    private static readonly string CatalogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        StringTable.GetString0(), StringTable.GetString86());

    /// <summary>
    /// Shared by every caller in the process; only a successful file read or a successful refresh
    /// sets it.
    /// </summary>
    private static List<CatalogEntry>? _cache;

    public static List<CatalogEntry> GetCatalog()
    {
        if (_cache != null) return _cache;
        // The fallback list is built fresh on each call and never cached, so the file is checked
        // again on the next call.
        if (!File.Exists(CatalogPath))
            return LoadFallback();
        try
        {
            var json = File.ReadAllText(CatalogPath);
            _cache = JsonSerializer.Deserialize<List<CatalogEntry>>(json);
            // Deserialize returns null for a JSON null; the fallback is then used and the cache
            // stays null.
            return _cache ?? LoadFallback();
        }
        catch
        {
            // A malformed or unreadable file also falls back, leaving the cache unchanged.
            return LoadFallback();
        }
    }

    public static async Task<bool> RefreshCatalogAsync(string apiUrl, string apiKey)
    {
        try
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(10);
            // The stored key may be wrapped in machine-scoped protection, so it is unwrapped
            // before being sent as a header.
            http.DefaultRequestHeaders.Add(StringTable.GetString13(), SettingsStore.UnprotectSecret(apiKey));
            var resp = await http.GetAsync(apiUrl.TrimEnd('/') + StringTable.GetString293());
            if (!resp.IsSuccessStatusCode) return false;
            var data = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // The list is read from one named property of the response object; a missing property
            // throws and the catch turns that into false.
            var items = JsonSerializer.Deserialize<List<CatalogEntry>>(data.GetProperty(StringTable.GetString294()));
            // An empty or null list is refused, so the saved file and the cache stay as they were.
            if (items == null || items.Count == 0) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(CatalogPath)!);
            File.WriteAllText(CatalogPath, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
            _cache = items;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static List<CatalogEntry> FindDriversByVendor(string field, string vendor, string? model = null)
    {
        var catalog = GetCatalog();
        var vendorLower = vendor.ToLower();
        var resolvedModel = NormalizeModel(model);
        // Two specific vendor values are treated as interchangeable: asking for either one also
        // matches entries of the other; any other vendor has no alternate.
        var altVendor = vendorLower == StringTable.GetString20() ? StringTable.GetString21() : vendorLower == StringTable.GetString21() ? StringTable.GetString20() : null;

        // Entries must match the field exactly and either the wildcard manufacturer, the
        // lower-cased vendor or its alternate. Rank 0 is an exact model match, rank 1 a generic
        // model from the requested vendor, rank 2 anything else; priority breaks ties. Example: an
        // exact-model entry with priority 5 sorts ahead of a generic entry with priority 1. When
        // no model is given, entries with a null Model also land in rank 0.
        return catalog
            .Where(e => e.Field == field && (e.Manufacturer == StringTable.GetString19() || e.Manufacturer == vendorLower || (altVendor != null && e.Manufacturer == altVendor)))
            .Where(e => string.IsNullOrEmpty(e.Model) || e.Model == StringTable.GetString19() || e.Model == resolvedModel || resolvedModel == null)
            .OrderBy(e => e.Model == resolvedModel ? 0 : (e.Model == StringTable.GetString19() || string.IsNullOrEmpty(e.Model)) && e.Manufacturer == vendorLower ? 1 : 2)
            .ThenBy(e => e.Priority ?? 10)
            .ToList();
    }

    public static List<CatalogEntry> FindDriversByFormula(string field, string vendor, string? model = null)
    {
        var catalog = GetCatalog();
        var vendorLower = vendor.ToLower();
        var resolvedModel = NormalizeModel(model);
        // Only entries with a formula whose Oid starts with one fixed prefix qualify, and no
        // alternate vendor is considered. Ordering has just two ranks: exact model match, then
        // everything else by priority.
        return catalog
            .Where(e => e.Field == field && e.Formula != null && (e.Oid?.StartsWith(StringTable.GetString179()) ?? false))
            .Where(e => e.Manufacturer == StringTable.GetString19() || e.Manufacturer == vendorLower)
            .Where(e => string.IsNullOrEmpty(e.Model) || e.Model == StringTable.GetString19() || e.Model == resolvedModel || resolvedModel == null)
            .OrderBy(e => e.Model == resolvedModel ? 0 : 1)
            .ThenBy(e => e.Priority ?? 10)
            .ToList();
    }

    /// <summary>
    /// Upper-cases the model, replaces a fixed set of substrings, trims, splits on single spaces,
    /// drops version-like tokens and rejoins the rest. Null or empty input returns null, which the
    /// finders read as "any model".
    /// </summary>
    private static string? NormalizeModel(string? model)
    {
        if (string.IsNullOrEmpty(model)) return null;
        var words = model.ToUpper()
            .Replace(StringTable.GetString22(), StringTable.GetString14())
            .Replace(StringTable.GetString23(), StringTable.GetString14())
            .Replace(StringTable.GetString24(), StringTable.GetString14())
            .Replace(StringTable.GetString25(), StringTable.GetString14())
            .Replace(StringTable.GetString26(), StringTable.GetString14())
            .Replace(StringTable.GetString27(), StringTable.GetString14())
            .Replace(StringTable.GetString28(), StringTable.GetString14())
            .Replace(StringTable.GetString29(), StringTable.GetString14())
            .Replace(StringTable.GetString30(), StringTable.GetString14())
            .Trim()
            .Split(' ', StringSplitOptions.None)
            .Where(IsNotVersionToken)
            .ToArray();
        return string.Join(StringTable.GetString31(), words).Trim();
    }

    private static bool IsNotVersionToken(string word)
    {
        // A token is dropped only if it starts with a digit and contains a dot: "1.2" goes, "V1.2"
        // and "X10" stay. An empty token from repeated spaces returns true before word[0] is read.
        return !word.Contains('.') || !char.IsDigit(word[0]);
    }

    /// <summary>
    /// Checks the lower-cased model against substrings in a fixed order and returns on the first
    /// hit, so earlier rules win when a string matches several. A regular expression is tried after
    /// the plain substring rules for one key. With no match, or empty input, it returns the same
    /// value the finders treat as the wildcard manufacturer.
    /// </summary>
    public static string ClassifyModel(string model)
    {
        if (string.IsNullOrEmpty(model)) return StringTable.GetString19();
        var m = model.ToLower();
        if (m.Contains(StringTable.GetString32()) || m.Contains(StringTable.GetString33()) || m.Contains(StringTable.GetString34())) return StringTable.GetString32();
        if (m.Contains(StringTable.GetString20()) || m.Contains(StringTable.GetString35())) return StringTable.GetString20();
        if (m.Contains(StringTable.GetString21()) || m.Contains(StringTable.GetString36())) return StringTable.GetString21();
        if (m.Contains(StringTable.GetString37()) || m.Contains(StringTable.GetString38()) || m.Contains(StringTable.GetString39()) || m.Contains(StringTable.GetString40()) || m.Contains(StringTable.GetString41())) return StringTable.GetString20();
        if (System.Text.RegularExpressions.Regex.IsMatch(m, StringTable.GetString42())) return StringTable.GetString20();
        if (m.Contains(StringTable.GetString43()) || m.Contains(StringTable.GetString44())) return StringTable.GetString43();
        if (m.Contains(StringTable.GetString45()) || m.Contains(StringTable.GetString46()) || m.Contains(StringTable.GetString47())) return StringTable.GetString48();
        if (m.Contains(StringTable.GetString49())) return StringTable.GetString49();
        if (m.Contains(StringTable.GetString50()) || m.Contains(StringTable.GetString51())) return StringTable.GetString50();
        if (m.Contains(StringTable.GetString52())) return StringTable.GetString52();
        return StringTable.GetString19();
    }

    /// <summary>
    /// Thirteen built-in entries used when the catalog file is missing or unusable: one entry with
    /// the wildcard manufacturer at priority 10, the rest split between the two interchangeable
    /// vendors at priority 1 or 2.
    /// </summary>
    private static List<CatalogEntry> LoadFallback()
    {
        return new List<CatalogEntry>
        {
            new() { Oid = StringTable.GetString53(), Name = StringTable.GetString54(), Field = StringTable.GetString55(), Manufacturer = StringTable.GetString19(), Priority = 10 },
            new() { Oid = StringTable.GetString56(), Name = StringTable.GetString57(), Field = StringTable.GetString55(), Manufacturer = StringTable.GetString32(), Priority = 1 },
            new() { Oid = StringTable.GetString58(), Name = StringTable.GetString59(), Field = StringTable.GetString60(), Manufacturer = StringTable.GetString32(), Priority = 1 },
            new() { Oid = StringTable.GetString61(), Name = StringTable.GetString62(), Field = StringTable.GetString63(), Manufacturer = StringTable.GetString32(), Priority = 1 },
            new() { Oid = StringTable.GetString64(), Name = StringTable.GetString65(), Field = StringTable.GetString66(), Manufacturer = StringTable.GetString32(), Priority = 2 },
            new() { Oid = StringTable.GetString67(), Name = StringTable.GetString68(), Field = StringTable.GetString69(), Manufacturer = StringTable.GetString32(), Priority = 2 },
            new() { Oid = StringTable.GetString70(), Name = StringTable.GetString71(), Field = StringTable.GetString72(), Manufacturer = StringTable.GetString32(), Priority = 2 },
            new() { Oid = StringTable.GetString73(), Name = StringTable.GetString74(), Field = StringTable.GetString75(), Manufacturer = StringTable.GetString32(), Priority = 2 },
            new() { Oid = StringTable.GetString76(), Name = StringTable.GetString77(), Field = StringTable.GetString55(), Manufacturer = StringTable.GetString21(), Priority = 1 },
            new() { Oid = StringTable.GetString78(), Name = StringTable.GetString79(), Field = StringTable.GetString60(), Manufacturer = StringTable.GetString21(), Priority = 1 },
            new() { Oid = StringTable.GetString80(), Name = StringTable.GetString81(), Field = StringTable.GetString63(), Manufacturer = StringTable.GetString21(), Priority = 1 },
            new() { Oid = StringTable.GetString82(), Name = StringTable.GetString83(), Field = StringTable.GetString60(), Manufacturer = StringTable.GetString21(), Priority = 2 },
            new() { Oid = StringTable.GetString84(), Name = StringTable.GetString85(), Field = StringTable.GetString63(), Manufacturer = StringTable.GetString21(), Priority = 2 },
        };
    }
}
