/*
 * Checks the answers the lookup services give before any network access. They answer a named
 * engineer from a built-in table, refuse when there is no current location, and reject a module
 * query that is too vague to search. The Announce callback counts its calls, and each test ends by
 * checking that it was never called.
 */
using VenomAI.Elite;
using VenomAI.Services;

namespace VenomAI.Tests;

// Every call here returns before any request is made.
public class LookupTests : TempHome
{
    private static readonly EliteLocation Here = new("Deciat", null!, null!, 6681123623626);
    /// <summary>
    /// Counts the calls made to Announce, which each service receives as a callback.
    /// </summary>
    private int _announced;

    private Task Announce()
    {
        _announced++;
        return Task.CompletedTask;
    }

    [Fact]
    public async Task EngineeringAnswersANamedEngineerFromItsTable()
    {
        using var lookup = new EngineeringLookupService();

        Assert.Equal(
            "Felicity Farseer works at Farseer Inc in Deciat. Their specialties include Frame Shift Drives, thrusters, sensors, scanners.",
            await lookup.TryAnswerAsync("Where is the engineer Felicity Farseer?", Here, Announce));
        // An unrelated question gives null rather than an answer.
        Assert.Null(await lookup.TryAnswerAsync("What's the weather like on Earth?", Here, Announce));
        // Unlock progress is not this service's question.
        Assert.Null(await lookup.TryAnswerAsync("Have I unlocked the engineer Felicity Farseer?", Here, Announce));
        Assert.Equal(
            "I need your current star system from Elite's journal before I can find the nearest engineering services.",
            await lookup.TryAnswerAsync("Find the nearest engineer for thrusters", null, Announce));
        Assert.Equal(0, _announced);
    }

    [Fact]
    public async Task WebLookupsNeedALocationAndAnExactModule()
    {
        using var edcas = new EdcasOutfittingService();
        using var galaxy = new GalaxyDataService();
        ModuleSearchQuery.TryParse("find a 5A power distributor", out var exact);
        // The vague query has no size or rating. Its TryParse result is not checked; only
        // FindAsync's reply to it is.
        ModuleSearchQuery.TryParse("find a power distributor", out var vague);

        Assert.Equal(
            "I need your current star system from Elite's journal before I can search for nearby module stock.",
            await edcas.FindAsync(exact, null, Announce));
        Assert.Equal(
            "I couldn't identify an exact Power Distributor specification. Tell me its slot size and rating, for example, '5A Power Distributor'.",
            await edcas.FindAsync(vague, Here, Announce));
        Assert.Equal(
            "I can't determine your current star system yet. Enter a system in Elite: Dangerous so I can read it from your journal.",
            await galaxy.AnswerAsync("What planets are here?", null, new EliteCargoStatus(0, []), Announce));
        Assert.Equal(0, _announced);
    }
}
