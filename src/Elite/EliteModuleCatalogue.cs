/*
 * Resolves ship module symbols to definitions read once from an embedded JSON resource, and builds
 * readable labels from them. The case-insensitive dictionary is built lazily on first use of Find,
 * Names or DisplayName.
 */
using System.Text.Json;

namespace VenomAI.Elite;

public sealed record EliteModuleDefinition(string Symbol, string Name, string Category, string Class, string Rating, string Mount, string Guidance);

public static class EliteModuleCatalogue
{
    private static readonly Lazy<Dictionary<string, EliteModuleDefinition>> Definitions = new(() =>
    {
        // A missing resource throws here, on the first catalogue access.
        using var stream = typeof(EliteModuleCatalogue).Assembly.GetManifestResourceStream("VenomAI.Assets.module-catalogue.json") ?? throw new InvalidOperationException("Module catalogue resource is missing.");
        // A null deserialization gives an empty catalogue; duplicate symbols keep their first
        // entry.
        return (JsonSerializer.Deserialize<EliteModuleDefinition[]>(stream) ?? [])
            .GroupBy(module => module.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    });

    /// <summary>
    /// Outer whitespace, then any '$' or ';' at either end, are stripped, so "$Foo;" looks up
    /// "Foo"; blank input gives null.
    /// </summary>
    public static EliteModuleDefinition? Find(string? symbol) => string.IsNullOrWhiteSpace(symbol) ? null : Definitions.Value.GetValueOrDefault(symbol.Trim().Trim('$', ';'));
    public static IEnumerable<string> Names => Definitions.Value.Values.Select(module => module.Name).Distinct(StringComparer.OrdinalIgnoreCase);

    public static string DisplayName(string? symbol, string fallback)
    {
        var module = Find(symbol);
        if (module is null)
            return fallback;

        var type = module.Class + module.Rating;
        var name = string.IsNullOrWhiteSpace(type) ? module.Name : $"{type} {module.Name}";
        // For example, class "3", rating "A", name "X", mount "Fixed" and no guidance give "3A X
        // (Fixed)".
        if (!string.IsNullOrWhiteSpace(module.Guidance) && !name.Contains(module.Guidance, StringComparison.OrdinalIgnoreCase))
            name += $" ({module.Guidance})";
        if (!string.IsNullOrWhiteSpace(module.Mount))
            name += $" ({module.Mount})";
        return name;
    }
}
