/*
 * Answers questions about where to find a module, or where to buy or sell a commodity, near the
 * player's current system by querying EDCAS over HTTP. Each lookup first checks for a location,
 * calls the caller's announce callback before the request, then parses the JSON reply and turns
 * the first or best entries into a spoken-style sentence. The Property, Text, Number and Integer
 * helpers read fields without throwing on missing or wrongly typed values. Network, timeout and
 * JSON failures each map to a fixed reply instead of propagating, and both lookups share one
 * HttpClient that Dispose releases.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VenomAI.Services;

/// <summary>Looks up stock through EDCAS's ED Cartographer nearest-outfitting API.</summary>
public sealed class EdcasOutfittingService : IDisposable
{
    private const string NearestModuleEndpoint = "https://edcas.de/fns/nearest_outfitting2741851824931461006";
    private const string CommodityEndpoint = "https://edcas.de/api/v1/nearest-commodity";
    /// <summary>
    /// A timeout surfaces as TaskCanceledException, which both lookups catch and turn into a
    /// timed-out reply.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(12) };

    public async Task<string> FindAsync(ModuleSearchQuery query,
        VenomAI.Elite.EliteLocation? currentLocation, Func<Task> announceExternalLookup)
    {
        if (currentLocation is null) return "I need your current star system from Elite's journal before I can search for nearby module stock.";
        // An exact module symbol needs both size and class, so the lookup stops before any network
        // call when either one is missing.
        if (query.Size is null || query.Class is null) return $"I couldn't identify an exact {query.DisplayName} specification. Tell me its slot size and rating, for example, '5A {query.DisplayName}'.";

        try
        {
            // Runs before the request so the caller can announce the outside lookup before waiting
            // on it.
            await announceExternalLookup();
            // The request body carries the module symbol built from the query and the current
            // system name as the reference point.
            var payload = JsonSerializer.Serialize(new { Outfitting = query.ToSymbol(), ReferenceSystem = currentLocation.SystemName });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(NearestModuleEndpoint, content);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync();
            using var document = await JsonDocument.ParseAsync(stream);
            // The reply may be a bare array or an object with a data array; any other shape yields
            // a default element, which fails the array check below.
            var data = document.RootElement.ValueKind == JsonValueKind.Array ? document.RootElement : Property(document.RootElement, "data");
            if (data.ValueKind != JsonValueKind.Array || data.GetArrayLength() == 0)
                return $"I couldn't find {query.Size}{query.Rating} {query.DisplayName} in your recorded station data or EDCAS's reported listings.";

            // Only the first entry is reported, taken as the nearest source.
            var nearest = data[0];
            var station = Text(nearest, "station_name") ?? "an unlisted station";
            var system = Text(nearest, "system_name") ?? "an unlisted system";
            // Distance and cost add text only when present as numbers, and cost must also fit a
            // whole 64-bit value; N0 groups thousands, so 1234567 reads as 1,234,567 in cultures
            // that use commas.
            var distance = Number(nearest, "distance_ly") is { } ly ? $", about {ly:0.0} light-years away" : "";
            var price = Integer(nearest, "cost") is { } cost ? $" The reported price is {cost:N0} credits." : "";
            return $"The nearest reported source for {query.Size}{query.Rating} {query.DisplayName} is {station} in {system}{distance}.{price} EDCAS listings are community-reported and can be out of date.";
        }
        catch (HttpRequestException) { return "I couldn't reach EDCAS to check module stock. Your recorded station data had no matching listing."; }
        catch (TaskCanceledException) { return "The EDCAS module lookup timed out. Your recorded station data had no matching listing; try again in a moment."; }
        catch (JsonException) { return "EDCAS returned an unexpected module-search response. Your recorded station data had no matching listing."; }
    }

    public async Task<string> FindCommodityAsync(string commodity, bool isBuying,
        VenomAI.Elite.EliteLocation? currentLocation, Func<Task> announceExternalLookup)
    {
        if (currentLocation is null) return "I need your current star system from Elite's journal before I can search EDCAS for commodity markets.";
        try
        {
            await announceExternalLookup();
            // Commodity and system names are escaped because they can contain spaces and reserved
            // characters, and at most 20 results are requested.
            var endpoint = $"{CommodityEndpoint}?commodity={Uri.EscapeDataString(commodity)}&reference_system={Uri.EscapeDataString(currentLocation.SystemName)}&limit=20";
            using var response = await _http.GetAsync(endpoint);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync();
            using var document = await JsonDocument.ParseAsync(stream);
            var data = document.RootElement.ValueKind == JsonValueKind.Array ? document.RootElement : Property(document.RootElement, "data");
            if (data.ValueKind != JsonValueKind.Array) return $"EDCAS didn't return a usable market list for {commodity}. I couldn't find a matching record in your saved visits either.";
            // Buying needs a positive buy price and positive stock, while selling needs only a
            // positive sell price; a missing field fails because null never matches > 0.
            var listings = data.EnumerateArray()
                .Where(item => isBuying
                    ? Integer(item, "buy_price") is > 0 && Integer(item, "stock") is > 0
                    : Integer(item, "sell_price") is > 0)
                .OrderBy(item => isBuying ? Integer(item, "buy_price").GetValueOrDefault(long.MaxValue) : -Integer(item, "sell_price").GetValueOrDefault())
                .Take(3)
                .ToList();
            if (listings.Count == 0) return $"I couldn't find any {(isBuying ? "reported stock to buy" : "reported sale prices")} for {commodity} in your saved station data or EDCAS.";

            string Describe(JsonElement item, int index)
            {
                var station = Text(item, "station_name") ?? "an unlisted station";
                var system = Text(item, "system_name") ?? "an unlisted system";
                var distance = Number(item, "distance_ly") is { } ly ? $", {ly:0.0} light-years away" : "";
                var price = isBuying ? Integer(item, "buy_price") : Integer(item, "sell_price");
                // When buying, the reported tonnage is added; when selling, a caution about
                // unreported demand is added instead.
                var stock = isBuying && Integer(item, "stock") is { } tonnes ? $", {tonnes:N0} tonnes reported in stock" : isBuying ? "" : ", EDCAS did not report demand, so confirm the station is still buying";
                // Select passes a zero-based index, so the first listing is spoken as number 1.
                return $"number {index + 1}, {station} in {system}{distance}, {price.GetValueOrDefault():N0} credits per tonne{stock}";
            }
            var description = string.Join("; ", listings.Select(Describe));
            return $"Among EDCAS's nearby reports, the {(isBuying ? "cheapest reported places to buy" : "highest reported sale prices")} for {commodity} are: {description}. Community data can be out of date.";
        }
        catch (HttpRequestException) { return $"I couldn't reach EDCAS for {commodity}. Your recorded station data had no matching listing."; }
        catch (TaskCanceledException) { return $"The EDCAS market lookup for {commodity} timed out. Your recorded station data had no matching listing; try again in a moment."; }
        catch (JsonException) { return $"EDCAS returned an unexpected market response for {commodity}. Your recorded station data had no matching listing."; }
    }

    /// <summary>
    /// Returns a default element, whose ValueKind is Undefined, for a value that is not an object
    /// or a name that is missing, so callers can chain lookups without exceptions.
    /// </summary>
    private static JsonElement Property(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var property) ? property : default;
    private static string? Text(JsonElement value, string name) => Property(value, name).ValueKind == JsonValueKind.String ? Property(value, name).GetString() : null;
    private static double? Number(JsonElement value, string name) => Property(value, name).ValueKind == JsonValueKind.Number && Property(value, name).TryGetDouble(out var number) ? number : null;
    /// <summary>
    /// TryGetInt64 fails for fractional or out-of-range numbers, which then read as null instead of
    /// throwing.
    /// </summary>
    private static long? Integer(JsonElement value, string name) => Property(value, name).ValueKind == JsonValueKind.Number && Property(value, name).TryGetInt64(out var number) ? number : null;
    public void Dispose() => _http.Dispose();
}
