/*
 * Keeps a capped list of short remembered facts in a JSON file under the local application data
 * folder and loads it once in the constructor. The user's preferred name and the assistant's name
 * are stored as ordinary entries marked by a fixed prefix, so naming, recall and forgetting all
 * work on the same list. Every public member takes one lock before it touches the list, and every
 * change is written back through SaveLocked while that lock is held. The list keeps insertion
 * order, and when it grows past the cap the oldest entries are dropped first.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VenomAI.Services;

/// <summary>Stores private, durable facts and preferences in the local user data folder.</summary>
public sealed class VenomMemoryService
{
    /// <summary>
    /// Common words that GetRelevant leaves out of a query, so they never add to a match score.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "that", "this", "with", "from", "what", "when", "where",
        "which", "about", "have", "would", "could", "should", "tell", "know", "remember"
    };

    /// <summary>
    /// Matched as plain substrings anywhere in a fact, so the trailing spaces keep "like " from
    /// matching inside longer words, while "never" also matches inside "nevertheless".
    /// </summary>
    private static readonly string[] PreferenceMarkers =
    {
        "prefers", "prefer ", "likes", "like ", "dislikes", "dislike ", "wants", "want ", "always", "never", "please"
    };

    private const string NameMemoryPrefix = "Preferred name: ";
    private const string AiNameMemoryPrefix = "AI name and wake word: ";
    private const int MaximumMemories = 150;
    private const int MaximumMemoryLength = 320;
    private readonly List<MemoryEntry> _memories;
    private readonly object _gate = new();
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VenomAI", "memory.json");

    public VenomMemoryService()
    {
        _memories = Load();
    }

    /// <summary>Preferred name for addressing the user; defaults to neutral Commander.</summary>
    public string UserName
    {
        get
        {
            lock (_gate)
            {
                // Takes the last entry whose prefix matches, ignoring case, and slices off the
                // fixed-length prefix to leave only the stored name.
                var saved = _memories.LastOrDefault(item => item.Fact.StartsWith(NameMemoryPrefix, StringComparison.OrdinalIgnoreCase))
                    ?.Fact[NameMemoryPrefix.Length..].Trim();
                return string.IsNullOrWhiteSpace(saved) ? "Commander" : saved;
            }
        }
    }

    public void SetUserName(string name)
    {
        var normalized = Normalize(name);
        // IsSafe also enforces the 320-character limit, but the 40-character check here is the
        // tighter one.
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Length > 40 || !IsSafe(normalized))
        {
            throw new ArgumentException("Enter a name between 1 and 40 characters.", nameof(name));
        }

        lock (_gate)
        {
            // Earlier name entries are removed before the new one is added, so at most one name
            // entry exists and it sits at the end of the list, where trimming reaches it last.
            _memories.RemoveAll(item => item.Fact.StartsWith(NameMemoryPrefix, StringComparison.OrdinalIgnoreCase));
            _memories.Add(new MemoryEntry(NameMemoryPrefix + normalized, DateTimeOffset.UtcNow));
            while (_memories.Count > MaximumMemories)
            {
                _memories.RemoveAt(0);
            }

            SaveLocked();
        }
    }

    /// <summary>User-chosen display name and wake word ("call me X"); defaults to Venom.</summary>
    public string AiName
    {
        get
        {
            lock (_gate)
            {
                var saved = _memories.LastOrDefault(item => item.Fact.StartsWith(AiNameMemoryPrefix, StringComparison.OrdinalIgnoreCase))
                    ?.Fact[AiNameMemoryPrefix.Length..].Trim();
                return string.IsNullOrWhiteSpace(saved) ? "Venom" : saved;
            }
        }
    }

    public void SetAiName(string name)
    {
        var normalized = Normalize(name);
        // For example, "Nova-7" passes, while "7Nova" fails because it starts with a digit and
        // "Nova 7" fails because of the space.
        if (normalized.Length is < 2 or > 32
            || !char.IsLetter(normalized[0])
            || !normalized.All(character => char.IsLetterOrDigit(character) || character == '-'))
        {
            throw new ArgumentException("Use one wake-word name (2–32 letters, numbers, or hyphens; start with a letter).", nameof(name));
        }

        lock (_gate)
        {
            _memories.RemoveAll(item => item.Fact.StartsWith(AiNameMemoryPrefix, StringComparison.OrdinalIgnoreCase));
            _memories.Add(new MemoryEntry(AiNameMemoryPrefix + normalized, DateTimeOffset.UtcNow));
            while (_memories.Count > MaximumMemories)
            {
                _memories.RemoveAt(0);
            }

            SaveLocked();
        }
    }

    public IReadOnlyList<string> Add(IEnumerable<string> facts)
    {
        var added = new List<string>();
        lock (_gate)
        {
            foreach (var raw in facts)
            {
                var fact = Normalize(raw);
                // Entries added earlier in this same batch are already in the list, so duplicates
                // inside one call are skipped as well, with case ignored.
                if (!IsSafe(fact) || _memories.Any(item => item.Fact.Equals(fact, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                _memories.Add(new MemoryEntry(fact, DateTimeOffset.UtcNow));
                added.Add(fact);
            }

            // Trimming happens once, after the whole batch, and removes the oldest entries first.
            // The list is saved only when something was accepted, since a trim cannot be needed
            // otherwise.
            while (_memories.Count > MaximumMemories)
            {
                _memories.RemoveAt(0);
            }

            if (added.Count > 0)
            {
                SaveLocked();
            }
        }

        // Holds only the accepted facts, in their normalized form.
        return added;
    }

    /// <summary>Returns relevant memories, preferences, and identity as private chat context.</summary>
    public IReadOnlyList<string> GetRelevant(string query)
    {
        lock (_gate)
        {
            if (_memories.Count == 0)
            {
                return Array.Empty<string>();
            }

            var terms = Regex.Matches(query.ToLowerInvariant(), "[a-z0-9']{3,}")
                .Select(match => match.Value)
                .Where(term => !StopWords.Contains(term))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var scored = _memories.Select(memory =>
            {
                var sharedTermCount = Regex.Matches(memory.Fact.ToLowerInvariant(), "[a-z0-9']{3,}")
                    .Select(match => match.Value)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count(terms.Contains);
                var isPreference = PreferenceMarkers.Any(marker => memory.Fact.Contains(marker, StringComparison.OrdinalIgnoreCase));
                return (Memory: memory, Score: sharedTermCount, IsPreference: isPreference);
            }).ToList();

            // Up to 8 memories that share at least one word are kept, with ties broken by newest
            // first.
            var relevant = scored.Where(item => item.Score > 0)
                .OrderByDescending(item => item.Score)
                .ThenByDescending(item => item.Memory.SavedAt)
                .Take(8)
                .Select(item => item.Memory)
                .ToList();

            // Up to 4 of the newest preference entries are appended even when they share no words
            // with the query, skipping any that are already listed.
            foreach (var preference in scored.Where(item => item.IsPreference)
                         .OrderByDescending(item => item.Memory.SavedAt)
                         .Select(item => item.Memory)
                         .Take(4))
            {
                if (relevant.All(item => item != preference))
                {
                    relevant.Add(preference);
                }
            }

            var identity = _memories.LastOrDefault(item => item.Fact.StartsWith(NameMemoryPrefix, StringComparison.OrdinalIgnoreCase));
            if (identity is not null && relevant.All(item => item != identity))
            {
                // The name entries are inserted at the front, the assistant's last so it ends up
                // first, which keeps them ahead of the final cut of 12.
                relevant.Insert(0, identity);
            }

            var aiIdentity = _memories.LastOrDefault(item => item.Fact.StartsWith(AiNameMemoryPrefix, StringComparison.OrdinalIgnoreCase));
            if (aiIdentity is not null && relevant.All(item => item != aiIdentity))
            {
                relevant.Insert(0, aiIdentity);
            }

            // At most 8 + 4 + 2 = 14 entries can collect, so the cut to 12 drops trailing
            // preferences first.
            return relevant.Take(12).Select(item => item.Fact).ToArray();
        }
    }

    public string Describe()
    {
        lock (_gate)
        {
            if (_memories.Count == 0)
            {
                // The lock is reentrant, so reading UserName here under the same lock does not
                // deadlock. The list is empty on this branch, so the name is always "Commander".
                return "I don't have anything saved in long-term memory yet. I address you as " + UserName + ".";
            }

            var recent = string.Join("; ", _memories.TakeLast(12).Select(item => item.Fact));
            var older = _memories.Count > 12 ? $". I have {_memories.Count - 12} older memories as well." : ".";
            return $"Here's what I remember: {recent}{older}";
        }
    }

    public int Forget(string target)
    {
        lock (_gate)
        {
            int removed;
            // "ALL" also clears both name entries, so the names fall back to Commander and Venom.
            if (string.Equals(target?.Trim(), "ALL", StringComparison.OrdinalIgnoreCase))
            {
                removed = _memories.Count;
                _memories.Clear();
            }
            else
            {
                // A target of only quotes, periods or semicolons normalizes to nothing.
                if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(Normalize(target)))
                {
                    return 0;
                }

                var normalizedTarget = Normalize(target);

                // A match goes both ways: an entry is removed if it contains the target, or if the
                // target contains the whole entry. So "tea" removes "likes tea with milk".
                removed = _memories.RemoveAll(item =>
                    item.Fact.Contains(normalizedTarget, StringComparison.OrdinalIgnoreCase) ||
                    normalizedTarget.Contains(item.Fact, StringComparison.OrdinalIgnoreCase));
            }

            if (removed > 0)
            {
                SaveLocked();
            }

            return removed;
        }
    }

    private List<MemoryEntry> Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // A file holding JSON null gives an empty list. IO or JSON errors are logged and
                // also give an empty list, and other exceptions propagate.
                return JsonSerializer.Deserialize<List<MemoryEntry>>(File.ReadAllText(_path)) ?? [];
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            Console.WriteLine("VENOM: Couldn't read saved memory: " + exception.Message);
        }

        return [];
    }

    private void SaveLocked()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The JSON is written to a side file first and then moved over the real file, so a
            // write that fails partway leaves the previous memory.json in place.
            var temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_memories, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporaryPath, _path, overwrite: true);
        }
        catch (IOException exception)
        {
            Console.WriteLine("VENOM: Couldn't save memory: " + exception.Message);
        }
    }

    /// <summary>
    /// Trims whitespace, then quotes, apostrophes, spaces, periods and semicolons from both ends.
    /// For example, "  \"likes tea.\" " becomes "likes tea".
    /// </summary>
    private static string Normalize(string value) =>
        value.Trim().Trim('"', '\'', ' ', '.', ';');

    private static bool IsSafe(string fact)
    {
        if (string.IsNullOrWhiteSpace(fact) || fact.Length > MaximumMemoryLength)
        {
            return false;
        }

        var lower = fact.ToLowerInvariant();
        // The phrases are matched as substrings of the lowercased fact, so any fact containing one
        // of them, or "sk-", is rejected wherever it appears.
        return !(new[] { "password", "passphrase", "api key", "secret key", "access token", "bearer token" }.Any(lower.Contains)
              || lower.Contains("sk-"));
    }

    private sealed class MemoryEntry
    {
        /// <summary>
        /// The parameterless constructor and the public setters let JsonSerializer rebuild entries
        /// when the file is loaded.
        /// </summary>
        public MemoryEntry()
        {
        }

        public MemoryEntry(string fact, DateTimeOffset savedAt)
        {
            Fact = fact;
            SavedAt = savedAt;
        }

        public string Fact { get; set; } = "";
        public DateTimeOffset SavedAt { get; set; }
    }
}
