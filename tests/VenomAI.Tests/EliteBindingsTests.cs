/*
 * Builds game binding files under the temporary home and checks how EliteBindingsService chooses
 * the active file and reads keyboard bindings from it. The preset named in StartPreset.4.start
 * decides which .binds files count, and the newest of them wins. When that preset has no files,
 * the newest .binds file of any preset is used. Each action is read from its element, using a
 * keyboard Primary or else a keyboard Secondary.
 */
using VenomAI.Elite;

namespace VenomAI.Tests;

public sealed class EliteBindingsTests : TempHome
{
    /// <summary>
    /// Every generated file has the same three actions and only the spotlight Primary changes, so
    /// the spotlight key shows which file was read.
    /// </summary>
    private static string Binds(string preset, string lights) => $"""
        <Root PresetName="{preset}" MajorVersion="4" MinorVersion="0">
          <ShipSpotLightToggle>{lights}<Secondary Device="{"{NoDevice}"}" Key="" /></ShipSpotLightToggle>
          <LandingGearToggle><Primary Device="ThrustMasterWarthogJoystick" Key="Joy_5" /><Secondary Device="Keyboard" Key="Key_G" /></LandingGearToggle>
          <DeployHeatSink><Primary Device="Keyboard" Key="Key_V"><Modifier Device="ThrustMasterWarthogJoystick" Key="Joy_1" /></Primary><Secondary Device="ThrustMasterWarthogJoystick" Key="Joy_2" /></DeployHeatSink>
        </Root>
        """;

    [Fact]
    public void ReadsTheStartPresetsKeyboardBindings()
    {
        var bindings = new EliteBindingsService();
        // Before the Bindings folder exists there is no active file and no binding.
        Assert.Null(bindings.GetActiveBindingsFile());
        Assert.Null(bindings.GetKeyboardBinding("ShipSpotLightToggle"));

        string folder = Directory.CreateDirectory(Path.Combine(Home, ".local", "share", "Frontier Developments", "Elite Dangerous", "Options", "Bindings")).FullName;
        File.WriteAllText(Path.Combine(folder, "StartPreset.4.start"), "Custom\nCustom\nCustom\nCustom\n");
        string active = Path.Combine(folder, "Custom.4.0.binds"), older = Path.Combine(folder, "Custom.3.0.binds"), other = Path.Combine(folder, "Other.binds");
        File.WriteAllText(active, Binds("Custom", """<Primary Device="Keyboard" Key="Key_L"><Modifier Device="Keyboard" Key="Key_LeftShift" /></Primary>"""));
        File.WriteAllText(older, Binds("Custom", """<Primary Device="Keyboard" Key="Key_K" />"""));
        File.WriteAllText(other, Binds("Other", """<Primary Device="Keyboard" Key="Key_J" />"""));
        // The older file of the same preset is set an hour back and the other preset's file an
        // hour ahead, so only the preset rule can pick the active file.
        File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
        File.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddHours(1));

        // The preset's newest file wins over a newer file of another preset.
        Assert.Equal(active, bindings.GetActiveBindingsFile());
        // A keyboard modifier comes before the key, joined with " + ".
        Assert.Equal("Key_LeftShift + Key_L", bindings.GetKeyboardBinding("ShipSpotLightToggle")?.ToString());
        // The Secondary is used when the Primary is on a joystick; a key held with a joystick modifier is no keyboard binding.
        Assert.Equal("Key_G", bindings.GetKeyboardBinding("LandingGearToggle")?.ToString());
        Assert.Null(bindings.GetKeyboardBinding("DeployHeatSink"));
        // An action that is absent from the file also gives null.
        Assert.Null(bindings.GetKeyboardBinding("UseShieldCell"));

        // Without the preset's files, the newest .binds file.
        File.Delete(active);
        File.Delete(older);
        Assert.Equal(other, bindings.GetActiveBindingsFile());
        Assert.Equal("Key_J", bindings.GetKeyboardBinding("ShipSpotLightToggle")?.ToString());
    }
}
