/*
 * Writes an Elite journal into the game folder and checks that SystemKnowledgeService answers
 * questions about the current system from the scans recorded in it. EliteStatusService supplies
 * the journal folder, and EliteLocationMemoryService works out the current system from the FSDJump
 * line. Questions it cannot answer, or questions about systems it has no records for, return null.
 * A second test checks that Refresh reads only new lines and that a new instance does not count
 * repeated events twice.
 */
using VenomAI.Elite;
using VenomAI.Services;

namespace VenomAI.Tests;

public class SystemKnowledgeTests : TempHome
{
    /// <summary>
    /// This JSON fragment is spliced into every event so that they all name the same system.
    /// </summary>
    private const string Sol = "\"StarSystem\":\"Sol\", \"SystemAddress\":10477373803";
    private static readonly string Jump = $$"""{ "timestamp":"2026-12-14T12:00:00Z", "event":"FSDJump", {{Sol}}, "StarPos":[0.0,0.0,0.0] }""";
    private static readonly string Star = $$"""{ "timestamp":"2026-12-14T12:00:20Z", "event":"Scan", "ScanType":"AutoScan", "BodyName":"Sol", "BodyID":0, {{Sol}}, "DistanceFromArrivalLS":0.0, "StarType":"G" }""";
    private static readonly string Earth = $$"""{ "timestamp":"2026-12-14T12:01:00Z", "event":"Scan", "ScanType":"Detailed", "BodyName":"Earth", "BodyID":3, {{Sol}}, "DistanceFromArrivalLS":500.2, "PlanetClass":"Earthlike body", "Landable":false }""";

    private string Journal => Path.Combine(GameFolder, "Journal.2026-12-14T120000.01.log");

    [Fact]
    public void ScansAnswerBodiesAndScoopableStar()
    {
        File.WriteAllLines(Journal, [
            Jump,
            """{ "timestamp":"2026-12-14T12:00:10Z", "event":"FSSDiscoveryScan", "Progress":0.5, "BodyCount":4, "NonBodyCount":0, "SystemName":"Sol", "SystemAddress":10477373803 }""",
            Star,
            // Earth is scanned twice, first on arrival and then in detail.
            Earth.Replace("12:01:00", "12:00:30").Replace("Detailed", "AutoScan"),
            $$"""{ "timestamp":"2026-12-14T12:02:00Z", "event":"Scan", "ScanType":"Detailed", "BodyName":"Mars", "BodyID":4, {{Sol}}, "DistanceFromArrivalLS":700, "PlanetClass":"High metal content body", "Landable":true }""",
            Earth]);
        var elite = new EliteStatusService();
        var knowledge = new SystemKnowledgeService(elite.JournalFolder);
        // The location comes from the Jump line, so `here` is Sol.
        var here = new EliteLocationMemoryService(elite).CurrentLocation;

        // Earth appears once even though it was scanned twice. Landable is only mentioned when it
        // is true, and the 3 comes from the distinct bodies Sol, Earth and Mars, checked against
        // the BodyCount of 4.
        Assert.Equal(
            "From your locally recorded scans of Sol: Earth (Earthlike body, 500.2 light-seconds from arrival); Mars (High metal content body, landable, 700 light-seconds from arrival). Elite reports 4 bodies in the system; I have detailed scan data for 3 of them.",
            knowledge.TryAnswer("Which planets are in this system?", here));
        // The star class comes from the StarType of the Star scan.
        Assert.Equal("Your recorded scan data for Sol shows a scoopable G: Sol.", knowledge.TryAnswer("Is there a scoopable star here?", here));
        // Stations, bounties, markets and nearby systems are left to the galaxy lookups.
        Assert.Null(knowledge.TryAnswer("What stations are in this system?", here));
        // Achenar is not in the records, so no answer is given.
        Assert.Null(knowledge.TryAnswer("What bodies are in Achenar?", new EliteLocation("Achenar", null!, null!, 164098653)));
    }

    [Fact]
    public void RefreshReadsNewLinesAndRereadsAddNothing()
    {
        File.WriteAllLines(Journal, [Jump, Star]);
        // The constructor reads the lines already in the file, Jump and Star.
        var knowledge = new SystemKnowledgeService(new EliteStatusService().JournalFolder);

        File.AppendAllLines(Journal, [Earth]);
        // Only the Earth line that was appended is new, so the count is 1, and the second call
        // finds nothing new.
        Assert.Equal(1, knowledge.Refresh());
        Assert.Equal(0, knowledge.Refresh());

        // A new instance loads the saved records and rereads the whole journal; the event hashes drop the repeats.
        Assert.Equal(
            "I have 3 locally saved journal observations for Sol. I have detailed data for 2 scanned bodies. Recorded stars include Sol.",
            new SystemKnowledgeService(new EliteStatusService().JournalFolder).TryAnswer("Tell me about Sol", null));
    }
}
