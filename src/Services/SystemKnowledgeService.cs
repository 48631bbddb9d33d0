/*
 * Keeps a saved, per-system store of Elite journal events and answers questions about a system
 * from it. The constructor loads the saved JSON database and then reads every Journal.*.log from
 * the start. Later, Refresh reads only the bytes added since the last remembered offset of each
 * file. Each line is parsed and filed under a system, chosen by its address, by its name, or by
 * the last system seen for body events. A SHA-256 hash of the line keeps duplicates out, and the
 * record is saved after any additions. TryAnswer picks a record from the current location or the
 * question text, then builds a reply from the scans in it.
 */
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VenomAI.Elite;

namespace VenomAI.Services;

public sealed class SystemKnowledgeService
{
    private readonly string _journalFolder;
    private readonly string _databasePath;
    private readonly SystemDatabase _database;
    /// <summary>
    /// Offset just past the last complete line read from each journal, keyed by full path. It lives
    /// only in memory, so every startup rereads whole files and relies on event hashes to skip
    /// lines already stored.
    /// </summary>
    private readonly Dictionary<string, long> _journalOffsets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Refresh, TryAnswer and the startup import all take this lock, so they never touch the
    /// database, the offsets or the active system at the same time.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Set by the last Location, FSDJump, CarrierJump, Docked or Undocked event. Body events
    /// without their own system fields are filed under it.
    /// </summary>
    private string? _activeSystemName;
    private long? _activeSystemAddress;

    public SystemKnowledgeService(string journalFolder)
    {
        _journalFolder = journalFolder;
        _databasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VenomAI",
            "system-knowledge.json");
        // Load must come first, because the import adds to the loaded database and then saves over
        // the file.
        _database = Load();
        ImportJournalHistory();
    }

    /// <summary>
    /// Reads only lines added since the last call and saves when at least one new observation was
    /// stored. It returns that count, so zero means nothing was written.
    /// </summary>
    public int Refresh()
    {
        lock (_gate)
        {
            int newObservations = ReadJournalUpdates();
            if (newObservations > 0)
            {
                Save();
                string systemName = _activeSystemName ?? "the current system";
                Console.WriteLine(
                    $"VENOM: Saved {newObservations} new system observation" +
                    $"{(newObservations == 1 ? "" : "s")} for {systemName}.");
            }

            return newObservations;
        }
    }

    /// <summary>
    /// Ignores the stored offsets and reads every journal in full. Lines already in the saved
    /// database hash the same and are not counted again.
    /// </summary>
    private void ImportJournalHistory()
    {
        lock (_gate)
        {
            int observations = ReadJournalUpdates(readFromStart: true);
            if (observations > 0)
            {
                Save();
                Console.WriteLine(
                    $"VENOM: Imported {observations} system observations from Elite's journal history.");
            }
        }
    }

    /// <summary>
    /// A null result means local data has no answer. The checks run in order: scoopable-star
    /// questions, then body questions, then the station and trade handoff, then a general summary.
    /// </summary>
    public string? TryAnswer(string question, EliteLocation? currentLocation)
    {
        lock (_gate)
        {
            var record = FindRecord(question, currentLocation);
            if (record is null || record.Observations.Count == 0)
                return null;

            // Keywords are matched against a lowercased copy, so the lowercase terms below match
            // regardless of the case the user typed.
            string text = question.ToLowerInvariant();
            // A body scanned more than once counts once, with its latest scan.
            var scans = record.Observations
                .Where(item => item.Event.Equals("Scan", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Data)
                .GroupBy(scan => ReadText(scan, "BodyName") ?? scan.GetRawText())
                .Select(group => group.Last())
                .ToList();

            // This branch comes first, so "which scanned star is scoopable" is answered here, not
            // by the body branch.
            if (ContainsAny(text, "scoopable", "fuel star", "fuel scoop"))
            {
                // The first match in observation order wins. A default JsonElement has ValueKind
                // Undefined, which is how "no match" is detected.
                var scoopable = scans.FirstOrDefault(IsScoopableStar);
                if (scoopable.ValueKind == JsonValueKind.Object)
                {
                    return $"Your recorded scan data for {record.Name} shows a scoopable " +
                        $"{ReadText(scoopable, "StarType") ?? ReadText(scoopable, "StarClass") ?? "star"}: " +
                        $"{ReadText(scoopable, "BodyName") ?? "name unavailable"}.";
                }

                // With no star scans at all, the method returns null instead of claiming the
                // system has no scoopable star.
                bool hasStarScan = scans.Any(IsStarScan);
                return hasStarScan
                    ? $"Your recorded scans don't show a scoopable star in {record.Name}. " +
                      "The local scan data may not cover the whole system."
                    : null;
            }

            // Because matching is by substring, "planets" and "scanned" also select this branch.
            if (ContainsAny(text, "planet", "body", "bodies", "scan", "discovered"))
            {
                var bodySource = scans.AsEnumerable();
                // Any question containing "planet" narrows the list to scans that have a
                // PlanetClass, which drops stars.
                if (text.Contains("planet", StringComparison.Ordinal))
                {
                    bodySource = bodySource.Where(IsPlanetScan);
                }

                // Nearest first by DistanceFromArrivalLS. Bodies with no distance sort last
                // through double.MaxValue.
                var bodies = bodySource
                    .OrderBy(item => ReadNumber(item, "DistanceFromArrivalLS") ?? double.MaxValue)
                    .ToList();

                if (bodies.Count > 0)
                {
                    // At most ten bodies are listed, but the counts below use every scanned body.
                    string list = string.Join("; ", bodies.Take(10).Select(DescribeBody));
                    int? bodyCount = ReadBodyCount(record);
                    string more = bodyCount is int total
                        ? $" Elite reports {total} bodies in the system; I have detailed scan data for {scans.Count} of them."
                        : $" I have detailed scan data for {scans.Count} bodies.";
                    return $"From your locally recorded scans of {record.Name}: {list}.{more}";
                }

                // Reached when nothing matched (no scans, or no planet scans for a planet
                // question) but an FSSDiscoveryScan recorded a body count.
                if (ReadBodyCount(record) is int knownBodyCount)
                {
                    return $"Your journal records {knownBodyCount} bodies in {record.Name}, but it doesn't have detailed scans for them yet.";
                }

                return null;
            }

            // GalaxyDataService answers these, so the summary leaves them to it.
            if (ContainsAny(text, "station", "bounty", "commodity", "commodities", "market", "trade", "buy", "purchase", "sell", "deliver",
                    "nearby system", "nearest system", "nearby star system", "nearest star system"))
                return null;

            // Every other question gets a summary. The observation count covers every stored
            // event, not only scans.
            int observationCount = record.Observations.Count;
            int scanCount = scans.Count;
            int? reportedBodyCount = ReadBodyCount(record);
            string scanSummary = scanCount > 0
                ? $" I have detailed data for {scanCount} scanned bodies"
                : " I don't have detailed body scans yet";
            string bodySummary = reportedBodyCount is int reported
                ? $"; Elite reported {reported} bodies"
                : "";
            // Lists up to five distinct star names, case-insensitively. A scan without a BodyName
            // falls back to its StarType, and blank entries are dropped.
            string stars = string.Join(", ", scans
                .Where(IsStarScan)
                .Select(item => ReadText(item, "BodyName") ?? ReadText(item, "StarType"))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5));
            string starSummary = string.IsNullOrWhiteSpace(stars)
                ? ""
                : ". Recorded stars include " + stars;

            return $"I have {observationCount} locally saved journal observations for {record.Name}.{scanSummary}{bodySummary}{starSummary}.";
        }
    }

    /// <summary>
    /// Files are processed in case-insensitive file-name order, because the active system carries
    /// over from one file to the next. Returns how many new observations were stored.
    /// </summary>
    private int ReadJournalUpdates(bool readFromStart = false)
    {
        string[] paths;
        try
        {
            paths = Directory.GetFiles(_journalFolder, "Journal.*.log");
        }
        catch (IOException)
        {
            // A missing folder throws DirectoryNotFoundException, which is an IOException, so it
            // yields zero.
            return 0;
        }

        int added = 0;
        foreach (string path in paths.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // A file not seen before starts at offset 0, since GetValueOrDefault returns 0 for
                // a missing key.
                long offset = readFromStart ? 0L : _journalOffsets.GetValueOrDefault(path);
                var lines = ReadNewLines(path, offset, out long endOffset);
                foreach (string line in lines)
                {
                    if (ProcessJournalLine(line))
                    {
                        added++;
                    }
                }

                // The offset is stored only after all its lines were processed. If reading throws,
                // the old offset stays and the same bytes are read again next time.
                _journalOffsets[path] = endOffset;
            }
            catch (IOException)
            {
                // Elite may still be writing the active journal line.
            }
        }

        return added;
    }

    /// <summary>
    /// True only when the line is JSON with an event name, can be tied to a system, and has not
    /// been stored before. Malformed lines return false through the JsonException catch.
    /// </summary>
    private bool ProcessJournalLine(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            string? eventName = ReadText(root, "event");
            if (string.IsNullOrWhiteSpace(eventName))
                return false;

            string? starName = ReadText(root, "StarSystem");
            long? systemAddress = ReadLong(root, "SystemAddress");
            // A missing field keeps the previous value, so an event that carries only a name does
            // not clear the stored address.
            bool systemScoped = eventName is
                "Location" or "FSDJump" or "CarrierJump" or "Docked" or "Undocked";
            if (systemScoped)
            {
                _activeSystemName = starName ?? _activeSystemName;
                _activeSystemAddress = systemAddress ?? _activeSystemAddress;
            }

            bool bodyScoped = eventName is
                "Scan" or "FSSDiscoveryScan" or "FSSAllBodiesFound" or
                "FSSBodySignals" or "ScanBaryCentre" or "FSSSignalDiscovered" or
                "SAASignalsFound" or "SAAScanComplete" or "NavBeaconScan" or
                "DiscoveryScan" or "CodexEntry";
            // Body events with no system fields inherit the active system. Any other event without
            // them is dropped just below.
            if (starName is null && systemAddress is null && bodyScoped)
            {
                starName = _activeSystemName;
                systemAddress = _activeSystemAddress;
            }

            if (starName is null && systemAddress is null)
                return false;

            // Example: address 123 gives the key "123", and a name-only " Sol " gives "name:sol".
            string key = systemAddress?.ToString(CultureInfo.InvariantCulture)
                ?? "name:" + starName!.Trim().ToLowerInvariant();
            if (!_database.Systems.TryGetValue(key, out var record))
            {
                record = new SystemRecord
                {
                    SystemAddress = systemAddress,
                    Name = starName ?? "Unknown system"
                };
                _database.Systems[key] = record;
            }

            // A later event's name replaces the stored one, while the address is filled in only
            // when it was missing.
            if (!string.IsNullOrWhiteSpace(starName))
                record.Name = starName;
            record.SystemAddress ??= systemAddress;

            // The hash of the exact line text is the duplicate check, so a line is skipped only
            // when it matches byte for byte.
            string eventHash = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(line)));
            if (!record.SeenEventHashes.Add(eventHash))
                return false;

            // Clone detaches the data from the JsonDocument disposed when this method returns, so
            // it can be kept and serialized later.
            record.Observations.Add(new SystemObservation(
                eventName,
                ReadText(root, "timestamp"),
                root.Clone()));
            // Follows the most recently processed line, not the latest timestamp.
            record.LastObservedAt = ReadText(root, "timestamp");
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lookup order is the current location's address, then its name, then stored names found in
    /// the question. A known current system is always chosen, even when the question names another.
    /// Among name matches, the longest wins, so a name containing a shorter one is preferred.
    /// </summary>
    private SystemRecord? FindRecord(string question, EliteLocation? currentLocation)
    {
        if (currentLocation?.SystemAddress is long systemAddress &&
            _database.Systems.TryGetValue(
                systemAddress.ToString(CultureInfo.InvariantCulture),
                out var current))
        {
            return current;
        }

        if (currentLocation is not null)
        {
            var currentByName = _database.Systems.Values.FirstOrDefault(item =>
                item.Name.Equals(
                    currentLocation.SystemName,
                    StringComparison.OrdinalIgnoreCase));
            if (currentByName is not null)
                return currentByName;
        }

        return _database.Systems.Values
            .Where(item => !string.IsNullOrWhiteSpace(item.Name) &&
                           question.Contains(item.Name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.Name.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Takes the BodyCount of the last FSSDiscoveryScan that has one, and null when none does.
    /// </summary>
    private int? ReadBodyCount(SystemRecord record)
    {
        return record.Observations
            .Where(item => item.Event.Equals("FSSDiscoveryScan", StringComparison.OrdinalIgnoreCase))
            .Select(item => ReadInt(item.Data, "BodyCount"))
            .LastOrDefault(value => value.HasValue);
    }

    /// <summary>
    /// Example: a scan "A 1" with PlanetClass "Icy body", Landable true and a distance of 1234.56
    /// gives "A 1 (Icy body, landable, 1234.6 light-seconds from arrival)".
    /// </summary>
    private static string DescribeBody(JsonElement body)
    {
        string name = ReadText(body, "BodyName") ?? "unnamed body";
        string kind = ReadText(body, "PlanetClass") ?? ReadText(body, "StarType") ??
                      ReadText(body, "StarClass") ?? "body";
        string distance = ReadNumber(body, "DistanceFromArrivalLS") is double ls
            ? $", {ls:0.#} light-seconds from arrival"
            : "";
        string landable = ReadBool(body, "Landable") == true ? ", landable" : "";
        return $"{name} ({kind}{landable}{distance})";
    }

    /// <summary>
    /// Matches when the trimmed type is a substring of the string below. So "K" and "M" match,
    /// while "M_RedGiant" and "DA" do not.
    /// </summary>
    private static bool IsScoopableStar(JsonElement body)
    {
        if (!IsStarScan(body)) return false;
        string? type = ReadText(body, "StarType") ?? ReadText(body, "StarClass");
        return type is not null && "KGBFOAM".Contains(type.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A scan counts as a star when it has a string StarType or StarClass.
    /// </summary>
    private static bool IsStarScan(JsonElement body) =>
        ReadText(body, "StarType") is not null || ReadText(body, "StarClass") is not null;

    private static bool IsPlanetScan(JsonElement body) =>
        ReadText(body, "PlanetClass") is not null;

    /// <summary>
    /// Returns only complete lines after the offset and sets endOffset just past the last newline,
    /// so a partly written final line is left for the next call.
    /// </summary>
    private static IReadOnlyList<string> ReadNewLines(string path, long offset, out long endOffset)
    {
        endOffset = offset;
        // ReadWrite and Delete sharing let the file be opened while another process still has it
        // open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // A file shorter than the stored offset is treated as replaced and read again from the
        // start.
        if (stream.Length < offset)
        {
            offset = 0;
            endOffset = 0;
        }

        stream.Position = offset;
        // The buffer is sized to the unread tail, capped at int.MaxValue bytes.
        byte[] bytes = new byte[Math.Min(stream.Length - offset, int.MaxValue)];
        int total = 0;
        while (total < bytes.Length)
        {
            int read = stream.Read(bytes, total, bytes.Length - total);
            if (read == 0) break;
            total += read;
        }

        if (total == 0)
            return Array.Empty<string>();

        // Example: offset 100 and 50 new bytes whose last newline is at index 39 give endOffset
        // 140, leaving 10 bytes for later. With no newline, nothing is consumed.
        int newline = Array.LastIndexOf(bytes, (byte)'\n', Math.Max(0, total - 1));
        if (newline < 0)
            return Array.Empty<string>();

        endOffset = offset + newline + 1;
        string text = Encoding.UTF8.GetString(bytes, 0, newline + 1);
        // TrimEntries strips the \r from CRLF endings, and RemoveEmptyEntries drops blank lines.
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// A missing file, an IO or JSON error, or a JSON null all yield an empty database.
    /// </summary>
    private SystemDatabase Load()
    {
        try
        {
            if (File.Exists(_databasePath))
            {
                return JsonSerializer.Deserialize<SystemDatabase>(File.ReadAllText(_databasePath)) ??
                       new SystemDatabase();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            Console.WriteLine("VENOM: Couldn't read saved system knowledge: " + ex.Message);
        }

        return new SystemDatabase();
    }

    /// <summary>
    /// Writes a .tmp file and moves it over the real path, so a failed write leaves the previous
    /// database in place. IO errors are printed and otherwise ignored.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
            string temp = _databasePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_database, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
            File.Move(temp, _databasePath, overwrite: true);
        }
        catch (IOException ex)
        {
            Console.WriteLine("VENOM: Couldn't save system knowledge: " + ex.Message);
        }
    }

    /// <summary>
    /// Null for a missing property or any non-string value, which lets callers chain fallbacks with
    /// ??.
    /// </summary>
    private static string? ReadText(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private static long? ReadLong(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.TryGetInt64(out long result)
            ? result : null;

    private static int? ReadInt(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.TryGetInt32(out int result)
            ? result : null;

    private static double? ReadNumber(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.TryGetDouble(out double result)
            ? result : null;

    /// <summary>
    /// Only JSON true or false is read, and anything else gives null.
    /// </summary>
    private static bool? ReadBool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : null;

    /// <summary>
    /// Ordinal, case-sensitive substring tests, which is why callers pass lowercased text.
    /// </summary>
    private static bool ContainsAny(string text, params string[] terms) =>
        terms.Any(text.Contains);

    /// <summary>
    /// Keyed by the string form of a system address, or by "name:" plus the lowercase name.
    /// </summary>
    private sealed class SystemDatabase
    {
        public Dictionary<string, SystemRecord> Systems { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// SeenEventHashes is saved along with the observations, so duplicate detection carries over
    /// across restarts.
    /// </summary>
    private sealed class SystemRecord
    {
        public long? SystemAddress { get; set; }
        public string Name { get; set; } = "";
        public string? LastObservedAt { get; set; }
        public HashSet<string> SeenEventHashes { get; set; } = new(StringComparer.Ordinal);
        public List<SystemObservation> Observations { get; set; } = new();
    }

    /// <summary>
    /// Data holds the whole journal line as a cloned JsonElement, which is written back out as JSON
    /// when saving.
    /// </summary>
    private sealed record SystemObservation(string Event, string? Timestamp, JsonElement Data);
}
