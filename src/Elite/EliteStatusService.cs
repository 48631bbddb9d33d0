/*
 * Reads the game's journal folder: Status.json, Cargo.json, ModulesInfo.json, NavRoute.json and
 * the Journal.*.log files, and turns them into status, cargo, location, ship and route records.
 * The single-file readers open their file with shared access and return null when reading or
 * parsing fails. The journal readers list Journal.*.log files, sort them by file name and parse
 * one JSON object per line, skipping lines that do not parse. DescribeRouteFuel combines
 * GetRemainingRoute, GetRecentJumpFuelSamples and HasFuelScoop with the caller's location and
 * status to produce a spoken fuel assessment. Nothing changes after construction, and every call
 * reads the files again.
 */
using System.Globalization;
using System.Text.Json;

namespace VenomAI.Elite;

/// <summary>
/// Reads Elite Dangerous's public journal and status files. Elite keeps these up to date while the game is running.
/// </summary>
public class EliteStatusService
{
    private readonly string _statusPath;
    private readonly string _cargoPath;
    private readonly string _loadoutPath;
    private readonly string _journalFolder;
    private readonly string _routePath;

    public EliteStatusService()
    {
        // The other four paths are built from the directory of this path, so all five files are
        // expected in the one journal folder.
        _statusPath = Path.Combine(EliteGamePaths.JournalFolder, "Status.json");
        _cargoPath = Path.Combine(Path.GetDirectoryName(_statusPath)!, "Cargo.json");
        // ModulesInfo.json serves as the loadout source for HasFuelScoop and GetCargoCapacityTons.
        _loadoutPath = Path.Combine(Path.GetDirectoryName(_statusPath)!, "ModulesInfo.json");
        _journalFolder = Path.GetDirectoryName(_statusPath)!;
        _routePath = Path.Combine(_journalFolder, "NavRoute.json");
    }

    public string JournalFolder => _journalFolder;

    /// <summary>
    /// Lets callers notice that the plotted route changed without parsing it; missing or locked
    /// files give null.
    /// </summary>
    public DateTime? GetPlannedRouteLastWriteTimeUtc()
    {
        try
        {
            return File.Exists(_routePath) ? File.GetLastWriteTimeUtc(_routePath) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public IReadOnlyList<EliteRouteWaypoint>? GetPlannedRoute()
    {
        if (!File.Exists(_routePath)) return null;

        try
        {
            // FileShare.ReadWrite lets the open succeed while the game still has the file open for
            // writing; any IOException that still occurs becomes null.
            using var stream = new FileStream(_routePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var document = JsonDocument.Parse(stream);
            if (!document.RootElement.TryGetProperty("Route", out var route) || route.ValueKind != JsonValueKind.Array)
                return null;

            // Each Route entry becomes a waypoint; a missing StarSystem maps to an empty name and
            // is then filtered out, and StarPos becomes null unless it holds three finite numbers.
            var points = route.EnumerateArray()
                .Select(item => new EliteRouteWaypoint(
                    ReadString(item, "StarSystem") ?? string.Empty,
                    ReadPosition(item, "StarPos"),
                    ReadString(item, "StarClass")))
                .Where(item => !string.IsNullOrWhiteSpace(item.SystemName))
                .ToArray();
            // An empty result is reported as null, so a missing file, a wrong shape and a route
            // with no usable entries all look the same to callers.
            return points.Length == 0 ? null : points;
        }
        catch (IOException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the waypoints still ahead of the current system, using the same case-insensitive
    /// name match as DescribeRouteFuel.
    /// </summary>
    public IReadOnlyList<EliteRouteWaypoint> GetRemainingRoute(
        IReadOnlyList<EliteRouteWaypoint> route,
        EliteLocation? currentLocation)
    {
        // With no waypoints or no known system name, the input list itself is returned unchanged.
        if (route.Count == 0 || string.IsNullOrWhiteSpace(currentLocation?.SystemName)) return route;

        var currentIndex = -1;
        // The loop does not stop at a match, so the last occurrence wins: route [A, B, A, C] with
        // current system A gives index 2 and remaining [C].
        for (var index = 0; index < route.Count; index++)
        {
            if (route[index].SystemName.Equals(currentLocation.SystemName, StringComparison.OrdinalIgnoreCase))
                currentIndex = index;
        }

        // If the current system is not on the route, the whole route counts as remaining; if it is
        // the final waypoint, the result is empty.
        return currentIndex < 0 ? route : route.Skip(currentIndex + 1).ToArray();
    }

    /// <summary>
    /// Collects (distance, fuel) pairs from FSDJump events, newest first, and stops at the most
    /// recent Loadout so that the samples only describe jumps made with the current fit.
    /// </summary>
    public IReadOnlyList<EliteJumpFuelSample> GetRecentJumpFuelSamples(int maximumSamples = 30)
    {
        if (!Directory.Exists(_journalFolder) || maximumSamples <= 0) return Array.Empty<EliteJumpFuelSample>();

        string[] files;
        try
        {
            files = Directory.GetFiles(_journalFolder, "Journal.*.log");
        }
        catch (IOException)
        {
            return Array.Empty<EliteJumpFuelSample>();
        }

        var samples = new List<EliteJumpFuelSample>();
        // Files are sorted by name in descending order, which is newest first only as far as the
        // file names sort chronologically.
        foreach (var path in files.OrderByDescending(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
        {
            var lines = ReadJournalLines(path).ToArray();
            // Each file is scanned from its last line backwards. The sample limit ends the scan of
            // a file, but later files are still opened.
            for (var index = lines.Length - 1; index >= 0 && samples.Count < maximumSamples; index--)
            {
                try
                {
                    using var document = JsonDocument.Parse(lines[index]);
                    var root = document.RootElement;
                    var eventName = ReadString(root, "event");
                    // Reaching a Loadout returns whatever has been gathered, which is an empty
                    // list when the ship was refitted after its last jump.
                    if (eventName == "Loadout")
                        return samples;
                    if (eventName != "FSDJump")
                        continue;

                    var jumpDistance = ReadNumber(root, "JumpDist");
                    var fuelUsed = ReadNumber(root, "FuelUsed");
                    // The `is > 0` pattern is false for null, so jumps missing either value or
                    // reporting zero are left out. This keeps the later fuel-per-distance division
                    // away from zero.
                    if (jumpDistance is > 0 && fuelUsed is > 0)
                        samples.Add(new EliteJumpFuelSample(jumpDistance.Value, fuelUsed.Value));
                }
                catch (JsonException)
                {
                    // Ignore the partial line Elite may still be writing.
                }
            }
        }

        return samples;
    }

    /// <summary>
    /// True when any module's Item contains "fuelscoop", ignoring case. Returns false for a missing
    /// file, a missing Modules array, or a read or parse failure.
    /// </summary>
    public bool HasFuelScoop()
    {
        if (!File.Exists(_loadoutPath)) return false;

        try
        {
            using var stream = new FileStream(_loadoutPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var document = JsonDocument.Parse(stream);
            return document.RootElement.TryGetProperty("Modules", out var modules) &&
                   modules.ValueKind == JsonValueKind.Array &&
                   modules.EnumerateArray().Any(module =>
                       ReadString(module, "Item")?.Contains("fuelscoop", StringComparison.OrdinalIgnoreCase) == true);
        }
        catch (IOException) { return false; }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Walks the journals newest first and returns the ship from the latest Loadout or LoadGame
    /// event that has a non-blank Ship value. A SetUserShipName found later in the same file
    /// overrides the names.
    /// </summary>
    public EliteShipIdentity? GetCurrentShipIdentity()
    {
        string[] files;
        try
        {
            files = Directory.GetFiles(_journalFolder, "Journal.*.log");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        foreach (var path in files.OrderByDescending(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
        {
            // The rename state is reset for each file, so a rename logged in one file never
            // applies to a Loadout in another.
            string? manualName = null, manualIdent = null;
            long? manualShipId = null;
            var hasManualName = false;

            var lines = ReadJournalLines(path).ToArray();
            for (var index = lines.Length - 1; index >= 0; index--)
            {
                try
                {
                    using var document = JsonDocument.Parse(lines[index]);
                    var root = document.RootElement;
                    var eventName = ReadString(root, "event");
                    // Because the scan runs backwards and ends at the first Loadout or LoadGame,
                    // only renames logged after that event are seen, and the newest of them is
                    // kept.
                    if (eventName == "SetUserShipName" && !hasManualName)
                    {
                        hasManualName = true;
                        manualShipId = ReadLong(root, "ShipID");
                        manualName = ReadString(root, "UserShipName");
                        manualIdent = ReadString(root, "UserShipId");
                    }

                    if (eventName is not ("Loadout" or "LoadGame")) continue;

                    var shipType = ReadString(root, "Ship");
                    if (string.IsNullOrWhiteSpace(shipType)) continue;

                    var shipId = ReadLong(root, "ShipID");
                    // The rename applies only when its ShipID equals the event's ShipID. If either
                    // ID is missing, the journal's own ShipName and ShipIdent are used.
                    var useManual = hasManualName && manualShipId.HasValue && shipId == manualShipId;
                    // The first qualifying event ends the whole search, so older files are never
                    // read.
                    return new EliteShipIdentity(
                        shipType,
                        ReadString(root, "Ship_Localised"),
                        useManual ? manualName : ReadString(root, "ShipName"),
                        useManual ? manualIdent : ReadString(root, "ShipIdent"),
                        shipId);
                }
                catch (JsonException)
                {
                    // Ignore the partial logging line Elite is in the middle of writing.
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the installed equipment list from the latest Loadout event.
    /// </summary>
    public EliteShipLoadout? GetCurrentShipLoadout()
    {
        // Scans files newest first and each file backwards, so the first Loadout event with a
        // Modules array is the latest one.
        string[] files;
        try { files = Directory.GetFiles(_journalFolder, "Journal.*.log"); }
        catch (IOException) { return null; }

        foreach (var path in files.OrderByDescending(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
        {
            var lines = ReadJournalLines(path).ToArray();
            for (var index = lines.Length - 1; index >= 0; index--)
            {
                try
                {
                    using var document = JsonDocument.Parse(lines[index]);
                    var root = document.RootElement;
                    // Here the event name is compared case-insensitively, while the other journal
                    // scans use ordinal equality.
                    if (!string.Equals(ReadString(root, "event"), "Loadout", StringComparison.OrdinalIgnoreCase) ||
                        !root.TryGetProperty("Modules", out var modules) || modules.ValueKind != JsonValueKind.Array)
                        continue;

                    var statuses = new List<EliteShipModuleStatus>();
                    foreach (var module in modules.EnumerateArray())
                    {
                        // The localised item name is preferred and the raw Item is the fallback. A
                        // module with neither is skipped entirely.
                        var itemName = ReadString(module, "Item_Localised");
                        if (string.IsNullOrWhiteSpace(itemName)) itemName = ReadString(module, "Item");
                        if (string.IsNullOrWhiteSpace(itemName)) continue;

                        // The slot is humanized, with "Unknown slot" when it is missing. The
                        // display name goes through EliteModuleCatalogue.DisplayName with the raw
                        // Item and the humanized fallback. "On" becomes true or false only when it
                        // is a JSON boolean, otherwise null.
                        statuses.Add(new EliteShipModuleStatus(
                            HumanizeModuleSymbol(ReadString(module, "Slot") ?? "Unknown slot"),
                            EliteModuleCatalogue.DisplayName(ReadString(module, "Item"), HumanizeModuleSymbol(itemName)),
                            ReadNumber(module, "Health"),
                            ReadInteger(module, "AmmoInClip"),
                            ReadInteger(module, "AmmoInHopper"),
                            ReadString(module, "Item"),
                            module.TryGetProperty("On", out var enabled) &&
                            enabled.ValueKind is JsonValueKind.True or JsonValueKind.False
                                ? enabled.GetBoolean()
                                : null));
                    }

                    // The timestamp is parsed with the invariant culture, and a value without an
                    // offset is taken as UTC; a missing or unparsable value gives null.
                    DateTimeOffset? timestamp = DateTimeOffset.TryParse(
                        ReadString(root, "timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
                        ? time : null;
                    // The ship name prefers Ship_Localised over Ship, and both can be absent,
                    // which gives null.
                    return new EliteShipLoadout(
                        ReadString(root, "Ship_Localised") ?? ReadString(root, "Ship"),
                        timestamp,
                        statuses);
                }
                catch (JsonException)
                {
                    // Ignore a line Elite has not finished writing.
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Strips at most one leading "int_" or "hpt_", splits on underscores and capitalises each
    /// part. For example, "int_fuelscoop_size4_class5" becomes "Fuelscoop Size4 Class5".
    /// </summary>
    private static string HumanizeModuleSymbol(string value)
    {
        var name = value;
        foreach (var prefix in new[] { "int_", "hpt_" })
        {
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { name = name[prefix.Length..]; break; }
        }

        return string.Join(' ', name.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Length == 0 ? part : char.ToUpperInvariant(part[0]) + part[1..]));
    }

    public string DescribeRouteFuel(
        IReadOnlyList<EliteRouteWaypoint> route,
        EliteLocation? currentLocation,
        EliteStatus? currentStatus)
    {
        // Without a main tank reading in the status there is nothing to compare the estimate
        // against, so the method answers early.
        var availableFuel = currentStatus?.MainFuelTons;
        if (availableFuel is null)
            return "I can't read the current main fuel level, so I can't check the route fuel reliably.";

        // Uses the default limit of 30 jumps since the latest Loadout.
        var samples = GetRecentJumpFuelSamples();
        if (samples.Count == 0)
        {
            return
                $"You have about {availableFuel.Value:0.#} tonnes in the main tank, but I don't have recent jump fuel data to estimate " +
                "this route safely. I'd refuel or fuel scoop before setting out.";
        }

        // Repeats the last-match search of GetRemainingRoute to get the index itself, which is
        // needed as a fallback for the starting coordinates.
        var currentIndex = -1;
        if (!string.IsNullOrWhiteSpace(currentLocation?.SystemName))
        {
            for (var index = 0; index < route.Count; index++)
            {
                if (route[index].SystemName.Equals(currentLocation.SystemName, StringComparison.OrdinalIgnoreCase))
                    currentIndex = index;
            }
        }

        var remainingRoute = GetRemainingRoute(route, currentLocation).ToList();
        var fromPosition = currentLocation?.StarPosition;
        // The start point is the location's own coordinates, or else those of the matching
        // waypoint.
        if (fromPosition is null && currentIndex >= 0) fromPosition = route[currentIndex].StarPosition;

        // One remaining waypoint without coordinates makes the whole estimate give up. An empty
        // remaining route passes this check and gives a required fuel of zero.
        if (fromPosition is null || fromPosition.Length < 3 ||
            remainingRoute.Any(point => point.StarPosition is null || point.StarPosition.Length < 3))
        {
            return
                $"You have about {availableFuel.Value:0.#} tonnes in the main tank. I can see the route, but not enough system coordinates " +
                "to estimate its fuel use reliably.";
        }

        // Fuel per squared light year is worked out for each sample, and the largest value is kept
        // as the pessimistic rate. For example, samples (10 ly, 0.5 t) and (20 ly, 1.2 t) give
        // 0.005 and 0.003, so 0.005 is used.
        var worstFuelPerLightYearSquared = samples.Max(sample => sample.FuelUsedTons / (sample.DistanceLy * sample.DistanceLy));
        var requiredFuel = 0d;
        var cumulativeFuel = new List<(EliteRouteWaypoint Waypoint, double Fuel)>();
        var remainingFrom = fromPosition;
        foreach (var waypoint in remainingRoute)
        {
            // Legs are straight-line distances from the previous point, starting at the ship's
            // position.
            var distance = Distance(remainingFrom, waypoint.StarPosition!);
            // Each leg costs rate × distance² × 1.15. For example, a 12 ly leg at 0.005 costs
            // 0.005 × 144 × 1.15 ≈ 0.83 t. The running total is stored with each waypoint.
            requiredFuel += worstFuelPerLightYearSquared * distance * distance * 1.15;
            cumulativeFuel.Add((waypoint, requiredFuel));
            remainingFrom = waypoint.StarPosition!;
        }

        // The destination is the last remaining waypoint, else the current system, else a generic
        // phrase.
        var destination = remainingRoute.LastOrDefault()?.SystemName ?? currentLocation?.SystemName ?? "your destination";
        if (requiredFuel <= availableFuel.Value)
        {
            return
                $"Based on recent jump fuel use with a 15 percent safety margin, this route to {destination} should use about " +
                $"{requiredFuel:0.#} tonnes of main fuel. You have {availableFuel.Value:0.#} tonnes, so you should make it without scooping.";
        }

        // Finds the first waypoint in route order whose cumulative fuel, including the jump into
        // it, fits the tank and whose star is scoopable. When none matches, the default tuple has
        // a null Waypoint.
        var scoopable = cumulativeFuel
            .FirstOrDefault(leg => leg.Fuel <= availableFuel.Value && IsScoopable(leg.Waypoint.StarClass));
        // The scoop advice needs both a reachable scoopable star and a fitted scoop. Each
        // HasFuelScoop call reads ModulesInfo.json again.
        if (scoopable.Waypoint is not null && HasFuelScoop())
        {
            return
                $"Based on recent jump fuel use with a 15 percent safety margin, this route should use about {requiredFuel:0.#} tonnes, " +
                $"and you have {availableFuel.Value:0.#}. You'll need to scoop; {scoopable.Waypoint.SystemName} is a scoopable star " +
                "you should be able to reach first.";
        }

        // A scoop is fitted and the route has a scoopable star, but none of them is within the
        // current fuel.
        if (HasFuelScoop() && cumulativeFuel.Any(leg => IsScoopable(leg.Waypoint.StarClass)))
        {
            return
                $"Based on recent jump fuel use with a 15 percent safety margin, this route should use about {requiredFuel:0.#} tonnes, " +
                $"and you have {availableFuel.Value:0.#}. It includes a scoopable star, but I can't confirm you have enough fuel to " +
                "reach one. Refuel or replot through a closer scoopable star.";
        }

        // No scoop is fitted. This branch is also reached when a scoopable star would have been
        // within reach.
        if (!HasFuelScoop() && cumulativeFuel.Any(leg => IsScoopable(leg.Waypoint.StarClass)))
        {
            return
                $"Based on recent jump fuel use with a 15 percent safety margin, this route should use about {requiredFuel:0.#} tonnes, " +
                $"and you have {availableFuel.Value:0.#}. The route includes scoopable stars, but no fuel scoop is fitted, so you'll " +
                "need to refuel at a station on the way.";
        }

        // Reached when the route has no scoopable star at all, whether or not a scoop is fitted.
        return
            $"Based on recent jump fuel use with a 15 percent safety margin, this route should use about {requiredFuel:0.#} tonnes, " +
            $"and you have {availableFuel.Value:0.#}. You'll need to refuel before the end of the route; I can't see a scoopable star " +
            "on this route.";
    }

    /// <summary>
    /// Returns null for a missing file, a missing Flags property, or a read or parse failure.
    /// </summary>
    public EliteStatus? GetCurrentStatus()
    {
        if (!File.Exists(_statusPath)) return null;

        try
        {
            using var stream = new FileStream(_statusPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var document = JsonDocument.Parse(stream);

            var root = document.RootElement;
            if (!root.TryGetProperty("Flags", out var flagsElement)) return null;

            // When Fuel is absent, the default element is not an object, so ReadNumber yields null
            // for both tank fields instead of throwing.
            var fuelElement = root.TryGetProperty("Fuel", out var fuel) ? fuel : default;

            return new EliteStatus
            {
                RawFlags = flagsElement.GetInt64(),
                GuiFocus = ReadInteger(root, "GuiFocus"),
                MainFuelTons = ReadNumber(fuelElement, "FuelMain"),
                FuelReservoirTons = ReadNumber(fuelElement, "FuelReservoir"),
                CargoTons = ReadNumber(root, "Cargo"),
                Credits = ReadLong(root, "Balance"),
                LegalState = ReadString(root, "LegalState"),
                BodyName = ReadString(root, "BodyName"),
                PowerDistribution = ReadPowerDistribution(root),
            };
        }
        catch (IOException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Pips values are read as half-pips and halved, so [4, 8, 0] becomes 2, 4, 0. Fewer than three
    /// entries, or any non-number among the first three, gives null.
    /// </summary>
    private static ElitePowerDistribution? ReadPowerDistribution(JsonElement root)
    {
        if (!root.TryGetProperty("Pips", out var pips) || pips.ValueKind != JsonValueKind.Array || pips.GetArrayLength() < 3)
            return null;

        static double Pip(JsonElement value)
            => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var halfPips) ? halfPips / 2 : double.NaN;

        var values = pips.EnumerateArray().Take(3).Select(Pip).ToArray();
        return values.Any(double.IsNaN) ? null : new ElitePowerDistribution(values[0], values[1], values[2]);
    }

    /// <summary>
    /// Builds the cargo list from Inventory. A missing Inventory gives an empty list rather than
    /// null.
    /// </summary>
    public EliteCargoStatus? GetCurrentCargo()
    {
        if (!File.Exists(_cargoPath)) return null;

        try
        {
            using var stream = new FileStream(_cargoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var document = JsonDocument.Parse(stream);

            var root = document.RootElement;
            var items = new List<EliteCargoItem>();
            if (root.TryGetProperty("Inventory", out var inventory) &&
                inventory.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in inventory.EnumerateArray())
                {
                    // The localised name is preferred. Entries without a name, or with a zero or
                    // missing count, are dropped.
                    var name = ReadString(item, "Name_Localised") ?? ReadString(item, "Name");
                    var count = ReadInteger(item, "Count");
                    if (!string.IsNullOrWhiteSpace(name) && count is > 0)
                        items.Add(new EliteCargoItem(name, count.Value));
                }
            }

            // The file's top-level Count wins; without it, the kept items are summed, so counts 4
            // and 2 give 6.
            return new EliteCargoStatus(ReadInteger(root, "Count") ?? items.Sum(item => item.Count), items);
        }
        catch (IOException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Files are taken newest first by name, but each file is read forwards so that its last
    /// location event wins. An older file is consulted only when a newer one holds no location
    /// event.
    /// </summary>
    public EliteLocation? GetCurrentLocation()
    {
        if (!Directory.Exists(_journalFolder)) return null;

        string[] files;
        try
        {
            files = Directory.GetFiles(_journalFolder, "Journal.*.log");
        }
        catch (IOException)
        {
            return null;
        }
        foreach (var path in files.OrderByDescending(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
        {
            // Location state is kept per file, so coordinates are never carried across files.
            EliteLocation? latest = null;
            foreach (var line in ReadJournalLines(path))
            {
                try
                {
                    using var document = JsonDocument.Parse(line);
                    var root = document.RootElement;
                    var eventName = ReadString(root, "event");
                    if (eventName is not ("Location" or "FSDJump" or "CarrierJump" or "Docked" or "Undocked"))
                        continue;

                    // Undocked carries no StarSystem; it only leaves the station.
                    if (eventName == "Undocked") { if (latest is not null) latest = latest with { StationName = null! }; continue; }

                    var system = ReadString(root, "StarSystem");
                    if (string.IsNullOrWhiteSpace(system)) continue;

                    // An event without StarPos keeps the previous coordinates when it names the
                    // same system. For example, an FSDJump to X with StarPos followed by Docked in
                    // X keeps X's coordinates.
                    var position = ReadPosition(root, "StarPos") ??
                                   (latest?.SystemName.Equals(system, StringComparison.OrdinalIgnoreCase) == true
                                        ? latest.StarPosition
                                        : null);
                    // Each event replaces the location whole, so StationName and Body come only
                    // from that event.
                    latest = new EliteLocation(
                        system,
                        ReadString(root, "StationName"),
                        ReadString(root, "Body"),
                        ReadLong(root, "SystemAddress"),
                        position);
                }
                catch (JsonException)
                {
                    // A line can be incomplete while Elite is writing it.
                }
            }

            if (latest is not null) return latest;
        }

        return null;
    }

    /// <summary>
    /// Lists every location event with a StarSystem, oldest file first and in line order, with
    /// duplicates kept. Undocked events carry no system and drop out, and positions come only from
    /// each event itself.
    /// </summary>
    public IReadOnlyList<EliteLocation> GetVisitedLocations()
    {
        if (!Directory.Exists(_journalFolder)) return Array.Empty<EliteLocation>();

        string[] files;
        try
        {
            files = Directory.GetFiles(_journalFolder, "Journal.*.log");
        }
        catch (IOException)
        {
            return Array.Empty<EliteLocation>();
        }

        var locations = new List<EliteLocation>();
        foreach (var path in files.OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
        {
            foreach (var line in ReadJournalLines(path))
            {
                try
                {
                    using var document = JsonDocument.Parse(line);
                    var root = document.RootElement;
                    var eventName = ReadString(root, "event");
                    if (eventName is not ("Location" or "FSDJump" or "CarrierJump" or "Docked" or "Undocked"))
                        continue;

                    var system = ReadString(root, "StarSystem");
                    if (!string.IsNullOrWhiteSpace(system))
                    {
                        locations.Add(new EliteLocation(
                            system,
                            ReadString(root, "StationName"),
                            ReadString(root, "Body"),
                            ReadLong(root, "SystemAddress"),
                            ReadPosition(root, "StarPos")));
                    }
                }
                catch (JsonException)
                {
                    // A line can be incomplete while Elite is writing it.
                }
            }
        }

        return locations;
    }

    /// <summary>
    /// Reads the whole file eagerly, so the handle is closed before callers iterate. The sharing
    /// flags let the game keep writing, or delete the file, meanwhile. A locked file reads as
    /// having no lines.
    /// </summary>
    private static IEnumerable<string> ReadJournalLines(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream);
            var lines = new List<string>();
            while (reader.ReadLine() is { } line) lines.Add(line);
            return lines;
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Sums the capacity of every cargo rack, where size class n holds 2^n tonnes. Returns 0 when
    /// none is fitted and null when the file is unreadable.
    /// </summary>
    public int? GetCargoCapacityTons()
    {
        if (!File.Exists(_loadoutPath)) return null;

        try
        {
            using var stream = new FileStream(_loadoutPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var document = JsonDocument.Parse(stream);

            // A missing Modules gives the default element, whose Undefined kind fails the array
            // check below.
            var modules = document.RootElement.TryGetProperty("Modules", out var element) ? element : default;
            if (modules.ValueKind != JsonValueKind.Array) return null;

            var totalTons = 0;
            foreach (var module in modules.EnumerateArray())
            {
                var itemName = ReadString(module, "Item");
                if (itemName is null || !itemName.Contains("cargorack", StringComparison.OrdinalIgnoreCase))
                    continue;

                var sizeIndex = itemName.IndexOf("_size", StringComparison.OrdinalIgnoreCase);
                if (sizeIndex < 0)
                    continue;

                // Takes the digits right after "_size", so "int_cargorack_size4_class1" gives "4"
                // and adds 1 << 4 = 16 tonnes.
                var sizeDigits = new string(
                    itemName.Skip(sizeIndex + "_size".Length).TakeWhile(char.IsDigit).ToArray());

                // A rack with no digits, or a class outside 1 to 8, is skipped, which also keeps
                // the shift small.
                if (!int.TryParse(sizeDigits, out var sizeClass) || sizeClass is < 1 or > 8)
                    continue;

                totalTons += 1 << sizeClass;
            }

            return totalTons;
        }
        catch (IOException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null unless the element is an object and the property is a JSON number that fits a double.
    /// This lets callers pass a default element safely.
    /// </summary>
    private static double? ReadNumber(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDouble(out var number))
        {
            return null;
        }

        return number;
    }

    /// <summary>
    /// Uses the first three entries and ignores any extra ones. A non-number entry turns into NaN,
    /// and any NaN or infinity makes the whole position null.
    /// </summary>
    private static double[]? ReadPosition(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() < 3)
        {
            return null;
        }

        var position = value.EnumerateArray().Take(3).Select(item =>
            item.ValueKind == JsonValueKind.Number && item.TryGetDouble(out var number) ? number : double.NaN).ToArray();
        return position.Length != 3 || !position.All(double.IsFinite) ? null : position;
    }

    /// <summary>
    /// Euclidean distance in the journal's coordinate units, so (0,0,0) to (3,4,12) gives 13.
    /// </summary>
    private static double Distance(double[] first, double[] second)
    {
        var dx = first[0] - second[0];
        var dy = first[1] - second[1];
        var dz = first[2] - second[2];
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// A null or blank class is never scoopable; DescribeRouteFuel applies this to each waypoint's
    /// StarClass.
    /// </summary>
    private static bool IsScoopable(string? starClass)
    {
        // The first non-blank character of the class is checked, case-insensitively, and must
        // stand alone or before '_': "k" and "M_RedGiant" count, "AeBe" and "MS" do not.
        return starClass?.Trim() is { Length: > 0 } type &&
               "OBAFGKM".Contains(char.ToUpperInvariant(type[0])) &&
               (type.Length == 1 || type[1] == '_');
    }

    /// <summary>
    /// Null when the property is missing, not a number, fractional such as 1.5, or outside the
    /// Int32 range.
    /// </summary>
    private static int? ReadInteger(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var number))
        {
            return null;
        }

        return number;
    }

    /// <summary>
    /// Same rules as ReadInteger, but with the Int64 range, for IDs and balances.
    /// </summary>
    private static long? ReadLong(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out var number))
        {
            return null;
        }

        return number;
    }

    /// <summary>
    /// Only JSON strings count; numbers, booleans and JSON null all give null, as does a non-object
    /// element.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }
}
