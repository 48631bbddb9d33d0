/*
 * Checks that settings written by Save come back unchanged from Load, including one per-ship HUD
 * calibration, and that the API key reaches the file only in its protected form. It also checks
 * that a file that is not valid JSON loads as the defaults. The second test checks that
 * ApplyToEnvironment sets OPENAI_API_KEY for a non-empty key and removes it for an empty one.
 */
using VenomAI.Services;

namespace VenomAI.Tests;

public class AppSettingsTests : TempHome
{
    [Fact]
    public void SavedSettingsLoadAgainAndAnUnreadableFileGivesTheDefaults()
    {
        var region = new HudRegion(0.1, 0.2, 0.05, 0.02);
        var settings = AppSettings.Load();
        settings.AutoShieldThreshold = 25;
        settings.AutoHeatSinkThreshold = 140;
        settings.WakeWordConfidenceThreshold = 0.7f;
        settings.AcceptedTermsVersion = TermsOfUse.Version;
        // The three regions differ in one coordinate each, so any mix-up between them on reload
        // would fail the comparison by value below.
        settings.DefenseHudByShip["anaconda:7"] = new HudCalibration(2560, 1440, region, region with { Y = 0.3 }, region with { X = 0.8 });
        settings.Save();

        var loaded = AppSettings.Load();
        // The expected "1.0" is the value TermsOfUse.Version must hold for this check to pass.
        Assert.Equal((25, 140, 0.7f, "1.0"), (loaded.AutoShieldThreshold, loaded.AutoHeatSinkThreshold, loaded.WakeWordConfidenceThreshold, loaded.AcceptedTermsVersion));
        Assert.Equal(settings.DefenseHudByShip["anaconda:7"], loaded.DefenseHudByShip["anaconda:7"]);
        Assert.Null(loaded.DefenseHud);
        Assert.Equal("", loaded.OpenAiApiKey);
        // Save must leave no settings.json.tmp behind in the data folder.
        Assert.False(File.Exists(Path.Combine(DataFolder, "settings.json.tmp")));
        // Only the protected form of a key is written.
        var json = File.ReadAllText(Path.Combine(DataFolder, "settings.json"));
        Assert.Contains("\"ProtectedOpenAiApiKey\"", json);
        Assert.DoesNotContain("\"OpenAiApiKey\"", json);

        File.WriteAllText(Path.Combine(DataFolder, "settings.json"), "{ not json");
        var defaults = AppSettings.Load();
        // These are the values Load falls back to: shield threshold 40, heat sink threshold 100,
        // wake-word confidence 0.94, and no accepted terms version.
        Assert.Equal((40, 100, 0.94f, (string?)null), (defaults.AutoShieldThreshold, defaults.AutoHeatSinkThreshold, defaults.WakeWordConfidenceThreshold, defaults.AcceptedTermsVersion));
        Assert.Empty(defaults.DefenseHudByShip);
    }

    [Fact]
    public void ApplyToEnvironmentSetsAndRemovesTheOpenAiKey()
    {
        // The variable belongs to the whole process, so its earlier value is kept here and put
        // back in finally, leaving other tests unaffected.
        var previous = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
        try
        {
            var settings = new AppSettings { OpenAiApiKey = "sk-test" };
            settings.ApplyToEnvironment();
            Assert.Equal("sk-test", Environment.GetEnvironmentVariable("OPENAI_API_KEY"));

            settings.OpenAiApiKey = "";
            settings.ApplyToEnvironment();
            Assert.Null(Environment.GetEnvironmentVariable("OPENAI_API_KEY"));
        }
        finally { Environment.SetEnvironmentVariable("OPENAI_API_KEY", previous); }
    }
}
