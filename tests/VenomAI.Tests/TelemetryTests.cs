/*
 * Checks how EliteStatusService reads the files the game writes: Status.json, NavRoute.json,
 * Cargo.json, ModulesInfo.json and the journal. The tests cover flags, fuel, halved pips, danger
 * text, the part of the route still to fly, route fuel estimates and cargo capacity. The helpers
 * build JSON lines so each test can rewrite one file and call the service again.
 * EliteLocationMemoryService takes the current system from the last FSDJump in the journal, and
 * route methods use it to skip the legs already flown.
 */
using VenomAI.Elite;
using VenomAI.Services;

namespace VenomAI.Tests;

public class TelemetryTests : TempHome
{
    private void Write(string name, string text) => File.WriteAllText(Path.Combine(GameFolder, name), text);

    /// <summary>
    /// Each item gets its own slot name, Slot01, Slot02 and so on, taken from its position in the
    /// list.
    /// </summary>
    private static string Modules(params string[] items) =>
        """{ "timestamp":"2026-12-14T12:00:00Z", "event":"ModuleInfo", "Modules":[ """ +
        string.Join(", ", items.Select((item, slot) => $$"""{ "Slot":"Slot0{{slot + 1}}_Size4", "Item":"{{item}}", "Power":0.4, "Priority":0 }""")) + " ] }";

    /// <summary>
    /// Flags is set because GetCurrentStatus returns null for a status that has none.
    /// </summary>
    private static string Fuel(int tons) =>
        $$"""{ "timestamp":"2026-12-14T12:00:00Z", "event":"Status", "Flags":16777224, "Fuel":{ "FuelMain":{{tons}}, "FuelReservoir":0.5 } }""";

    /// <summary>
    /// Putting the system at x on the X axis makes a jump from 0 to 10 cover 10 ly. SystemAddress
    /// is x + 1 to match the addresses in NavRoute.json.
    /// </summary>
    private static string Jump(string system, int x, int distance, int fuel) =>
        $$"""{ "timestamp":"2026-12-14T12:00:00Z", "event":"FSDJump", "StarSystem":"{{system}}", "SystemAddress":{{x + 1}}, "StarPos":[{{x}}.0,0.0,0.0], "JumpDist":{{distance}}, "FuelUsed":{{fuel}} }""";

    [Fact]
    public void StatusGivesFlagsFuelHalvedPipsAndLegalState()
    {
        long flags = (1 << 2) | (1 << 19) | (1 << 20) | (1 << 22) | (1 << 23) | (1 << 24);
        Write("Status.json", $$"""{ "timestamp":"2026-12-14T12:00:00Z", "event":"Status", "Flags":{{flags}}, "Pips":[4,8,0], "FireGroup":0, "GuiFocus":0, "Fuel":{ "FuelMain":12.5, "FuelReservoir":0.45 }, "Cargo":3.0, "LegalState":"Wanted", "Balance":1234567 }""");

        // The pips in the file are [4,8,0], and the expected distribution is (2,4,0), so each
        // value is halved.
        var status = new EliteStatusService().GetCurrentStatus()!;

        Assert.True(status.LandingGearDown && status.LowFuel && status.InMainShip);
        Assert.False(status.ShieldsUp || status.HardpointsDeployed);
        Assert.Equal(12.5, status.MainFuelTons);
        Assert.Equal(new ElitePowerDistribution(2, 4, 0), status.PowerDistribution);
        Assert.Equal("Wanted", status.LegalState);
        Assert.Equal(
            "The game has flagged your ship as in danger. Other active warning signs: interdiction in progress, overheating, low fuel, shields offline. Check nearby contacts and your radar for the immediate threat.",
            status.DescribeDanger());
    }

    [Fact]
    public void DangerNeedsItsFlagAndStatusNeedsFlags()
    {
        // Bit 20 on its own gives no danger text. With bit 22 set there is text, but it cannot
        // name a cause when no other warning flag explains it.
        Assert.Equal("", new EliteStatus { RawFlags = 1 << 20 }.DescribeDanger());
        Assert.Contains("doesn't identify the cause", new EliteStatus { RawFlags = (1 << 22) | (1 << 3) }.DescribeDanger());

        // Outside a ship session the game writes Status.json without Flags.
        Write("Status.json", """{ "timestamp":"2026-12-14T12:00:00Z", "event":"Status" }""");
        Assert.Null(new EliteStatusService().GetCurrentStatus());
    }

    [Fact]
    public void RouteFuelFromNavRouteJumpsAndStatus()
    {
        Write("NavRoute.json", """
            { "timestamp":"2026-12-14T12:00:00Z", "event":"NavRoute", "Route":[
              { "StarSystem":"Sol", "SystemAddress":1, "StarPos":[0.0,0.0,0.0], "StarClass":"G" },
              { "StarSystem":"Alpha", "SystemAddress":11, "StarPos":[10.0,0.0,0.0], "StarClass":"M" },
              { "StarSystem":"Beta", "SystemAddress":21, "StarPos":[20.0,0.0,0.0], "StarClass":"K" },
              { "StarSystem":"Gamma", "SystemAddress":31, "StarPos":[30.0,0.0,0.0], "StarClass":"L" } ] }
            """);
        // The jump before the Loadout was made with another fit, so its worse fuel use is not sampled.
        File.WriteAllLines(Path.Combine(GameFolder, "Journal.2026-12-14T120000.01.log"), [
            Jump("Sol", 0, 10, 5),
            """{ "timestamp":"2026-12-14T12:00:00Z", "event":"Loadout", "Ship":"python", "ShipID":1, "Modules":[] }""",
            Jump("Alpha", 10, 10, 2)]);
        Write("ModulesInfo.json", Modules("int_fuelscoop_size3_class5"));
        var elite = new EliteStatusService();
        var location = new EliteLocationMemoryService(elite).CurrentLocation;
        // The last jump was to Alpha, so the route still to fly starts after Alpha.
        var route = elite.GetPlannedRoute()!;

        Assert.Equal(["Beta", "Gamma"], elite.GetRemainingRoute(route, location).Select(point => point.SystemName));

        // Each 10 ly leg costs 2 / 10² × 10² × 1.15 = 2.3 t.
        Write("Status.json", Fuel(16));
        // The two legs left, Alpha to Beta and Beta to Gamma, cost 2 × 2.3 = 4.6 t, and 16 t
        // covers that.
        Assert.Equal(
            "Based on recent jump fuel use with a 15 percent safety margin, this route to Gamma should use about 4.6 tonnes of main fuel. You have 16 tonnes, so you should make it without scooping.",
            elite.DescribeRouteFuel(route, location, elite.GetCurrentStatus()));

        Write("Status.json", Fuel(3));
        // With 3 t, Beta's class K star is given as the first scoopable stop, while Gamma's class
        // L is not.
        Assert.EndsWith("You'll need to scoop; Beta is a scoopable star you should be able to reach first.",
            elite.DescribeRouteFuel(route, location, elite.GetCurrentStatus()));

        Write("ModulesInfo.json", Modules("int_cargorack_size4_class1"));
        // Swapping the scoop for a cargo rack makes the advice about scooping turn into advice
        // about refuelling at a station.
        Assert.EndsWith("no fuel scoop is fitted, so you'll need to refuel at a station on the way.",
            elite.DescribeRouteFuel(route, location, elite.GetCurrentStatus()));
    }

    [Fact]
    public void CargoAndCapacity()
    {
        Write("Cargo.json", """{ "timestamp":"2026-12-14T12:00:00Z", "event":"Cargo", "Vessel":"Ship", "Count":9, "Inventory":[ { "Name":"gold", "Name_Localised":"Gold", "Count":5, "Stolen":0 }, { "Name":"tritium", "Count":4, "Stolen":0 } ] }""");
        Write("ModulesInfo.json", Modules("int_cargorack_size4_class1", "int_cargorack_size2_class1", "int_fuelscoop_size3_class5"));
        var elite = new EliteStatusService();

        var cargo = elite.GetCurrentCargo()!;
        Assert.Equal(9, cargo.TotalCount);
        // Name_Localised is used when it is present, and Name otherwise.
        Assert.Equal([new EliteCargoItem("Gold", 5), new EliteCargoItem("tritium", 4)], cargo.Items);
        // The size 4 rack adds 16 t and the size 2 rack adds 4 t, while the fuel scoop adds
        // nothing.
        Assert.Equal(16 + 4, elite.GetCargoCapacityTons());

        // Without the file's own Count, the named items with a positive count are summed.
        Write("Cargo.json", """{ "timestamp":"2026-12-14T12:00:00Z", "event":"Cargo", "Vessel":"Ship", "Inventory":[ { "Name":"gold", "Count":5 }, { "Name":"silver", "Count":0 } ] }""");
        var summed = elite.GetCurrentCargo()!;
        // Silver has a count of 0, so it is left out of the total and the list, which gives 5 and
        // one item.
        Assert.Equal((5, 1), (summed.TotalCount, summed.Items.Count));
    }
}
