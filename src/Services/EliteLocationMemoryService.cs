/*
 * Keeps a saved memory of the player's current star system, home system and visited systems in a
 * JSON file under local application data. The constructor loads that file, fills an empty visit
 * list from the status service's visited locations, records the current location and then saves.
 * Record updates the current location and moves a newly entered system to the end of the visit
 * list. Save writes to a temporary file and then moves it over the saved one.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using VenomAI.Elite;

namespace VenomAI.Services;

public sealed class EliteLocationMemoryService
{
    private readonly EliteStatusService _status;
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VenomAI", "navigation.json");
    private readonly object _gate = new();
    private LocationMemory _memory;
    // Set when the saved file exists but couldn't be read, so this session doesn't replace it.
    private bool _savedFileUnread;

    public EliteLocationMemoryService(EliteStatusService status)
    {
        _status = status;
        _memory = Load();
        if (_memory.VisitedSystems.Count == 0)
            foreach (var location in _status.GetVisitedLocations()) Record(location, false);
        Refresh();
        Save();
    }

    public EliteLocation? CurrentLocation { get { lock (_gate) return _memory.CurrentLocation; } }
    public string? HomeSystem { get { lock (_gate) return _memory.HomeSystem; } }

    public void Refresh()
    {
        var location = _status.GetCurrentLocation();
        if (location is not null) Record(location, true);
    }

    public bool SetHomeToCurrent()
    {
        lock (_gate) { if (_memory.CurrentLocation is null) return false; _memory.HomeSystem = _memory.CurrentLocation.SystemName; }
        Save(); return true;
    }

    public void SetHomeSystem(string system)
    {
        lock (_gate) _memory.HomeSystem = system.Trim();
        Save();
    }

    public string DescribeVisitedSystems()
    {
        lock (_gate)
        {
            if (_memory.VisitedSystems.Count == 0) return "I haven't found any recorded star-system visits in your Elite journal yet.";
            var recent = _memory.VisitedSystems.TakeLast(8).Select(item => item.Name);
            return $"You've visited {_memory.VisitedSystems.Count} recorded star systems. The most recent include {string.Join(", ", recent)}.";
        }
    }

    private void Record(EliteLocation location, bool persist)
    {
        var changed = false;
        lock (_gate)
        {
            // This is true when no location is held yet or the system name differs, ignoring case;
            // a repeat of the same system only replaces the location details.
            changed = _memory.CurrentLocation?.SystemName.Equals(location.SystemName, StringComparison.OrdinalIgnoreCase) != true;
            _memory.CurrentLocation = location;
            if (changed)
            {
                // Dropping the old entry keeps each name once and the list ordered by latest
                // entry: with [A, B, C], entering A gives [B, C, A], which is why TakeLast in
                // DescribeVisitedSystems returns the most recent systems.
                _memory.VisitedSystems.RemoveAll(item => item.Name.Equals(location.SystemName, StringComparison.OrdinalIgnoreCase));
                _memory.VisitedSystems.Add(new VisitedSystem(location.SystemName, DateTimeOffset.Now));
            }
        }
        if (changed) Console.WriteLine($"VENOM: Current star system: {location.SystemName}.");
        if (changed && persist) Save();
    }

    private LocationMemory Load()
    {
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<LocationMemory>(File.ReadAllText(_path)) ?? new() : new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { _savedFileUnread = ex is IOException; Console.WriteLine($"VENOM: Couldn't read saved navigation memory: {ex.Message}"); }
        // Only an IOException sets the flag, so a file with invalid JSON is overwritten by the
        // next save.
        return new();
    }

    private void Save()
    {
        if (_savedFileUnread) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            // Serializing under the lock keeps other threads from changing the list while it is
            // written.
            lock (_gate) File.WriteAllText(temp, JsonSerializer.Serialize(_memory, new JsonSerializerOptions { WriteIndented = true }));
            // The saved file is replaced only after the full text is on disk, so a failed write
            // leaves the previous file intact.
            File.Move(temp, _path, true);
        }
        catch (IOException ex) { Console.WriteLine($"VENOM: Couldn't save navigation memory: {ex.Message}"); }
    }

    private sealed class LocationMemory
    {
        public EliteLocation? CurrentLocation { get; set; }
        public string? HomeSystem { get; set; }
        public List<VisitedSystem> VisitedSystems { get; set; } = new();
    }

    private sealed record VisitedSystem(string Name, DateTimeOffset LastVisited);
}
