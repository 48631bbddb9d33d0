/*
 * Writes Market.json, Outfitting.json and journal files in the game folder and checks two services
 * that remember what they read. CommodityMarketService keeps each refreshed market in a saved
 * store that a new instance reads even after the file is gone. It answers where to sell or buy a
 * named commodity. StationIntelService reads docked stations, their services and their outfitting
 * stock, and ranks them by distance from the current star position.
 */
using VenomAI.Elite;
using VenomAI.Services;

namespace VenomAI.Tests;

public sealed class MarketAndStationTests : TempHome
{
    /// <summary>
    /// Each call replaces Market.json, so a Refresh between calls is needed for the service to
    /// record both markets.
    /// </summary>
    private void WriteMarket(long id, string station, string system, string time, string items) =>
        File.WriteAllText(Path.Combine(GameFolder, "Market.json"),
            $$"""{"timestamp":"{{time}}","event":"Market","MarketID":{{id}},"StationName":"{{station}}","StarSystem":"{{system}}","Items":[{{items}}]}""");

    /// <summary>
    /// Builds one commodity entry with the internal name formed as $symbol_name; next to a readable
    /// Name_Localised.
    /// </summary>
    private static string Item(string symbol, string name, int buy, int sell, int stock, int demand) =>
        $$"""{"Name":"${{symbol}}_name;","Name_Localised":"{{name}}","BuyPrice":{{buy}},"SellPrice":{{sell}},"Stock":{{stock}},"Demand":{{demand}}}""";

    [Fact]
    public void AnswersWhereToSellAndBuyFromRecordedMarkets()
    {
        var markets = new CommodityMarketService(GameFolder);
        WriteMarket(1, "Low Port", "Alpha", "2026-12-01T10:00:00Z",
            Item("palladium", "Palladium", 48000, 53000, 900, 0));
        markets.Refresh();
        WriteMarket(2, "High Port", "Beta", "2026-12-02T10:00:00Z",
            Item("palladium", "Palladium", 52000, 51000, 40, 500));
        // Moves the second file's write time a minute forward, so it differs from the time of the
        // first write.
        File.SetLastWriteTimeUtc(Path.Combine(GameFolder, "Market.json"), DateTime.UtcNow.AddMinutes(1));
        markets.Refresh();
        // A new service reads the saved store, not the file.
        File.Delete(Path.Combine(GameFolder, "Market.json"));
        markets = new CommodityMarketService(GameFolder);

        // Low Port pays more but has no demand.
        string? sell = markets.TryAnswerRecorded("Where can I sell palladium?", out var commodity, out bool selling);
        Assert.True(selling);
        Assert.Equal("Palladium", commodity);
        Assert.Contains("High Port in Beta", sell);
        Assert.Contains("51,000", sell);

        // Buying compares buy prices: Low Port's 48,000 beats High Port's 52,000, and the answer
        // dates the market from its timestamp.
        string? buy = markets.TryAnswerRecorded("Where's the cheapest place to buy palladium", out commodity, out selling);
        Assert.False(selling);
        Assert.Contains("Low Port in Alpha", buy);
        Assert.Contains("1 December 2026", buy);

        // A commodity with no recorded market gives null, but its name is still reported in lower
        // case as it was asked.
        Assert.Null(markets.TryAnswerRecorded("Where can I sell tritium nearby?", out commodity, out _));
        Assert.Equal("tritium", commodity);
        // When no commodity is named, both the answer and the commodity are null.
        Assert.Null(markets.TryAnswerRecorded("Check the market for me", out commodity, out _));
        Assert.Null(commodity);
    }

    [Fact]
    public void FindsRecordedModulesAndTradersNearestFirst()
    {
        // Far sits at 100 on the x axis and Near at (3, 4, 0), so from the origin Near is 5
        // light-years away and Far is 100. Only Near Dock has recorded outfitting stock.
        File.WriteAllLines(Path.Combine(GameFolder, "Journal.2026-12-01T100000.01.log"),
        [
            """{"timestamp":"2026-12-01T10:00:00Z","event":"FSDJump","StarSystem":"Far","SystemAddress":1,"StarPos":[100,0,0]}""",
            """{"timestamp":"2026-12-01T10:05:00Z","event":"Docked","StationName":"Far Hub","StarSystem":"Far","MarketID":10,"StationServices":["dock","commodities","outfitting","materialtrader"]}""",
            """{"timestamp":"2026-12-01T11:00:00Z","event":"FSDJump","StarSystem":"Near","SystemAddress":2,"StarPos":[3,4,0]}""",
            """{"timestamp":"2026-12-01T11:05:00Z","event":"Docked","StationName":"Near Dock","StarSystem":"Near","MarketID":20,"StationServices":["dock","outfitting","materialtrader","shipyard"]}""",
        ]);
        File.WriteAllText(Path.Combine(GameFolder, "Outfitting.json"),
            """{"timestamp":"2026-12-01T11:06:00Z","event":"Outfitting","MarketID":20,"StationName":"Near Dock","StarSystem":"Near","Items":[{"id":1,"Name":"int_powerdistributor_size5_class5","BuyPrice":1500000},{"id":2,"Name":"int_engine_size5_class5","BuyPrice":5000000}]}""");
        var stations = new StationIntelService(GameFolder);
        stations.Refresh();
        // The current location is the origin, which gives exact distances of 5 and 100.
        var here = new EliteLocation("Sol", "", "", 0, [0, 0, 0]);

        Assert.True(ModuleSearchQuery.TryParse("where can I buy a 5A power distributor", out var query));
        string? module = stations.FindRecordedModuleSources(query, here);
        Assert.Contains("Near Dock in Near, 5.0 light-years away", module);
        Assert.Contains("1,500,000", module);
        Assert.True(ModuleSearchQuery.TryParse("where can I buy a 5A power plant", out query));
        // Near Dock's stock has no power plant, so no source is found.
        Assert.Null(stations.FindRecordedModuleSources(query, here));

        string? trader = stations.FindRecordedEngineeringService("Where's the nearest material trader?", here);
        Assert.True(trader!.IndexOf("Near Dock") < trader.IndexOf("Far Hub"), trader);
        // Neither station lists a technology broker, and a question about an engineer also gives
        // null.
        Assert.Null(stations.FindRecordedEngineeringService("Where's the nearest technology broker?", here));
        Assert.Null(stations.FindRecordedEngineeringService("Which engineer does thrusters?", here));

        // Describe finds the station named in the question, wherever the player is, and lists its
        // services.
        Assert.Contains("a material trader", stations.Describe("What does Far Hub have?", here));
    }

    [Fact]
    public void DescribeSaysWhenNoStationIsRecorded()
    {
        var stations = new StationIntelService(GameFolder);
        stations.Refresh();
        Assert.Contains("don't have any station data", stations.Describe("What services are here?", null));
    }
}
