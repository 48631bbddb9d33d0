/*
 * Checks how ModuleSearchQuery turns a module request into a symbol prefix, display family, size,
 * class and rating. It also checks how the query matches recorded names, in either readable or
 * symbol form.
 */
using VenomAI.Elite;
using VenomAI.Services;

namespace VenomAI.Tests;

public class ModuleSearchTests : TempHome
{
    [Fact]
    public void ParsesFamilySizeAndRating()
    {
        Assert.True(ModuleSearchQuery.TryParse("Where can I buy a 5A power distributor?", out var query));
        // Rating A maps to class 5, so the symbol ends in size5_class5.
        Assert.Equal(new ModuleSearchQuery("int_powerdistributor", "Power Distributor", 5, 5, "A"), query);
        Assert.Equal("int_powerdistributor_size5_class5", query.ToSymbol());
        // The symbol asked for is the module the catalogue names, not another core module.
        Assert.True(ModuleSearchQuery.TryParse("find a 5A power plant", out query));
        Assert.Equal("5A Power Plant", EliteModuleCatalogue.DisplayName(query.ToSymbol(), ""));

        Assert.True(ModuleSearchQuery.TryParse("find a class 3 shield booster rated B", out query));
        // Here rating B gives class 4, against A's class 5 above.
        Assert.Equal(("hpt_shieldbooster", 3, 4, "B"), (query.SymbolPrefix, query.Size, query.Class, query.Rating));

        // The longest alias wins over a shorter one inside it.
        Assert.True(ModuleSearchQuery.TryParse("nearest fsd interdictor", out query));
        Assert.Equal("int_fsdinterdictor", query.SymbolPrefix);
        Assert.True(ModuleSearchQuery.TryParse("a 2E fragment cannon", out query));
        Assert.Equal("hpt_slugshot", query.SymbolPrefix);

        // Text that names no known module family fails to parse.
        Assert.False(ModuleSearchQuery.TryParse("find me a sandwich", out _));
    }

    [Fact]
    public void MatchesRecordedNamesOfTheSameModuleSizeAndRating()
    {
        ModuleSearchQuery.TryParse("5A power distributor", out var query);

        Assert.True(query.MatchesRecordedName("5A Power Distributor"));
        Assert.True(query.MatchesRecordedName("int_powerdistributor_size5_class5"));
        // A match needs the same family, size and rating; a different rating or family fails in
        // either form.
        Assert.False(query.MatchesRecordedName("3A Power Distributor"));
        Assert.False(query.MatchesRecordedName("int_powerdistributor_size5_class3"));
        Assert.False(query.MatchesRecordedName("5A Power Plant"));
    }
}
