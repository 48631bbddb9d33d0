/*
 * Lets the user edit two API keys and a voice id, then saves them, applies them to the environment
 * and awaits a runtime restart supplied by the caller. The window holds only the shared settings
 * object and two delegates, so restarting and clearing the voice library happen elsewhere. The
 * clip count label is refreshed when the window opens and again after a confirmed clear.
 */
using System.Windows;
using VenomAI.Services;

namespace VenomAI;

public partial class OptionsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly Func<Task> _restartRuntime;
    private readonly Func<Task> _clearVoiceLibrary;

    public OptionsWindow(AppSettings settings, Func<Task> restartRuntime, Func<Task> clearVoiceLibrary)
    {
        InitializeComponent();

        _settings = settings;
        _restartRuntime = restartRuntime;
        _clearVoiceLibrary = clearVoiceLibrary;

        OpenAiKeyBox.Password = _settings.OpenAiApiKey;
        ElevenLabsKeyBox.Password = _settings.ElevenLabsApiKey;
        VoiceIdBox.Text = _settings.ElevenLabsVoiceId;
        
        UpdateClipCount();
    }

    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // Values are written to the shared settings object before Save runs, so they stay changed
        // in memory even if saving fails.
        _settings.OpenAiApiKey = OpenAiKeyBox.Password.Trim();
        _settings.ElevenLabsApiKey = ElevenLabsKeyBox.Password.Trim();
        _settings.ElevenLabsVoiceId = VoiceIdBox.Text.Trim();

        try
        {
            // If Save throws, the environment is not updated and the restart is skipped, and the
            // catch below reports the failure.
            _settings.Save();
            _settings.ApplyToEnvironment();

            // Restart runtime so that OpenAI / ElevenLabs services connect using new keys
            await _restartRuntime();

            SettingsMessage.Text = "Settings saved securely. Venom has restarted.";
            Console.WriteLine($"VENOM: Service settings saved. ElevenLabs model set to eleven_v4.");
        }
        catch (Exception ex)
        {
            SettingsMessage.Text = "Could not save settings. See the system log.";
            Console.WriteLine($"VENOM: Settings save failed: {ex.Message}");
        }
    }

    private async void ClearClips_Click(object sender, RoutedEventArgs e)
    {
        var confirmation = new ClearVoiceLibraryWindow
        {
            Owner = this
        };

        // ShowDialog returns a nullable bool, so only an explicit true confirms; false or null
        // both cancel.
        var confirmed = confirmation.ShowDialog() == true;
        if (!confirmed)
            return;

        // The count is read only after the clear completes, so the label shows the library as it
        // is afterwards.
        await _clearVoiceLibrary();
        UpdateClipCount();
    }

    private void SetupGuide_Click(object sender, RoutedEventArgs e)
    {
        var setupGuide = new SetupGuideWindow(_settings)
        {
            Owner = this
        };
        setupGuide.ShowDialog();
    }

    private void UpdateClipCount()
    {
        var count = SpeechOutputService.GetSavedClipCount();
        // N0 adds digit grouping and no decimals, so 1 gives "1 saved clip" and 1500 gives "1,500
        // saved clips" under comma-grouping cultures.
        ClipCountText.Text = $"{count:N0} saved {(count == 1 ? "clip" : "clips")}";
    }

}
