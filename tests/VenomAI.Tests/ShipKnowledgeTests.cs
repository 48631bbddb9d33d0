/*
 * Writes a journal with one Loadout event and checks what is built from it. This covers the
 * catalogue names for each module, FittedModuleQueryService's answers to questions about fitted
 * modules, and which phrases count as such questions. The last test checks the overview line that
 * ShipBriefingService gives for a ship identity.
 */
using VenomAI.Elite;
using VenomAI.Services;

namespace VenomAI.Tests;

public class ShipKnowledgeTests : TempHome
{
    /// <summary>
    /// The loadout has four modules and a paintjob. The shield cell bank and chaff launcher carry
    /// ammo counts and the pulse laser is switched off, so each answer shape appears below.
    /// </summary>
    EliteShipLoadout? WriteLoadout()
    {
        File.WriteAllText(Path.Combine(GameFolder, "Journal.2025-01-02T100000.01.log"),
            """{ "timestamp":"2025-01-02T10:00:00Z", "event":"Loadout", "Ship":"cobramkiii", "Modules":[ { "Slot":"PowerPlant", "Item":"int_powerplant_size5_class5", "On":true, "Health":1.0 }, { "Slot":"Slot04_Size3", "Item":"int_shieldcellbank_size3_class5", "On":true, "Health":0.9, "AmmoInClip":1, "AmmoInHopper":3 }, { "Slot":"MediumHardpoint1", "Item":"hpt_pulselaser_gimbal_medium", "On":false, "Health":1.0 }, { "Slot":"TinyHardpoint1", "Item":"hpt_chafflauncher_tiny", "On":true, "Health":1.0, "AmmoInClip":1, "AmmoInHopper":10 }, { "Slot":"PaintJob", "Item":"paintjob_cobramkiii_default_52", "On":true, "Health":1.0 } ] }""" + "\n");
        return new EliteStatusService().GetCurrentShipLoadout();
    }

    [Fact]
    public void LoadoutNamesComeFromTheCatalogue()
    {
        // The tiny chaff launcher shows as size 0, and the paintjob name is its symbol split at
        // underscores with each word capitalised.
        Assert.Equal(["5A Power Plant", "3A Shield Cell Bank", "2F Pulse Laser (Gimballed)", "0I Chaff Launcher", "Paintjob Cobramkiii Default 52"],
            WriteLoadout()!.Modules.Select(module => module.Name));
    }

    [Fact]
    public void ModuleQuestionsAreAnsweredFromTheLoadout()
    {
        var loadout = WriteLoadout();
        Assert.True(FittedModuleQueryService.TryParse("Do I have a shield cell bank?", out var cellBank, interrogativeOnly: false));
        // Health 0.9 is shown as 90%, and AmmoInClip and AmmoInHopper become the loaded and
        // reserve counts. The slot name Slot04_Size3 is split into words.
        Assert.Equal(["3A Shield Cell Bank is fitted in Slot 04 Size 3, at 90% health, 1 loaded and 3 in reserve."],
            FittedModuleQueryService.BuildResponse(cellBank, loadout, null));
        // With no loadout, the reply says so instead of listing modules.
        Assert.Equal(["I can't read your fitted modules yet; Elite: Dangerous hasn't recorded a ship loadout in its journal."],
            FittedModuleQueryService.BuildResponse(cellBank, null, null));

        Assert.True(FittedModuleQueryService.TryParse("What weapons have we got?", out var weapons, interrogativeOnly: false));
        Assert.Equal(["2F Pulse Laser (Gimballed) is fitted in Medium Hardpoint 1, at 100% health, switched off."],
            FittedModuleQueryService.BuildResponse(weapons, loadout, null));

        Assert.True(FittedModuleQueryService.TryParse("Is a fuel scoop fitted?", out var scoop, interrogativeOnly: false));
        Assert.Equal(["I don't see any fuel scoop fitted in your last recorded loadout."], FittedModuleQueryService.BuildResponse(scoop, loadout, null));

        Assert.True(FittedModuleQueryService.TryParse("What modules have I got attached to my ship?", out var all, interrogativeOnly: false));
        // The count of 4 leaves out the paintjob.
        Assert.Equal(["Your ship has 4 modules in its last recorded loadout.",
            "5A Power Plant is fitted in Power Plant, at 100% health.",
            "3A Shield Cell Bank is fitted in Slot 04 Size 3, at 90% health, 1 loaded and 3 in reserve.",
            "2F Pulse Laser (Gimballed) is fitted in Medium Hardpoint 1, at 100% health, switched off.",
            "0I Chaff Launcher is fitted in Tiny Hardpoint 1, at 100% health, 1 loaded and 10 in reserve."],
            FittedModuleQueryService.BuildResponse(all, loadout, null));
    }

    [Fact]
    public void OnlyModuleQuestionsParse()
    {
        // With interrogativeOnly false, commands, purchase questions and a question about the ship
        // itself are all rejected.
        foreach (var command in new[] { "deploy hardpoints", "auto chaff on", "fire chaff", "Could you fire my chaff?", "Where can I buy a shield cell bank?", "What ship am I in?" })
            Assert.False(FittedModuleQueryService.TryParse(command, out _, interrogativeOnly: false), command);
        // After the interpreter said MODULE_QUERY, a question naming a module is enough.
        Assert.True(FittedModuleQueryService.TryParse("Where can I buy a shield cell bank?", out _, interrogativeOnly: true));
        Assert.False(FittedModuleQueryService.TryParse("deploy hardpoints", out _, interrogativeOnly: true));
        // A question that names no module is still rejected.
        Assert.False(FittedModuleQueryService.TryParse("Is everything all right?", out _, interrogativeOnly: true));
    }

    [Fact]
    public void OverviewNamesTheCataloguedModelAndMaker()
    {
        // The model's spacing comes from the catalogue, which turns Cobra MkIII into Cobra Mk III
        // and adds the maker.
        var overview = ShipBriefingService.BuildOverview(new EliteShipIdentity("CobraMkIII", "Cobra MkIII", "Star Runner", "SR-01", 1), new EliteStatus());
        Assert.StartsWith("You're flying Star Runner, a Cobra Mk III built by Faulcon DeLacy. A small multipurpose ship", overview);
    }
}
