/*
 * Writes journal files into the game folder and checks what EliteLocationMemoryService derives
 * from them. It gives the current system and station, the visited systems in order of last visit,
 * and a home system that a new instance reads back. Refresh picks up lines appended since the last
 * read. The last test checks that when the saved navigation file cannot be opened, the home reads
 * as null and the file stays intact for a later instance.
 */
using VenomAI.Elite;
using VenomAI.Services;

namespace VenomAI.Tests;

public class LocationTests : TempHome
{
    /// <summary>
    /// Builds one journal line with a fixed timestamp. The extra text is pasted inside the object,
    /// so it must begin with a comma.
    /// </summary>
    private static string Line(string name, string system, int address, string extra = "") =>
        $$"""{ "timestamp":"2026-12-14T12:00:00Z", "event":"{{name}}", "StarSystem":"{{system}}", "SystemAddress":{{address}}{{extra}} }""";

    [Fact]
    public void JournalGivesSystemStationHomeAndVisitsInOrder()
    {
        // The older file's Sol visit repeats in today's file, and the count below still comes to
        // three distinct systems.
        File.WriteAllLines(Path.Combine(GameFolder, "Journal.2026-12-13T090000.01.log"), [Line("Location", "Sol", 1)]);
        var today = Path.Combine(GameFolder, "Journal.2026-12-14T120000.01.log");
        File.WriteAllLines(today, [
            Line("FSDJump", "Alpha", 2), Line("FSDJump", "Sol", 1), Line("FSDJump", "Beta", 3),
            Line("Docked", "Beta", 3, """, "StationName":"Ray Port", "StationType":"Coriolis" """)]);

        var memory = new EliteLocationMemoryService(new EliteStatusService());

        Assert.Equal(("Beta", "Ray Port"), (memory.CurrentLocation!.SystemName, memory.CurrentLocation.StationName));
        // A system visited again moves to the end; the docking in Beta adds no visit.
        Assert.Equal("You've visited 3 recorded star systems. The most recent include Alpha, Sol, Beta.", memory.DescribeVisitedSystems());
        Assert.True(memory.SetHomeToCurrent());

        // The game's Undocked event names the station but not the system.
        File.AppendAllLines(today, ["""{ "timestamp":"2026-12-14T12:05:00Z", "event":"Undocked", "StationName":"Ray Port", "StationType":"Coriolis", "MarketID":1 }"""]);
        memory.Refresh();
        Assert.Equal(("Beta", null), (memory.CurrentLocation!.SystemName, memory.CurrentLocation.StationName));

        File.AppendAllLines(today, [Line("FSDJump", "Gamma", 4)]);
        memory.Refresh();
        Assert.Equal(("Gamma", null), (memory.CurrentLocation!.SystemName, memory.CurrentLocation.StationName));
        Assert.EndsWith("Alpha, Sol, Beta, Gamma.", memory.DescribeVisitedSystems());

        // A fresh instance sees Beta, so the home set through SetHomeToCurrent was saved rather
        // than held only in memory.
        Assert.Equal("Beta", new EliteLocationMemoryService(new EliteStatusService()).HomeSystem);
    }

    [Fact]
    public void NoJournalGivesNoLocationAndNoHome()
    {
        var memory = new EliteLocationMemoryService(new EliteStatusService());

        Assert.Null(memory.CurrentLocation);
        Assert.False(memory.SetHomeToCurrent());
        Assert.Null(memory.HomeSystem);
        Assert.Equal("I haven't found any recorded star-system visits in your Elite journal yet.", memory.DescribeVisitedSystems());
    }

    [Fact]
    public void AnUnreadableSavedFileIsNotOverwritten()
    {
        new EliteLocationMemoryService(new EliteStatusService()).SetHomeSystem("Sol");
        // Holding the file open with FileShare.None makes it unreadable to the instance created
        // inside this block.
        using (new FileStream(Path.Combine(DataFolder, "navigation.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Null(new EliteLocationMemoryService(new EliteStatusService()).HomeSystem);

        Assert.Equal("Sol", new EliteLocationMemoryService(new EliteStatusService()).HomeSystem);
    }
}
