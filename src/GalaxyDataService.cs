/*
 * Answers a player's question about their current star system by choosing one lookup from keywords
 * in the question, querying the EDSM or Ardent community web APIs, and turning the JSON into a
 * single spoken-style sentence. AnswerAsync is the only entry point. It rejects a missing
 * location, awaits the announce callback, then tests keyword groups in a fixed order, falling back
 * to a station listing. Every lookup fetches through GetJsonAsync and reads fields through the
 * Property, Text, Number, Integer and Bool helpers, which yield null, false or a default element
 * instead of throwing when a field is absent or has another JSON type. HTTP, timeout and JSON
 * parse failures travel up as exceptions and are turned into apology text in one place; the shared
 * HttpClient lives until Dispose.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using VenomAI.Elite;

namespace VenomAI;

public sealed class GalaxyDataService : IDisposable
{
    private const string Edsm = "https://www.edsm.net/api-system-v1";
    private const string Ardent = "https://api.ardent-insight.com/v2";
    /// <summary>
    /// One client is reused for every request. A request that passes 12 seconds is cancelled, which
    /// reaches AnswerAsync as a TaskCanceledException.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>
    /// Returns reply text instead of throwing for the three caught failure kinds; any other
    /// exception propagates to the caller. Cargo is used only to help recognise a commodity name in
    /// trade questions.
    /// </summary>
    public async Task<string> AnswerAsync(
        string question,
        EliteLocation? location,
        EliteCargoStatus cargo,
        Func<Task> announceExternalLookup)
    {
        if (location is null)
        {
            return "I can't determine your current star system yet. Enter a system in Elite: Dangerous so I can read it from your journal.";
        }

        // Awaited before any request, so the caller can announce the lookup first; it is skipped
        // when no location is known.
        await announceExternalLookup();
        // The escaped name goes into request paths and query strings, while the raw name is kept
        // for the reply text.
        var system = Uri.EscapeDataString(location.SystemName);
        var lowered = question.ToLowerInvariant();

        // The first matching group wins, so order decides the route. Matching is by substring, so
        // "somebody" triggers the bodies branch. A question containing both "sell" and "buy" takes
        // the sale branch when a commodity is found.
        try
        {
            if (ContainsAny(lowered, "scoopable", "fuel star", "scoop fuel"))
            {
                return await FindScoopableAsync(system, location.SystemName, lowered);
            }
            if (ContainsAny(lowered, "planet", "body", "bodies"))
            {
                return await DescribeBodiesAsync(system, location.SystemName);
            }
            if (ContainsAny(lowered, "bounty", "bounty hunting", "claim my bounty"))
            {
                return await FindBountyServiceAsync(system, location.SystemName);
            }
            // When no commodity can be extracted, a trade word such as "sell" still matches the
            // market-listing group further down instead of failing.
            if (ContainsAny(lowered, "sell", "deliver", "take") && TryGetCommodity(question, cargo, out var saleCommodity))
            {
                return await FindTradeDestinationAsync(system, location.SystemName, saleCommodity, true);
            }
            if (ContainsAny(lowered, "buy", "purchase") && TryGetCommodity(question, cargo, out var purchaseCommodity))
            {
                return await FindTradeDestinationAsync(system, location.SystemName, purchaseCommodity, false);
            }
            if (ContainsAny(lowered, "commodity", "commodities", "market", "trade", "buy", "sell", "deliver"))
            {
                return await DescribeCommoditiesAsync(system, location.SystemName);
            }
            if (ContainsAny(lowered, "nearby system", "nearest system", "nearby star system", "nearest star system"))
            {
                return await DescribeNearbySystemsAsync(system, location.SystemName);
            }
            // Any question matching no keyword group gets the station list for the current system.
            return await DescribeStationsAsync(system, location.SystemName, location.StationName);
        }
        catch (HttpRequestException)
        {
            return "I couldn't reach the Elite community data service just now. Please try that lookup again.";
        }
        catch (TaskCanceledException)
        {
            return "That Elite community data lookup timed out. Please try again in a moment.";
        }
        catch (JsonException)
        {
            return "The Elite community data service returned an unexpected response, so I couldn't verify that lookup.";
        }
    }

    private async Task<string> DescribeBodiesAsync(string system, string displaySystem)
    {
        using var document = await GetJsonAsync($"{Edsm}/bodies?systemName={system}");
        var bodies = Property(document.RootElement, "bodies");
        if (bodies.ValueKind != JsonValueKind.Array || bodies.GetArrayLength() == 0)
        {
            return $"I don't have body data for {displaySystem} in EDSM yet.";
        }

        // Keeps only bodies typed Planet, ignoring case, and sorts by distance from the arrival
        // point; bodies without a distance sort last through double.MaxValue before the three
        // closest are taken.
        var planets = bodies.EnumerateArray()
            .Where(body => Text(body, "type")?.Equals("Planet", StringComparison.OrdinalIgnoreCase) ?? false)
            .OrderBy(body => Number(body, "distanceToArrival") ?? double.MaxValue)
            .Take(3)
            .ToList();
        if (planets.Count == 0)
        {
            return $"I found {bodies.GetArrayLength()} bodies in {displaySystem}, but no planet entries.";
        }
        var parts = planets.Select(body =>
        {
            var name = Text(body, "name") ?? "unnamed planet";
            var distance = Number(body, "distanceToArrival");
            // The "0" format rounds to whole light-seconds, so 1234.6 prints as "1235".
            return distance is null ? name : $"{name} at {distance:0} light-seconds";
        });
        return $"The closest planets listed for {displaySystem}, measured from the main star, are {string.Join("; ", parts)}. EDSM's system records may be incomplete or out of date.";
    }

    private async Task<string> DescribeStationsAsync(string system, string displaySystem, string? currentStation)
    {
        using var document = await GetJsonAsync($"{Edsm}/stations?systemName={system}");
        var stations = Property(document.RootElement, "stations");
        if (stations.ValueKind != JsonValueKind.Array || stations.GetArrayLength() == 0)
        {
            return $"I don't have station records for {displaySystem} in EDSM yet.";
        }
        // Stations of every type are ranked by arrival distance, with missing distances last, and
        // only the first three are kept.
        var nearest = stations.EnumerateArray()
            .OrderBy(station => Number(station, "distanceToArrival") ?? double.MaxValue)
            .Take(3)
            .ToList();
        // The docking prefix appears only when the journal's station name exactly matches one of
        // these three names.
        var prefix = nearest.Any(station => Text(station, "name") == currentStation)
            ? $"You're docked at {currentStation}. "
            : string.Empty;
        var parts = nearest.Select(station =>
        {
            var name = Text(station, "name") ?? "unnamed station";
            var distance = Number(station, "distanceToArrival");
            var type = Text(station, "type") ?? "station";
            return distance is null ? $"{name} ({type})" : $"{name} ({type}), {distance:0} light-seconds";
        });
        return $"{prefix}The nearest recorded stations in {displaySystem}, measured from the main star, are {string.Join("; ", parts)}. EDSM's station records may be incomplete or out of date.";
    }

    private async Task<string> DescribeNearbySystemsAsync(string system, string displaySystem)
    {
        using var document = await GetJsonAsync($"{Ardent}/system/name/{system}/nearby?maxDistance=100");
        var systems = DataArray(document.RootElement);
        if (systems.ValueKind != JsonValueKind.Array || systems.GetArrayLength() == 0)
        {
            return $"I don't have nearby-system data for {displaySystem} right now.";
        }

        // The first three entries are taken in the order the service returns them, without
        // re-sorting. Two alternative field names are accepted for both the name and the distance.
        var nearest = systems.EnumerateArray().Take(3).Select(item =>
        {
            var name = Text(item, "name") ?? Text(item, "systemName") ?? "unknown system";
            var distance = Number(item, "distance") ?? Number(item, "distanceLy");
            return distance is null ? name : $"{name}, {distance:0.0} light-years";
        });
        return $"The closest reported star systems to {displaySystem} are {string.Join("; ", nearest)}. Ardent's community data can be incomplete.";
    }

    private async Task<string> FindScoopableAsync(string system, string displaySystem, string question)
    {
        // The current system is checked first; any body typed Star and flagged scoopable ends the
        // search immediately.
        using var current = await GetJsonAsync($"{Edsm}/bodies?systemName={system}");
        var bodies = Property(current.RootElement, "bodies");
        if (bodies.ValueKind == JsonValueKind.Array)
        {
            var star = bodies.EnumerateArray().FirstOrDefault(body =>
                (Text(body, "type")?.Equals("Star", StringComparison.OrdinalIgnoreCase) ?? false) && Bool(body, "isScoopable"));
            if (star.ValueKind == JsonValueKind.Object)
            {
                return $"{displaySystem} has a recorded scoopable star: {Text(star, "name") ?? "unnamed star"} ({Text(star, "subType") ?? "star class unavailable"}). EDSM records may be incomplete or out of date.";
            }
        }

        // The question here is already lower-cased by AnswerAsync, so ordinal matching is enough.
        if (question.Contains("nearby", StringComparison.Ordinal) || question.Contains("nearest", StringComparison.Ordinal))
        {
            using var nearby = await GetJsonAsync($"{Ardent}/system/name/{system}/nearby?maxDistance=100");
            var candidates = DataArray(nearby.RootElement);
            if (candidates.ValueKind == JsonValueKind.Array)
            {
                // Up to five candidates are checked one after another, each costing an extra EDSM
                // request. The first with a scoopable star is returned, so "nearest" follows the
                // order Ardent lists them in. Candidates without a usable name or a bodies array
                // are skipped, but a failed request for any candidate throws out to AnswerAsync
                // and ends the whole lookup.
                foreach (var candidate in candidates.EnumerateArray().Take(5))
                {
                    var candidateName = Text(candidate, "name") ?? Text(candidate, "systemName");
                    if (string.IsNullOrWhiteSpace(candidateName))
                    {
                        continue;
                    }
                    using var body = await GetJsonAsync($"{Edsm}/bodies?systemName={Uri.EscapeDataString(candidateName)}");
                    var candidateBodies = Property(body.RootElement, "bodies");
                    if (candidateBodies.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }
                    var star = candidateBodies.EnumerateArray().FirstOrDefault(item =>
                        (Text(item, "type")?.Equals("Star", StringComparison.OrdinalIgnoreCase) ?? false) && Bool(item, "isScoopable"));
                    if (star.ValueKind == JsonValueKind.Object)
                    {
                        var distance = Number(candidate, "distance") ?? Number(candidate, "distanceLy");
                        return $"The nearest candidate I found is {candidateName}{(distance is null ? string.Empty : $", {distance:0.0} light-years away")}, with a reported scoopable star ({Text(star, "subType") ?? "class unavailable"}). Community records may be stale.";
                    }
                }
            }
        }

        // The ending repeats the nearby test, so the reply mentions the five checked systems only
        // when that search was attempted.
        return $"I couldn't find a recorded scoopable star in {displaySystem}{(question.Contains("nearby", StringComparison.Ordinal) || question.Contains("nearest", StringComparison.Ordinal) ? " or the first five nearby systems I checked." : ".")} EDSM may not have complete data.";
    }

    private async Task<string> FindBountyServiceAsync(string system, string displaySystem)
    {
        using var document = await GetJsonAsync($"{Ardent}/system/name/{system}/nearest/interstellar-factors");
        var data = DataArray(document.RootElement);
        if (data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0)
        {
            // The first entry of the array is treated as the nearest service.
            var service = data[0];
            return $"The nearest reported Interstellar Factors service to {displaySystem} is {Text(service, "stationName") ?? Text(service, "name") ?? "a station"}{(Text(service, "systemName") is { } serviceSystem ? $" in {serviceSystem}" : string.Empty)}. That service lets you pay off fines and claim bounties; it isn't a bounty-hunting site. Community data can be stale.";
        }
        return $"I couldn't find a reported Interstellar Factors station near {displaySystem}. I don't yet have reliable data for resource-extraction sites or bounty-hunting locations.";
    }

    private async Task<string> DescribeCommoditiesAsync(string system, string displaySystem)
    {
        using var document = await GetJsonAsync($"{Ardent}/system/name/{system}/commodities");
        var listings = DataArray(document.RootElement);
        if (listings.ValueKind != JsonValueKind.Array || listings.GetArrayLength() == 0)
        {
            return $"I don't have recent commodity-market reports for {displaySystem}. Market data depends on commanders submitting updates.";
        }
        // The first four listings in response order are described. Prices use invariant "N0"
        // grouping, so 12345 prints as "12,345"; a listing with neither price shows only its name.
        var entries = listings.EnumerateArray().Take(4).Select(item =>
        {
            var name = Text(item, "commodityName") ?? Text(item, "name") ?? "commodity";
            var sell = Integer(item, "sellPrice") ?? Integer(item, "sell");
            var buy = Integer(item, "buyPrice") ?? Integer(item, "buy");
            var station = Text(item, "stationName") ?? "station";
            return sell is null && buy is null
                ? name
                : $"{name} at {station} (buy {buy?.ToString("N0", CultureInfo.InvariantCulture) ?? "n/a"}, sell {sell?.ToString("N0", CultureInfo.InvariantCulture) ?? "n/a"} credits)";
        });
        return $"Recent reported market listings in {displaySystem} include {string.Join("; ", entries)}. Ardent filters trade listings to reports from the last 30 days by default, but market data can still change.";
    }

    private async Task<string> FindTradeDestinationAsync(
        string originSystem,
        string displaySystem,
        string commodity,
        bool sellToStation)
    {
        // Selling to a station means searching markets that import the commodity; buying means
        // searching markets that export it.
        var direction = sellToStation ? "imports" : "exports";
        // The slug keeps only lower-cased letters and digits, so "Liquid Oxygen" becomes
        // "liquidoxygen".
        var commoditySlug = Uri.EscapeDataString(new string(commodity.ToLowerInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray()));
        using var document = await GetJsonAsync($"{Ardent}/system/name/{originSystem}/commodity/name/{commoditySlug}/nearby/{direction}?maxDistance=100&maxDaysAgo=30");
        var listings = DataArray(document.RootElement);
        if (listings.ValueKind != JsonValueKind.Array || listings.GetArrayLength() == 0)
        {
            return $"I couldn't find a recent reported {direction} market for {commodity} within 100 light-years of {displaySystem}.";
        }

        // Listings without a numeric distance are dropped before taking the smallest distance. An
        // empty result gives a default element, which the kind check below catches.
        var best = listings.EnumerateArray()
            .Where(item => Number(item, "distance") is not null)
            .OrderBy(item => Number(item, "distance"))
            .FirstOrDefault();
        if (best.ValueKind != JsonValueKind.Object)
        {
            return $"I found {commodity} trade reports, but none included a usable distance from {displaySystem}.";
        }
        var system = Text(best, "systemName") ?? "an unlisted system";
        var station = Text(best, "stationName") ?? "a station";
        var distance = Number(best, "distance") ?? 0;
        // The price field follows the direction: sellPrice when selling, buyPrice when buying. A
        // missing, zero or negative price leaves the price sentence out.
        var priceValue = Integer(best, sellToStation ? "sellPrice" : "buyPrice");
        var price = priceValue is > 0
            ? $" The reported price is {priceValue.Value.ToString("N0", CultureInfo.InvariantCulture)} credits per tonne."
            : string.Empty;
        return sellToStation
            ? $"The closest reported buyer for {commodity} is {station} in {system}, about {distance:0.0} light-years from {displaySystem}.{price} Listings are community-reported and can change."
            : $"The closest reported source for {commodity} is {station} in {system}, about {distance:0.0} light-years from {displaySystem}.{price} Listings are community-reported and can change.";
    }

    /// <summary>
    /// Tries two strategies in turn: matching a cargo item name, then parsing the words after an
    /// action verb. Returns false with a null commodity when neither finds anything.
    /// </summary>
    private static bool TryGetCommodity(string question, EliteCargoStatus cargo, out string commodity)
    {
        // Takes the first cargo item whose name appears anywhere in the question, ignoring case. A
        // null cargo or no match leaves null, which sends control on to word parsing.
        commodity = cargo?.Items
            .Select(item => item.Name)
            .FirstOrDefault(name => question.Contains(name, StringComparison.OrdinalIgnoreCase))!;
        if (!string.IsNullOrWhiteSpace(commodity))
        {
            return true;
        }
        var words = question.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Finds the first action word once surrounding commas, full stops, question marks and
        // exclamation marks are stripped. No action word, or one as the last word, yields false.
        var actionIndex = Array.FindIndex(words, word =>
            word.Trim(',', '.', '?', '!').Equals("sell", StringComparison.OrdinalIgnoreCase)
            || word.Trim(',', '.', '?', '!').Equals("deliver", StringComparison.OrdinalIgnoreCase)
            || word.Trim(',', '.', '?', '!').Equals("buy", StringComparison.OrdinalIgnoreCase)
            || word.Trim(',', '.', '?', '!').Equals("take", StringComparison.OrdinalIgnoreCase));
        if (actionIndex < 0 || actionIndex + 1 >= words.Length)
        {
            return false;
        }
        var parts = new List<string>();
        for (var index = actionIndex + 1; index < words.Length && parts.Count < 4; index++)
        {
            var word = words[index].Trim(',', '.', '?', '!');
            if (word.Equals("to", StringComparison.OrdinalIgnoreCase)
                || word.Equals("at", StringComparison.OrdinalIgnoreCase)
                || word.Equals("in", StringComparison.OrdinalIgnoreCase)
                || word.Equals("from", StringComparison.OrdinalIgnoreCase)
                || word.Equals("near", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
            if (!word.Equals("my", StringComparison.OrdinalIgnoreCase)
                && !word.Equals("the", StringComparison.OrdinalIgnoreCase)
                && !word.Equals("some", StringComparison.OrdinalIgnoreCase))
            {
                parts.Add(word);
            }
        }
        commodity = parts.Count == 0 ? null! : string.Join(' ', parts);
        return !string.IsNullOrWhiteSpace(commodity);
    }

    /// <summary>
    /// The caller owns the returned document and disposes it. A non-success status throws
    /// HttpRequestException, and malformed content throws JsonException, both handled in
    /// AnswerAsync.
    /// </summary>
    private async Task<JsonDocument> GetJsonAsync(string url)
    {
        using var response = await _http.GetAsync(url);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync();
        return await JsonDocument.ParseAsync(stream);
    }

    /// <summary>
    /// Accepts either a bare JSON array or an object carrying its array under "data"; anything else
    /// yields a default element.
    /// </summary>
    private static JsonElement DataArray(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Array ? element : Property(element, "data");
    }
    /// <summary>
    /// Returns a default element, whose ValueKind is Undefined, when the input is not an object or
    /// lacks the property. Chained lookups and callers' ValueKind checks then fall through without
    /// throwing.
    /// </summary>
    private static JsonElement Property(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
            ? value
            : default;
    }
    private static string? Text(JsonElement element, string name)
    {
        var value = Property(element, name);
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
    private static double? Number(JsonElement element, string name)
    {
        var value = Property(element, name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) ? number : null;
    }
    private static long? Integer(JsonElement element, string name)
    {
        var value = Property(element, name);
        // A fractional or out-of-range number gives null here, because TryGetInt64 fails for it.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : null;
    }
    private static bool Bool(JsonElement element, string name)
    {
        var value = Property(element, name);
        // Accepts a JSON true literal or the exact lower-case string "true"; anything else,
        // including a missing field, counts as false.
        return value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.String && value.GetString() == "true";
    }
    /// <summary>
    /// Uses substring matching ignoring case, so a keyword also matches inside longer words.
    /// </summary>
    private static bool ContainsAny(string text, params string[] values) => values.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));

    public void Dispose() => _http.Dispose();
}
