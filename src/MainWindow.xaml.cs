/*
 * Runs the main dashboard window. Startup waits for the current terms to be accepted and an
 * optional setup guide, then starts the voice runtime as a cancellable background task and polls
 * ship status every second on a worker thread. Log lines from UiLogWriter are moved to the UI
 * thread, where they set the runtime status badge, feed a tray of recent highlights and append to
 * a capped log box. The defence automation service is shared with the runtime, and its events
 * redraw the defence panel and save settings. Name changes, options and voice-library clearing
 * restart the runtime through StopRuntimeAsync then StartRuntime, and closing the window stops the
 * runtime before the close completes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VenomAI.Elite;
using VenomAI.Services;

namespace VenomAI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once and shared by reference with defence automation, the setup guide, the options
    /// and account windows and the runtime's threshold delegate, so every Save writes this one
    /// instance.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly VenomMemoryService _memoryService = new();
    private readonly EliteStatusService _statusService = new();
    /// <summary>
    /// Assigned in the constructor because it needs _settings, and a field initializer cannot read
    /// another instance field.
    /// </summary>
    private readonly DefenseAutomationService _defenseAutomation;
    /// <summary>
    /// Built from the status service after the settings are applied to the environment.
    /// RefreshStatus refreshes it on a worker thread, and the runtime also receives it.
    /// </summary>
    private readonly EliteLocationMemoryService _locationMemory;
    /// <summary>
    /// Drives RefreshStatus. Its Tick handler is attached only in the Loaded handler, after the
    /// runtime has started.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Debounce for the wake-sensitivity slider: each move restarts it, so the save runs 600 ms
    /// after the last move.
    /// </summary>
    private readonly DispatcherTimer _wakeSensitivitySaveTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    /// <summary>
    /// Newest entry first, capped at 20 by AddRecentIntel, and bound to IntelItems.
    /// </summary>
    private readonly ObservableCollection<RecentIntelEntry> _recentIntel = [];
    /// <summary>
    /// The single Help window that is reused while visible. Its own Closed handler sets this back
    /// to null.
    /// </summary>
    private HelpWindow? _helpWindow;
    private CancellationTokenSource? _runtimeCts;
    /// <summary>
    /// Both are null before the first start and after StopRuntimeAsync. A non-null task that has
    /// completed means the runtime ended by itself, and start checks treat that as not running.
    /// </summary>
    private Task? _runtimeTask;
    /// <summary>
    /// Set by the first Closing event so the queued second Close is allowed through.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Set and cleared by the pause and resume log messages. While it is true, wake-word messages
    /// cannot replace the PAUSED badge.
    /// </summary>
    private bool _voicePaused;
    /// <summary>
    /// True between a slider change and a successful save, so SaveWakeSensitivity can skip saving
    /// when nothing changed.
    /// </summary>
    private bool _wakeSensitivityDirty;
    /// <summary>
    /// Used as 0 or 1 with Interlocked, so a timer tick that arrives while a slow refresh is still
    /// running is dropped rather than queued.
    /// </summary>
    private int _refreshingStatus;
    /// <summary>
    /// Help tab picked from the menu, held until the popup has finished closing.
    /// </summary>
    private int? _pendingHelpTab;

    /// <summary>
    /// Win32 calls used by ReturnToForeground to raise this window above the game window.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint hWnd, int command);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    public MainWindow()
    {
        _defenseAutomation = new(_settings);
        InitializeComponent();
        // Every control in the defence panel gets the same tooltip describing the limits of
        // HUD-based automation.
        foreach (var control in new FrameworkElement[] { AutoShieldsCheck, AutoChaffCheck, AutoHeatSinkCheck, ShieldThresholdBox, HeatThresholdBox, ConfigureDefenseHudButton })
            control.ToolTip = new TextBlock
            {
                Text = "Normal monitor only. This automation reads calibrated percentages from Elite's visible HUD and does not support VR. It pauses when Elite is not foreground, the HUD is unreadable, or the game resolution changes.",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380
            };
        // Both automation events are posted through Dispatcher.BeginInvoke, so the handlers can
        // touch controls whichever thread raises them.
        _defenseAutomation.Changed += () => Dispatcher.BeginInvoke(RenderAutomaticDefenses);
        _defenseAutomation.SettingsChanged += () => Dispatcher.BeginInvoke(() =>
        {
            // A failed save is only logged. The change stays in the in-memory settings and is
            // written by the next successful Save.
            try { _settings.Save(); }
            catch (Exception ex) { Console.WriteLine("VENOM: Could not save automation settings: " + ex.Message); }
        });
        // Draws the panel once from the current snapshot before any automation event has fired.
        RenderAutomaticDefenses();
        // Shows a generic label when no account email is stored. The tooltip carries the raw
        // value.
        AccountStatusEmail.Text = string.IsNullOrWhiteSpace(_settings.SupabaseUserEmail)
            ? "Account connected"
            : _settings.SupabaseUserEmail;
        AccountStatusEmail.ToolTip = _settings.SupabaseUserEmail;
        // Also called in StartRuntime, so each runtime start sees the settings as they are at that
        // moment.
        _settings.ApplyToEnvironment();
        _locationMemory = new(_statusService);

        UserNameBox.Text = _memoryService.UserName;
        AiNameBox.Text = _memoryService.AiName;
        // The threshold is stored as a fraction and the slider shows a percentage: 0.65 becomes
        // slider value 65 and label "65%".
        WakeSensitivitySlider.Value = Math.Round(_settings.WakeWordConfidenceThreshold * 100.0);
        WakeSensitivityValue.Text = $"{WakeSensitivitySlider.Value:0}%";
        // Subscribed after the initial value is set, so loading the stored value neither marks the
        // setting dirty nor starts the save timer.
        WakeSensitivitySlider.ValueChanged += WakeSensitivitySlider_ValueChanged;
        _wakeSensitivitySaveTimer.Tick += (_, _) => SaveWakeSensitivity();
        IntelItems.ItemsSource = _recentIntel;
        // Unsubscribed in Window_Closing once the runtime has stopped.
        UiLogWriter.MessageWritten += OnLogMessage;
        // Startup runs on Loaded so the terms, setup and calibration dialogs can use this window
        // as their owner.
        Loaded += async (_, _) =>
        {
            // The app only proceeds once the current terms version is recorded. Declining, or
            // failing to persist the acceptance, shuts the app down before the runtime starts.
            if (!string.Equals(_settings.AcceptedTermsVersion, TermsOfUse.Version, StringComparison.Ordinal))
            {
                // ShowDialog returns bool?, so both false and null count as declining.
                bool accepted = new TermsAcceptanceWindow { Owner = this }.ShowDialog() == true;
                if (!accepted)
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                _settings.AcceptedTermsVersion = TermsOfUse.Version;
                _settings.TermsAcceptedAtUtc = DateTimeOffset.UtcNow;
                try { _settings.Save(); }
                catch (Exception ex)
                {
                    Console.WriteLine("VENOM: Could not save Terms of Use acceptance: " + ex.Message);
                    System.Windows.MessageBox.Show(this, "Venom could not save the Terms of Use acceptance on this Windows account. The application will close.", "Venom Copilot", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
            }

            // The setup guide is modal, so the runtime does not start until it is closed.
            if (!_settings.SkipSetupOnStartup) new SetupGuideWindow(_settings) { Owner = this }.ShowDialog();
            StartRuntime();
            // The tick is attached only here, so no refresh happens before the runtime starts. The
            // direct call fills the dashboard at once instead of after the first second.
            _statusTimer.Tick += RefreshStatus;
            _statusTimer.Start();
            RefreshStatus(this, EventArgs.Empty);
        };
    }

    /// <summary>
    /// Can be called on any thread. Off the UI thread it re-posts itself to the dispatcher, so
    /// everything below runs on the UI thread in posting order.
    /// </summary>
    private void OnLogMessage(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnLogMessage(message));
            return;
        }

        // Every message is checked for a highlight first, whatever it later does to the badge.
        TrackRecentIntel(message);
        const string chatOnMessage = "VENOM CHAT MODE ON";
        const string chatOffMessage = "VENOM CHAT MODE OFF";
        const string pauseMessage = "Listening paused";
        const string resumeMessage = "Listening resumed";

        // Branches are tested in order and only the first match changes the badge. A message that
        // matches none leaves the badge unchanged.
        if (message.Contains(chatOnMessage, StringComparison.OrdinalIgnoreCase))
        {
            RuntimeLabel.Text = "CHAT MODE";
            RuntimeLabel.ToolTip = $"Continuous chat is active. Say '{_memoryService.AiName}, chat off' when finished. Chat may use more service credits.";
            RuntimeDot.Fill = System.Windows.Media.Brushes.Goldenrod;
        }
        else if (message.Contains(chatOffMessage, StringComparison.OrdinalIgnoreCase))
        {
            RuntimeLabel.Text = "STANDING BY";
            RuntimeLabel.ToolTip = $"Say '{_memoryService.AiName}' to issue a command.";
            RuntimeDot.Fill = (System.Windows.Media.Brush)FindResource("AccentBrush");
        }
        else if (message.Contains(pauseMessage, StringComparison.OrdinalIgnoreCase))
        {
            _voicePaused = true;
            RuntimeLabel.Text = "PAUSED";
            RuntimeLabel.ToolTip = $"Say '{_memoryService.AiName}, start listening' to resume voice commands.";
            RuntimeDot.Fill = System.Windows.Media.Brushes.OrangeRed;
        }
        else if (message.Contains(resumeMessage, StringComparison.OrdinalIgnoreCase))
        {
            _voicePaused = false;
            RuntimeLabel.Text = "STANDING BY";
            RuntimeLabel.ToolTip = $"Say '{_memoryService.AiName}' to issue a command.";
            RuntimeDot.Fill = (System.Windows.Media.Brush)FindResource("AccentBrush");
        }
        else if (!_voicePaused &&
            (message.Contains("Waiting for the wake word", StringComparison.OrdinalIgnoreCase) ||
             message.Contains("Live transcription ready", StringComparison.OrdinalIgnoreCase)))
        {
            RuntimeLabel.Text = "STANDING BY";
            RuntimeDot.Fill = (System.Windows.Media.Brush)FindResource("AccentBrush");
        }
        else if (!_voicePaused && message.Contains("Wake word detected", StringComparison.OrdinalIgnoreCase))
        {
            RuntimeLabel.Text = "LISTENING";
            RuntimeDot.Fill = System.Windows.Media.Brushes.Goldenrod;
        }

        // Every message is appended with a local timestamp, whether or not it matched a badge
        // branch.
        LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        int trim = LogBox.LineCount - 3000;
        if (trim > 0)
        {
            int start = LogBox.GetCharacterIndexFromLineIndex(trim);
            if (start > 0) LogBox.Text = LogBox.Text[start..];
        }
        LogBox.ScrollToEnd();
    }

    private async void RefreshStatus(object? sender, EventArgs e)
    {
        // Exchange returns the previous value, and 1 means an earlier refresh has not finished, so
        // this tick returns without doing anything.
        if (Interlocked.Exchange(ref _refreshingStatus, 1) != 0) return;
        try
        {
            // Journal and status reads run on the thread pool. The code after the await resumes on
            // the UI thread that raised the timer tick, so the controls below are set from there.
            var snapshot = await Task.Run(() =>
            {
                _locationMemory.Refresh();
                return (Status: _statusService.GetCurrentStatus(), Location: _locationMemory.CurrentLocation,
                    HomeSystem: _locationMemory.HomeSystem);
            });
            HomeText.Text = snapshot.HomeSystem ?? "Not set";
            var location = snapshot.Location;
            if (location is not null)
            {
                LocationText.Text = location.SystemName;
                // A docked station name wins, then the body name, then "In system".
                DockingText.Text = location.StationName is { } station
                    ? "Docked at " + station
                    : location.BodyName ?? "In system";
            }
            else
            {
                LocationText.Text = "Waiting for Elite journal data";
                DockingText.Text = "Launch Elite: Dangerous to connect ship telemetry";
            }

            var status = snapshot.Status;
            // Without status, every field shows a dash and the bars show zero. The early return
            // still runs the finally block, which releases the refresh guard.
            if (status is null)
            {
                SetValueText("—", "—", "—", "—", "—", "—", "—");
                SystemsBar.Value = EnginesBar.Value = WeaponsBar.Value = 0;
                SystemsValue.Text = EnginesValue.Text = WeaponsValue.Text = "— pips";
                PipsText.Text = "SYS  —     ENG  —     WEP  —";
                WarningsText.Text = "No ship telemetry available. Elite: Dangerous may not be running yet.";
                CreditsText.Text = "Credits —";
                return;
            }

            string shields = status.ShieldsUp ? "ONLINE" : "OFFLINE";
            string gear = status.LandingGearDown ? "DOWN" : "UP";
            string hardpoints = status.HardpointsDeployed ? "DEPLOYED" : "RETRACTED";
            // Fuel is shown with one decimal, so 12.34 becomes "12.3 t". A missing value shows a
            // dash.
            string fuel = status.MainFuelTons is { } tons ? $"{tons:0.0} t" : "—";
            SetValueText(shields, gear, hardpoints, fuel,
                status.LightsOn ? "ON" : "OFF",
                status.FlightAssistOff ? "OFF" : "ON",
                status.SilentRunning ? "ON" : "OFF");
            FuelWarning.Text = status.LowFuel ? "LOW FUEL" : "Main tank";
            FuelWarning.Foreground = status.LowFuel ? System.Windows.Media.Brushes.OrangeRed : (System.Windows.Media.Brush)FindResource("MutedBrush");

            if (status.PowerDistribution is { } pips)
            {
                // Bars are clamped to the 0–4 range, while the text shows the raw value with at
                // most one decimal: 2.5 gives "2.5 pips" and 4 gives "4 pips".
                SystemsBar.Value = Math.Clamp(pips.Systems, 0, 4);
                EnginesBar.Value = Math.Clamp(pips.Engines, 0, 4);
                WeaponsBar.Value = Math.Clamp(pips.Weapons, 0, 4);
                SystemsValue.Text = $"{pips.Systems:0.#} pips";
                EnginesValue.Text = $"{pips.Engines:0.#} pips";
                WeaponsValue.Text = $"{pips.Weapons:0.#} pips";
                PipsText.Text = $"SYS {pips.Systems:0.#}     ENG {pips.Engines:0.#}     WEP {pips.Weapons:0.#}";
            }
            else
            {
                SystemsBar.Value = EnginesBar.Value = WeaponsBar.Value = 0;
                SystemsValue.Text = EnginesValue.Text = WeaponsValue.Text = "— pips";
                PipsText.Text = "SYS  —     ENG  —     WEP  —";
            }

            // Warnings are gathered in a fixed order and joined with bullets. An empty legal state
            // or "Clean" in any letter case adds no legal warning.
            var warnings = new List<string>();
            if (status.LowFuel) warnings.Add("Low fuel");
            if (status.Overheating) warnings.Add("Overheating");
            if (status.IsInDanger) warnings.Add(status.DescribeDanger());
            if (status.BeingInterdicted) warnings.Add("Interdiction in progress");
            if (status.FsdMassLocked) warnings.Add("Frame shift drive mass locked");
            if (status.SilentRunning) warnings.Add("Silent running active");
            if (!string.IsNullOrEmpty(status.LegalState) && !string.Equals(status.LegalState, "Clean", StringComparison.OrdinalIgnoreCase))
                warnings.Add("Legal status: " + status.LegalState);

            WarningsText.Text = warnings.Count == 0
                ? "No active ship warnings."
                : string.Join("   •   ", warnings);
            // N0 groups thousands by the current culture, so 1234567 is shown as "1,234,567 CR"
            // under en-US.
            CreditsText.Text = status.Credits is { } credits
                ? $"Credits  {credits:N0} CR"
                : "Credits —";
        }
        catch (Exception ex)
        {
            // A failed refresh is only logged, and the dashboard keeps the values from the last
            // successful refresh.
            Console.WriteLine("VENOM: Dashboard refresh failed: " + ex.Message);
        }
        finally
        {
            // Releases the guard so the next tick can run a refresh.
            Volatile.Write(ref _refreshingStatus, 0);
        }
    }

    /// <summary>
    /// silentRunning only sets the detail line under shields, and only the exact string "ON" counts
    /// as active.
    /// </summary>
    private void SetValueText(string shields, string gear, string hardpoints, string fuel, string lights, string flightAssist, string silentRunning)
    {
        ShieldsText.Text = shields;
        GearText.Text = gear;
        HardpointsText.Text = hardpoints;
        FuelText.Text = fuel;
        LightsText.Text = lights;
        FlightAssistText.Text = flightAssist;
        ShieldsDetail.Text = "Silent running " + (silentRunning == "ON" ? "active" : "off");
    }

    /// <summary>
    /// Does nothing while a runtime task is still running. A completed task is replaced, and each
    /// run gets a fresh token source.
    /// </summary>
    private void StartRuntime()
    {
        if (_runtimeTask is { IsCompleted: false }) return;
        _settings.ApplyToEnvironment();
        _runtimeCts = new();
        RuntimeLabel.Text = "STARTING";
        RuntimeDot.Fill = System.Windows.Media.Brushes.Goldenrod;
        RuntimeButton.Content = "Stop Venom";
        // The task is not awaited here. It is kept in _runtimeTask for the stop and running
        // checks.
        _runtimeTask = RunRuntimeAsync(_runtimeCts.Token);
    }

    private async Task RunRuntimeAsync(CancellationToken token)
    {
        try
        {
            // The threshold is passed as a delegate, so slider changes reach the running runtime
            // without a restart.
            await new VenomRuntime().RunAsync(token, () => _settings.WakeWordConfidenceThreshold, _defenseAutomation, _locationMemory, _memoryService);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine("VENOM: Runtime stopped with an error: " + ex.Message);
            Console.WriteLine(ex.ToString());
        }
        finally
        {
            // Resets the badge and button however the runtime ended: cancelled, failed or
            // finished. The work is posted through the dispatcher because the controls belong to
            // the UI thread.
            await Dispatcher.InvokeAsync(() =>
            {
                RuntimeLabel.Text = "STOPPED";
                RuntimeDot.Fill = System.Windows.Media.Brushes.DimGray;
                RuntimeButton.Content = "Start Venom";
            });
        }
    }

    private async Task StopRuntimeAsync()
    {
        // Does nothing if the runtime was never started.
        if (_runtimeCts is null) return;
        RuntimeLabel.Text = "STOPPING";
        RuntimeDot.Fill = System.Windows.Media.Brushes.Goldenrod;
        _runtimeCts.Cancel();
        // Automation is stopped directly as well as through the cancelled token.
        _defenseAutomation.Stop();
        if (_runtimeTask is not null)
        {
            try { await _runtimeTask; } catch (OperationCanceledException) { }
        }
        // A second stop that awaited the same task finds the fields already cleared.
        _runtimeCts?.Dispose();
        _runtimeCts = null;
        _runtimeTask = null;
    }

    private async void RuntimeButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button toggles on whether the runtime task is still running.
        if (_runtimeTask is { IsCompleted: false }) await StopRuntimeAsync();
        else StartRuntime();
    }

    /// <summary>
    /// Reads one snapshot. Threshold boxes that have keyboard focus are left alone, so a redraw
    /// does not overwrite text the user is typing.
    /// </summary>
    private void RenderAutomaticDefenses()
    {
        var state = _defenseAutomation.Snapshot;
        AutoShieldsCheck.IsChecked = state.ShieldsOn;
        AutoChaffCheck.IsChecked = state.ChaffOn;
        AutoHeatSinkCheck.IsChecked = state.HeatSinkOn;
        if (!ShieldThresholdBox.IsKeyboardFocusWithin) ShieldThresholdBox.Text = state.ShieldThreshold.ToString();
        if (!HeatThresholdBox.IsKeyboardFocusWithin) HeatThresholdBox.Text = state.HeatThreshold.ToString();
        AutoShieldsStatus.Text = state.ShieldsStatus;
        AutoChaffStatus.Text = state.ChaffStatus;
        AutoHeatSinkStatus.Text = state.HeatSinkStatus;
        // Readings that are missing show as a dash through Percent.
        DefenseReadingsText.Text = $"HUD: shields {Percent(state.Reading.Shields)} · hull {Percent(state.Reading.Hull)} · heat {Percent(state.Reading.Heat)}";
        DefenseHudStatus.Text = state.Reading.Status;
    }

    private void AutomaticDefense_Click(object sender, RoutedEventArgs e)
    {
        var box = (System.Windows.Controls.CheckBox)sender;
        // Automatic defences can only be enabled while the runtime runs. Otherwise the checkbox is
        // unchecked again and a hint is logged.
        if (_runtimeTask is null || _runtimeTask.IsCompleted)
        {
            box.IsChecked = false;
            Console.WriteLine("VENOM: Start Venom before enabling automatic defences.");
            return;
        }
        // Each checkbox's Tag holds an AutomaticDefense name. A missing or unknown tag is ignored.
        if (Enum.TryParse<AutomaticDefense>(box.Tag?.ToString(), out var defence))
            _defenseAutomation.SetEnabled(defence, box.IsChecked == true);
    }

    private void DefenseThreshold_Click(object sender, RoutedEventArgs e)
    {
        if (!Enum.TryParse<AutomaticDefense>(((System.Windows.Controls.Button)sender).Tag?.ToString(), out var defence)) return;
        // The Shields tag reads the shield box and any other defence reads the heat box. Spaces
        // and a trailing percent sign are removed, so " 40% " becomes "40".
        string text = (defence == AutomaticDefense.Shields ? ShieldThresholdBox.Text : HeatThresholdBox.Text).Trim().TrimEnd('%');
        if (int.TryParse(text, out int value)) _defenseAutomation.SetThreshold(defence, value);
        else Console.WriteLine("VENOM: Enter a whole-number percentage for the automation threshold.");
        // Redraws in both the success and failure cases, so the boxes show the threshold the
        // service actually holds.
        RenderAutomaticDefenses();
    }

    private async void ConfigureDefenseHud_Click(object sender, RoutedEventArgs e)
    {
        // Automation is stopped before capturing. The user then has five seconds to switch to the
        // game, and the capture runs on a worker thread.
        _defenseAutomation.Stop();
        System.Windows.MessageBox.Show(this, "After clicking OK, switch to Elite's cockpit within five seconds. Venom will capture only the game window so you can mark your shield, hull and heat percentages. Use a normal monitor; VR is unsupported.", "Configure local HUD reading", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        // Disabled during the countdown and calibration to prevent overlapping runs. The finally
        // block enables it again on every path.
        ConfigureDefenseHudButton.IsEnabled = false;
        try
        {
            await Task.Delay(5000);
            var frame = await Task.Run(() => GameHudCapture.Capture());
            // A null frame means the game window was not in the foreground when the capture ran.
            if (frame is null)
            {
                System.Windows.MessageBox.Show(this, "Elite's game window was not in the foreground. Try again and switch to the cockpit during the five-second countdown.", "HUD not captured");
                return;
            }
            var calibration = new HudCalibrationWindow(frame) { Owner = this };
            // The modal calibration dialog otherwise remains behind Elite.
            ReturnToForeground();
            // The calibration is applied only when the dialog was confirmed and produced a result.
            if (calibration.ShowDialog() == true && calibration.Calibration is not null)
                _defenseAutomation.SetCalibration(calibration.Calibration);
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, "HUD calibration could not be completed: " + ex.Message, "HUD calibration"); }
        finally { ConfigureDefenseHudButton.IsEnabled = true; }
    }

    private void ReturnToForeground()
    {
        // Turning Topmost on then off raises the window without leaving it always on top. The
        // Win32 calls then push it to the foreground.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Topmost = true;
        Topmost = false;
        Activate();
        Focus();
        nint handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // There is no handle until the window's native source exists. In that case only the WPF
        // steps above apply.
        if (handle == IntPtr.Zero) return;
        ShowWindowAsync(handle, 9);
        BringWindowToTop(handle);
        SetForegroundWindow(handle);
    }
    private async void SaveName_Click(object sender, RoutedEventArgs e)
    {
        var requestedName = UserNameBox.Text.Trim();
        // Read before saving, so only a runtime that was already running is restarted.
        bool wasRunning = _runtimeTask is { IsCompleted: false };
        try
        {
            _memoryService.SetUserName(requestedName);
            // The box is reset to the stored value, which can differ from what was typed.
            UserNameBox.Text = _memoryService.UserName;
            NameSaveMessage.Text = "Saved locally";
            Console.WriteLine($"VENOM: Preferred name saved to local memory: {_memoryService.UserName}.");

            if (wasRunning)
            {
                // Restarts a running runtime so it starts again after the new name is saved.
                await StopRuntimeAsync();
                StartRuntime();
            }
        }
        catch (ArgumentException ex)
        {
            // A rejected name shows the service's message, and the text is selected for
            // correction.
            NameSaveMessage.Text = ex.Message;
            UserNameBox.Focus();
            UserNameBox.SelectAll();
        }
        catch (Exception ex)
        {
            NameSaveMessage.Text = "Could not save";
            Console.WriteLine("VENOM: Preferred name could not be saved: " + ex.Message);
        }
    }

    private async void SaveAiName_Click(object sender, RoutedEventArgs e)
    {
        var requestedName = AiNameBox.Text.Trim();
        // Read before saving, so only a runtime that was already running is restarted.
        bool wasRunning = _runtimeTask is { IsCompleted: false };
        try
        {
            _memoryService.SetAiName(requestedName);
            // The box is reset to the stored value, which can differ from what was typed.
            AiNameBox.Text = _memoryService.AiName;
            AiNameSaveMessage.Text = "Saved locally · wake word updated";
            Console.WriteLine($"VENOM: AI name and wake word saved to local memory: {_memoryService.AiName}.");

            if (wasRunning)
            {
                // Restarts a running runtime so the new name, which the message says also sets the
                // wake word, takes effect.
                await StopRuntimeAsync();
                StartRuntime();
            }
        }
        catch (ArgumentException ex)
        {
            // A rejected name shows the service's message, and the text is selected for
            // correction.
            AiNameSaveMessage.Text = ex.Message;
            AiNameBox.Focus();
            AiNameBox.SelectAll();
        }
        catch (Exception ex)
        {
            AiNameSaveMessage.Text = "Could not save";
            Console.WriteLine("VENOM: AI name could not be saved: " + ex.Message);
        }
    }

    private void WakeSensitivitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The in-memory threshold changes at once, so slider value 55 becomes 0.55. Saving to disk
        // is left to the debounce timer.
        _settings.WakeWordConfidenceThreshold = (float)(e.NewValue / 100.0);
        WakeSensitivityValue.Text = $"{e.NewValue:0}%";
        _wakeSensitivityDirty = true;
        // Stop then Start restarts the 600 ms interval.
        _wakeSensitivitySaveTimer.Stop();
        _wakeSensitivitySaveTimer.Start();
    }

    /// <summary>
    /// Called by the timer tick and on close. The timer is stopped so it fires only once per change
    /// burst, and the dirty flag stays set after a failed save so a later call can retry.
    /// </summary>
    private void SaveWakeSensitivity()
    {
        _wakeSensitivitySaveTimer.Stop();
        if (!_wakeSensitivityDirty) return;
        try
        {
            _settings.Save();
            _wakeSensitivityDirty = false;
            Console.WriteLine($"VENOM: Wake-word sensitivity saved at {_settings.WakeWordConfidenceThreshold:P0}; changes apply immediately.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("VENOM: Could not save wake-word sensitivity: " + ex.Message);
        }
    }

    private async void Options_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The options window receives the restart and clear-library operations as callbacks.
        new OptionsWindow(_settings, RestartRuntimeAsync, ClearVoiceLibraryAsync) { Owner = this }.ShowDialog();
    }

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        // The account window receives the sign-out operation as a callback.
        new AccountDetailsWindow(_settings, new SupabaseAuthService(), SignOutAsync) { Owner = this }.ShowDialog();
    }

    private async Task SignOutAsync()
    {
        // Nothing happens unless the user confirms with Yes.
        if (System.Windows.MessageBox.Show(this, "Sign out of your Venom Copilot account? The app will close.", "Sign out", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            // The runtime is stopped before the remote sign-out.
            await StopRuntimeAsync();
            await new SupabaseAuthService().SignOutAsync(_settings);
        }
        catch (Exception ex)
        {
            Console.WriteLine("VENOM: Remote sign-out could not be confirmed: " + ex.Message);
            // If the remote sign-out fails, the locally saved session is cleared instead. Once the
            // user has confirmed, the app shuts down in every case.
            try { SupabaseAuthService.ClearSession(_settings); }
            catch (Exception cleanupException) { Console.WriteLine("VENOM: Could not clear saved account credentials: " + cleanupException.Message); }
        }
        System.Windows.Application.Current.Shutdown();
    }

    private async Task RestartRuntimeAsync()
    {
        // Stops only a runtime that is still running, then always starts one.
        if (_runtimeTask is { IsCompleted: false }) await StopRuntimeAsync();
        StartRuntime();
    }

    private async Task ClearVoiceLibraryAsync()
    {
        // Read once, so the runtime is restarted only if it was running before the clear.
        bool wasRunning = _runtimeTask is { IsCompleted: false };
        try
        {
            if (wasRunning)
                await StopRuntimeAsync();

            // The runtime is stopped while the generated clips are deleted. If it was running, it
            // is restarted even when the deletion throws.
            SpeechOutputService.ClearGeneratedLibrary();
            Console.WriteLine("VENOM: All cached ElevenLabs sound clips and the library index were deleted.");

            if (wasRunning)
                StartRuntime();
        }
        catch (Exception ex)
        {
            Console.WriteLine("VENOM: Could not clear the voice clip library: " + ex.Message);
            if (wasRunning) StartRuntime();
        }
    }

    private void HelpMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // A menu item's Tag holds the tab index as a string. Items without a parsable number are
        // ignored.
        if (sender is not System.Windows.FrameworkElement item ||
            item.Tag is not string tag ||
            !int.TryParse(tag, out int selectedTab))
            return;

        // The window is not opened here. Unchecking the toggle closes the popup, and
        // HelpPopup_Closed opens the window for the pending tab.
        _pendingHelpTab = selectedTab;
        HelpMenuToggle.IsChecked = false;
    }

    private void HelpPopup_Closed(object? sender, EventArgs e)
    {
        // Closing the popup without a menu choice does nothing.
        if (_pendingHelpTab is not { } selectedTab)
            return;

        _pendingHelpTab = null;
        // Let the popup's close animation/focus return to the menu first.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // A Help window that is still visible is reused: it switches tab and is brought
                // forward.
                if (_helpWindow is { IsVisible: true })
                {
                    _helpWindow.SelectTab(selectedTab);
                    _helpWindow.Activate();
                    return;
                }

                Console.WriteLine($"VENOM: Opening Help window on tab {selectedTab}.");
                var help = new HelpWindow(selectedTab) { Owner = this };
                _helpWindow = help;
                help.Closed += (_, _) =>
                {
                    // Clears the field only if it still refers to this window, not to a newer one.
                    if (ReferenceEquals(_helpWindow, help))
                        _helpWindow = null;
                };
                help.Show();
                help.Activate();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"VENOM: Could not open the Help window: {ex}");
            }
        }, DispatcherPriority.ApplicationIdle);
    }

    private void ClearLog_Click(object? sender, RoutedEventArgs e) => LogBox.Clear();

    private void CopyLog_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard failures are logged instead of thrown.
            System.Windows.Clipboard.SetText(LogBox.Text);
            Console.WriteLine("VENOM: Full visible system log copied to the clipboard.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("VENOM: Could not copy the system log: " + ex.Message);
        }
    }

    private void CopyIntel_Click(object? sender, RoutedEventArgs e)
    {
        // Each intel copy button carries its entry in Tag. Any other sender is ignored.
        if (sender is not System.Windows.FrameworkElement { Tag: RecentIntelEntry entry })
            return;

        try
        {
            System.Windows.Clipboard.SetText(entry.CopyText);
            Console.WriteLine($"VENOM: Copied recent intel item to the clipboard: {entry.Category}.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("VENOM: Could not copy recent intel: " + ex.Message);
        }
    }

    /// <summary>
    /// Parses "VENOM HIGHLIGHT: category | text". For example, "VENOM HIGHLIGHT: Trade | Sell cargo
    /// at the station" gives category "Trade" and text "Sell cargo at the station". The same text
    /// is used for both display and copying.
    /// </summary>
    private void TrackRecentIntel(string message)
    {
        const string prefix = "VENOM HIGHLIGHT:";
        if (!message.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return;

        string payload = message[prefix.Length..].Trim();
        int separator = payload.IndexOf('|');
        // A separator at index 0 would leave an empty category, and one at the end would leave
        // empty text.
        if (separator <= 0 || separator == payload.Length - 1)
            return;

        string category = payload[..separator].Trim();
        string copyText = payload[(separator + 1)..].Trim();
        // A blank category or text shorter than 8 characters is dropped.
        if (string.IsNullOrWhiteSpace(category) || copyText.Length < 8)
            return;

        AddRecentIntel(category, copyText, copyText);
    }

    private void AddRecentIntel(string category, string displayText, string copyText)
    {
        if (string.IsNullOrWhiteSpace(displayText)) return;

        // Consecutive repeats add no value to a short-lived intelligence tray.
        var latest = _recentIntel.FirstOrDefault();
        // Only the newest entry is compared, so a repeat of an older entry is still added.
        if (latest is not null && latest.Category == category && latest.CopyText == copyText) return;

        _recentIntel.Insert(0, new RecentIntelEntry(category, displayText, copyText));
        // Drops the oldest entries from the end once there are more than 20.
        while (_recentIntel.Count > 20)
            _recentIntel.RemoveAt(_recentIntel.Count - 1);
        IntelEmptyText.Visibility = _recentIntel.Count == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// The first close request is cancelled so shutdown can await the runtime. Shutdown saves any
    /// pending sensitivity, stops polling and the runtime, disposes automation and unsubscribes
    /// from the log, then closes again.
    /// </summary>
    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowClose) return;
        e.Cancel = true;
        SaveWakeSensitivity();
        // Set before the await, so any close request arriving during shutdown is allowed through
        // immediately.
        _allowClose = true;
        _statusTimer.Stop();
        await StopRuntimeAsync();
        _defenseAutomation.Dispose();
        UiLogWriter.MessageWritten -= OnLogMessage;
        // Queued, because StopRuntimeAsync can finish without yielding and WPF refuses Close
        // while the window is still closing.
        _ = Dispatcher.BeginInvoke(Close);
    }
    /// <summary>
    /// A missing value gives a dash. Otherwise the value is rounded to a whole number, so 87.6
    /// becomes "88%".
    /// </summary>
    internal static string Percent(double? value) => value is null ? "—" : $"{value:0}%";
}
