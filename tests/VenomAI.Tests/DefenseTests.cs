/*
 * Drives DefenseAutomationService with spoken commands and checks the settings and snapshot they
 * change. A DefenseAnnouncementPump speaks each Message the service raises, and after the pump is
 * disposed the spoken list must equal the raised list in order. A second test checks that
 * DefenseHudReader reads nothing until it gets a calibration whose three regions are all valid.
 */
using VenomAI.Services;

namespace VenomAI.Tests;

public sealed class DefenseTests : TempHome
{
    [Fact]
    public async Task VoiceCommandsChangeTheDefencesAndEveryAnnouncementIsSpokenInOrder()
    {
        var settings = new AppSettings();
        using var defenses = new DefenseAutomationService(settings);
        var raised = new List<string>();
        var spoken = new List<string>();
        defenses.Message += raised.Add;
        // The speaker waits 5 ms before it records the text, so speech that is reordered or
        // dropped would no longer match the raised messages.
        var pump = new DefenseAnnouncementPump(defenses, async text => { await Task.Delay(5); spoken.Add(text); }, CancellationToken.None);

        Assert.True(defenses.HandleVoiceCommand("auto shields on at 30 percent"));
        Assert.Equal(30, settings.AutoShieldThreshold);
        Assert.True(defenses.Snapshot.ShieldsOn);

        defenses.HandleVoiceCommand("auto chaff on");
        // The negated command must leave chaff on, and its reply is the fourth announcement.
        defenses.HandleVoiceCommand("don't turn auto chaff off");
        Assert.True(defenses.Snapshot.ChaffOn);

        defenses.HandleVoiceCommand("auto heat sink status");
        // 40 lies below the 50 to 300 range, so the heat sink threshold stays at its default of
        // 100 and the reply names the range.
        defenses.HandleVoiceCommand("set auto heat sink to 40 percent");
        Assert.Equal(100, settings.AutoHeatSinkThreshold);
        Assert.False(defenses.Snapshot.HeatSinkOn);
        // A recogniser often ends the sentence with a period after the number.
        defenses.HandleVoiceCommand("set auto shields to 45.");
        Assert.Equal(45, settings.AutoShieldThreshold);

        // Disposing lets the queued announcements finish first; the ten-second limit stops a stuck
        // pump from hanging the run.
        await pump.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(raised, spoken);
        Assert.Equal(7, spoken.Count);
        Assert.StartsWith("Auto shields threshold set to 30", spoken[0]);
        Assert.StartsWith("Auto shields on.", spoken[1]);
        Assert.StartsWith("Auto chaff was not changed", spoken[3]);
        Assert.Equal("Auto heat sink is off. Heat threshold 100 percent.", spoken[4]);
        Assert.Equal("Use 50 to 300 percent for auto heat sink.", spoken[5]);
    }

    [Fact]
    public void HudReaderAsksForRegionsUntilAllThreeAreValid()
    {
        using var reader = new DefenseHudReader();
        var valid = new HudRegion(0.4, 0.8, 0.1, 0.05);
        // The second calibration's third region has 0 as its third value, and it is rejected just
        // like a missing calibration.
        foreach (var calibration in new[] { null, new HudCalibration(1920, 1080, valid, valid, new(0.6, 0.8, 0, 0.05)) })
        {
            var reading = reader.Read(calibration);
            Assert.StartsWith("Configure HUD regions first.", reading.Status);
            Assert.Null(reading.Shields ?? reading.Hull ?? reading.Heat);
        }
    }
}
