/*
 * Runs up to three automatic ship defences (shield cell, chaff and heat sink) by reading shield,
 * hull and heat percentages from calibrated screen regions and sending the matching key bindings
 * through the input service. A host calls TickAsync repeatedly. Each tick checks for a ship
 * change, allows at most one HUD read per 500 ms, checks pause conditions, reads the HUD on a
 * worker thread, refreshes the loadout every 5 seconds, and then decides each defence while
 * holding _gate. The public setters and voice commands share that state through _gate and bump
 * _generation, so a tick already in flight throws away its reading. Results reach callers through
 * status strings, Snapshot and the Changed, SettingsChanged and Message events.
 */
using System.Collections.Generic;
using VenomAI;
using VenomAI.Elite;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VenomAI.Services;

public sealed class DefenseAutomationService : IDisposable
{
    public const string VrWarning = "Normal monitor only. This automation reads calibrated percentages from Elite's visible HUD and does not support VR. It pauses when Elite is not foreground, the HUD is unreadable, or the game resolution changes.";
    private readonly AppSettings _settings;
    private readonly EliteStatusService _status = new();
    private readonly EliteInputService _input = new(new EliteBindingsService());
    private readonly DefenseHudReader _hud = new();
    /// <summary>
    /// Guards every flag, status, reading, baseline and settings write. Events and console output
    /// are raised after the lock is released.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The armed flags add hysteresis. After a shield cell fires, shields must recover to threshold
    /// + 5 (capped at 100) before it can fire again. After a heat sink fires, heat must fall to
    /// threshold - 5.
    /// </summary>
    private bool _shieldsOn, _chaffOn, _heatOn, _shieldArmed = true, _heatArmed = true;
    /// <summary>
    /// Every enable, stop, calibration or ship change increments _generation. A tick whose captured
    /// value no longer matches drops its reading. The sample counter holds consecutive
    /// below-threshold shield readings, and two are needed to fire.
    /// </summary>
    private int _generation, _shieldBelowThresholdSamples;
    /// <summary>
    /// The previous shield and hull readings serve as the chaff baseline. Null means there is no
    /// baseline yet, so no drop can be detected on that tick.
    /// </summary>
    private double? _lastShields;
    private double? _lastHull;
    /// <summary>
    /// These timestamps start at MinValue, so the first cooldown, loadout and log checks all pass
    /// at once.
    /// </summary>
    private DateTimeOffset _lastShieldReading, _lastHullReading, _lastRead, _lastLoadoutRead, _lastShield, _lastChaff, _lastHeat, _lastDiagnosticLog, _lastShipCheck;
    private string? _activeShipKey;
    /// <summary>
    /// Counts deployments sent per module slot since the loadout record last changed. The count is
    /// subtracted from the recorded ammo so a module reports no charges before the loadout record
    /// catches up.
    /// </summary>
    private readonly Dictionary<string, int> _requestedCharges = new();
    private EliteShipLoadout? _loadout;
    private DefenseHudReading _reading = new(null, null, null, DateTimeOffset.MinValue, "All automatic defences are off by default.");
    private string _shieldsStatus = "OFF", _chaffStatus = "OFF", _heatStatus = "OFF";
    public event Action? Changed, SettingsChanged;
    public event Action<string>? Message;
    public DefenseAutomationService(AppSettings settings) { _settings = settings; }
    /// <summary>
    /// Builds the snapshot under the lock so all the flags, thresholds and statuses come from the
    /// same moment.
    /// </summary>
    public DefenseAutomationSnapshot Snapshot { get { lock (_gate) return new(_shieldsOn, _chaffOn, _heatOn, _settings.AutoShieldThreshold, _settings.AutoHeatSinkThreshold, _reading, _shieldsStatus, _chaffStatus, _heatStatus); } }
    private void Announce(string text) { Console.WriteLine($"VENOM: {text}"); Message?.Invoke(text); }

    public void SetEnabled(AutomaticDefense defense, bool enabled)
    {
        lock (_gate)
        {
            // Bumping the generation makes any tick already reading the HUD discard its result
            // instead of acting on the old state.
            _generation++;
            switch (defense)
            {
                case AutomaticDefense.Shields: _shieldsOn = enabled; _shieldArmed = true; _shieldBelowThresholdSamples = 0; _shieldsStatus = enabled ? "WAITING FOR HUD" : "OFF"; break;
                // Clearing both baselines stops a drop recorded before chaff was enabled from
                // firing it straight away.
                case AutomaticDefense.Chaff: _chaffOn = enabled; _lastShields = _lastHull = null; _chaffStatus = enabled ? "WAITING FOR HUD" : "OFF"; break;
                case AutomaticDefense.HeatSink: _heatOn = enabled; _heatArmed = true; _heatStatus = enabled ? "WAITING FOR HUD" : "OFF"; break;
            }
        }
        var snapshot = Snapshot;
        string threshold = defense switch
        {
            AutomaticDefense.Shields => $" Below {snapshot.ShieldThreshold} percent shields.",
            AutomaticDefense.HeatSink => $" Above {snapshot.HeatThreshold} percent heat.",
            _ => " On a detected drop in shield or hull percentage."
        };
        Announce($"Auto {Name(defense)} {(enabled ? "on." + threshold + " Waiting for valid cockpit readings and an equipped module." : "off.")}");
        Changed?.Invoke();
    }
    public bool SetThreshold(AutomaticDefense defense, int percentage)
    {
        // Shields accept 1 to 99 and heat accepts 50 to 300. Chaff has no threshold, so it always
        // returns false. For example, heat 45 is announced as out of range and nothing changes.
        int minimum = defense == AutomaticDefense.Shields ? 1 : 50, maximum = defense == AutomaticDefense.Shields ? 99 : 300;
        if (defense == AutomaticDefense.Chaff || percentage < minimum || percentage > maximum) { Announce($"Use {minimum} to {maximum} percent for auto {Name(defense)}."); return false; }
        lock (_gate)
        {
            // Rearming and resetting the sample count lets the new threshold start fresh rather
            // than carrying half-confirmed state over from the old value.
            if (defense == AutomaticDefense.Shields) { _settings.AutoShieldThreshold = percentage; _shieldArmed = true; _shieldBelowThresholdSamples = 0; }
            else { _settings.AutoHeatSinkThreshold = percentage; _heatArmed = true; }
        }
        SettingsChanged?.Invoke(); Changed?.Invoke(); Announce($"Auto {Name(defense)} threshold set to {percentage} percent."); return true;
    }
    public void SetCalibration(HudCalibration calibration)
    {
        // Every defence is switched off first, so nothing fires with the old regions. The user
        // must enable defences again afterwards.
        Stop();
        string? ship;
        lock (_gate) ship = _activeShipKey;
        if (ship is null)
        {
            // When no ship has been seen yet, the identity is looked up outside the lock and then
            // recorded as the active ship.
            ship = ShipKey(_status.GetCurrentShipIdentity());
            lock (_gate) _activeShipKey = ship;
        }
        lock (_gate)
        {
            _generation++;
            if (ship is not null)
            {
                // With a known ship, the regions are saved under that ship and the shared fallback
                // is cleared. Without a ship, only the shared fallback is set.
                _settings.DefenseHudByShip[ship] = calibration;
                _settings.DefenseHud = null;
            }
            else _settings.DefenseHud = calibration;
            _reading = new(null, null, null, DateTimeOffset.MinValue, "HUD regions saved for this ship. Enable the defences you want to use.");
        }
        SettingsChanged?.Invoke(); Changed?.Invoke();
        Announce("HUD regions saved for this ship. Automatic defences remain off until you enable them.");
    }
    public void Stop()
    {
        lock (_gate)
        {
            _generation++; _shieldsOn = _chaffOn = _heatOn = false;
            _shieldsStatus = _chaffStatus = _heatStatus = "OFF"; _lastShields = _lastHull = null; _shieldBelowThresholdSamples = 0;
        }
        Changed?.Invoke();
    }
    public async Task TickAsync(CancellationToken token)
    {
        ObserveShipChange();
        var snapshot = Snapshot;
        // Returns early when every defence is off or the last read was under 500 ms ago. _lastRead
        // is stamped only after both checks pass.
        if ((!snapshot.ShieldsOn && !snapshot.ChaffOn && !snapshot.HeatSinkOn) || DateTimeOffset.UtcNow - _lastRead < TimeSpan.FromMilliseconds(500)) return;
        _lastRead = DateTimeOffset.UtcNow;
        string? pause = PauseReason(_status.GetCurrentStatus());
        if (pause is not null) { Pause(pause); return; }
        HudCalibration? calibration;
        int generation;
        lock (_gate)
        {
            // Uses the ship's saved regions if they exist. The shared fallback is used only while
            // no ship key is known, so a known ship without saved regions passes null to the
            // reader.
            calibration = _activeShipKey is not null && _settings.DefenseHudByShip.TryGetValue(_activeShipKey, out var saved) ? saved
                : _activeShipKey is null ? _settings.DefenseHud : null;
            generation = _generation;
        }
        // The screen read runs on the thread pool so the caller is not blocked. The token only
        // prevents a read that has not started yet.
        DefenseHudReading reading = await Task.Run(() => _hud.Read(calibration), token);
        token.ThrowIfCancellationRequested();
        // A reading captured more than 2 seconds ago pauses everything instead of acting on old
        // values.
        if (DateTimeOffset.UtcNow - reading.CapturedAt > TimeSpan.FromSeconds(2)) { Pause("PAUSED · stale HUD reading"); return; }
        if (DateTimeOffset.UtcNow - _lastLoadoutRead > TimeSpan.FromSeconds(5))
        {
            var loaded = await Task.Run(() => _status.GetCurrentShipLoadout(), token);
            lock (_gate)
            {
                // A new loadout record resets the charge counts, baselines and hysteresis, because
                // its ammo values are the fresh source.
                if (loaded?.RecordedAt != _loadout?.RecordedAt)
                {
                    _requestedCharges.Clear();
                    _lastShields = null;
                    _lastHull = null;
                    _shieldArmed = _heatArmed = true;
                    _shieldBelowThresholdSamples = 0;
                }
                _loadout = loaded;
                _lastLoadoutRead = DateTimeOffset.UtcNow;
            }
        }
        token.ThrowIfCancellationRequested();
        lock (_gate)
        {
            token.ThrowIfCancellationRequested();
            // The status is re-read under the lock, so a pause that starts while the HUD is being
            // read still stops the tick here.
            if (generation != _generation) return; _reading = reading; var ship = _status.GetCurrentStatus();
            if (ship is null) { Pause("PAUSED · waiting for Elite ship telemetry"); return; }
            pause = PauseReason(ship); if (pause is not null) { Pause(pause); return; }
            // Each module status starts with READY or BLOCKED, and every decision below keys on
            // the READY prefix.
            string shieldModule = ModuleStatus("shieldcellbank", "UseShieldCell"), chaffModule = ModuleStatus("chafflauncher", "FireChaffLauncher"), heatModule = ModuleStatus("heatsinklauncher", "DeployHeatSink");
            if (_shieldsOn)
            {
                _shieldsStatus = reading.Shields is null ? "WAITING FOR SHIELD HUD" : shieldModule;
                // With threshold 30, a reading of 28 sets samples to 1 and the status to
                // confirming. A reading of 27 on the next tick makes 2 and fires if the shield is
                // armed, shields are up, neither supercruise nor silent running is active, and 20
                // s have passed. The shield then stays disarmed until a reading of 35 or more.
                bool belowThreshold = reading.Shields is double shields && shields < _settings.AutoShieldThreshold;
                if (belowThreshold) _shieldBelowThresholdSamples++; else _shieldBelowThresholdSamples = 0;
                if (reading.Shields is double recovered && recovered >= Math.Min(_settings.AutoShieldThreshold + 5, 100)) _shieldArmed = true;
                // The "> 0" pattern excludes a reading of zero, so fully collapsed shields never
                // trigger a cell.
                if (shieldModule.StartsWith("READY") && reading.Shields is > 0 and var lowShields && belowThreshold && _shieldBelowThresholdSamples >= 2 && _shieldArmed && ship.ShieldsUp && !ship.SilentRunning && !ship.Supercruise
                    && DateTimeOffset.UtcNow - _lastShield >= TimeSpan.FromSeconds(20))
                {
                    if (Deploy("UseShieldCell", "shieldcellbank", $"Auto shields: shield cell bank activation requested at {lowShields:0} percent shields.", token))
                    {
                        _lastShield = DateTimeOffset.UtcNow; _shieldArmed = false; _shieldsStatus = "ACTIVATION SENT · waiting for recovery";
                    }
                }
                else if (!ship.ShieldsUp) _shieldsStatus = "PAUSED · shields must be online";
                else if (ship.Supercruise || ship.SilentRunning) _shieldsStatus = "PAUSED · flight state prevents shield cell use";
                else if (shieldModule.StartsWith("READY") && !_shieldArmed) _shieldsStatus = "WAITING FOR SHIELD RECOVERY";
                else if (shieldModule.StartsWith("READY") && DateTimeOffset.UtcNow - _lastShield < TimeSpan.FromSeconds(20)) _shieldsStatus = "COOLDOWN · 20 seconds between cells";
                else if (_shieldBelowThresholdSamples == 1) _shieldsStatus = $"CONFIRMING LOW SHIELDS · {reading.Shields:0}%";
            }
            if (_chaffOn)
            {
                _chaffStatus = reading.Shields is null || reading.Hull is null ? "WAITING FOR SHIELD / HULL HUD" : chaffModule;
                // A baseline more than 2 s older than this reading is dropped, so a decrease
                // spread across a gap in readings does not count as damage.
                if (reading.CapturedAt - _lastShieldReading > TimeSpan.FromSeconds(2)) _lastShields = null;
                if (reading.CapturedAt - _lastHullReading > TimeSpan.FromSeconds(2)) _lastHull = null;
                // Any decrease in either value counts. For example, shields going from 80 to 79
                // fires chaff when the module is ready, supercruise is off and 12 s have passed.
                // Deploy is checked last, so the key is only sent once every other condition
                // holds.
                if (((reading.Shields is double currentShields && _lastShields is double previousShields && currentShields < previousShields) || (reading.Hull is double currentHull && _lastHull is double previousHull && currentHull < previousHull))
                    && chaffModule.StartsWith("READY") && !ship.Supercruise && DateTimeOffset.UtcNow - _lastChaff >= TimeSpan.FromSeconds(12)
                    && Deploy("FireChaffLauncher", "chafflauncher", "Auto chaff: damage detected. Chaff deployment requested.", token))
                { _lastChaff = DateTimeOffset.UtcNow; _chaffStatus = "DEPLOYMENT SENT · cooling down"; }
                else if (ship.Supercruise) _chaffStatus = "PAUSED · unavailable in supercruise";
                else if (chaffModule.StartsWith("READY") && DateTimeOffset.UtcNow - _lastChaff < TimeSpan.FromSeconds(12)) _chaffStatus = "COOLDOWN · 12 seconds between deployments";
            }
            if (_heatOn)
            {
                _heatStatus = reading.Heat is null ? "WAITING FOR HEAT HUD" : heatModule;
                if (reading.Heat is double cooled && cooled <= _settings.AutoHeatSinkThreshold - 5) _heatArmed = true;
                // With threshold 80, a reading of 81 fires. The sink rearms at 75 or below, or
                // after 15 s even if heat stays high. Deployments are never less than 12 s apart.
                if (heatModule.StartsWith("READY") && reading.Heat is double heat && heat > _settings.AutoHeatSinkThreshold
                    && (_heatArmed || DateTimeOffset.UtcNow - _lastHeat >= TimeSpan.FromSeconds(15)) && DateTimeOffset.UtcNow - _lastHeat >= TimeSpan.FromSeconds(12)
                    && Deploy("DeployHeatSink", "heatsinklauncher", $"Auto heat sink: heat sink deployment requested at {heat:0} percent heat.", token))
                { _lastHeat = DateTimeOffset.UtcNow; _heatArmed = false; _heatStatus = "DEPLOYMENT SENT · cooling down"; }
                else if (heatModule.StartsWith("READY") && DateTimeOffset.UtcNow - _lastHeat < TimeSpan.FromSeconds(15)) _heatStatus = "COOLDOWN · waiting for heat to settle";
            }
            // Writes one diagnostic line at most every 5 seconds. It covers the readings, reader
            // details and the shield decision inputs.
            if (DateTimeOffset.UtcNow - _lastDiagnosticLog >= TimeSpan.FromSeconds(5)) { Console.WriteLine($"VENOM DEFENSE: HUD shields={FormatPercent(reading.Shields)}, hull={FormatPercent(reading.Hull)}, heat={FormatPercent(reading.Heat)}; " + $"reader=[{reading.Status}; {reading.Diagnostics ?? "no OCR details"}]; " + $"auto shields={(_shieldsOn ? "ON" : "OFF")} threshold<{_settings.AutoShieldThreshold}% " + $"low samples={_shieldBelowThresholdSamples}/2 armed={_shieldArmed} shield-state={(ship.ShieldsUp ? "UP" : "DOWN")} " + $"module=[{shieldModule}]; flight-state={(ship.Supercruise ? "SUPERCRUISE" : ship.SilentRunning ? "SILENT RUNNING" : "NORMAL")}"); _lastDiagnosticLog = DateTimeOffset.UtcNow; }
            // Baselines are updated only after the decisions, so chaff compares against the
            // previous tick's values rather than the current ones.
            if (reading.Shields is not null) { _lastShields = reading.Shields; _lastShieldReading = reading.CapturedAt; }
            if (reading.Hull is not null) { _lastHull = reading.Hull; _lastHullReading = reading.CapturedAt; }
        }
        Changed?.Invoke();
    }
    private void ObserveShipChange()
    {
        // The ship identity is checked at most every 3 seconds. An unreadable identity leaves the
        // active ship unchanged.
        if (DateTimeOffset.UtcNow - _lastShipCheck < TimeSpan.FromSeconds(3)) return;
        _lastShipCheck = DateTimeOffset.UtcNow;
        var identity = _status.GetCurrentShipIdentity();
        string? key = ShipKey(identity);
        if (key is null) return;
        string label = ShipLabel(identity);
        bool changed, initial, saved, migrated = false;
        lock (_gate)
        {
            initial = _activeShipKey is null;
            changed = _activeShipKey is not null && !string.Equals(_activeShipKey, key, StringComparison.OrdinalIgnoreCase);
            // On the first ship seen, the shared fallback regions move to that ship unless it
            // already has its own. SettingsChanged is then raised so the move is saved.
            if (_activeShipKey is null && _settings.DefenseHud is not null && !_settings.DefenseHudByShip.ContainsKey(key))
            {
                _settings.DefenseHudByShip[key] = _settings.DefenseHud;
                _settings.DefenseHud = null;
                migrated = true;
            }
            _activeShipKey = key;
            saved = _settings.DefenseHudByShip.ContainsKey(key);
            if (initial) _reading = new(null, null, null, DateTimeOffset.MinValue, saved ? $"HUD regions saved for {label}." : "Configure HUD regions for this ship.");
            if (changed)
            {
                // Switching ships invalidates in-flight ticks and resets baselines and hysteresis.
                // The defences stay enabled, but the regions now come from the new ship.
                _generation++;
                _reading = new(null, null, null, DateTimeOffset.MinValue, saved ? "Saved HUD regions loaded for this ship." : "Configure HUD regions for this ship.");
                _lastShields = _lastHull = null; _shieldBelowThresholdSamples = 0; _shieldArmed = _heatArmed = true;
            }
        }
        if (migrated) SettingsChanged?.Invoke();
        if (changed || initial)
        {
            if (changed) Announce(saved ? $"Ship changed to {label}. I loaded the HUD regions saved for this ship. Configure them again if its HUD layout or resolution has changed." : $"Ship changed to {label}. Its HUD percentages are in different screen positions, so configure the three HUD regions for this ship before using automatic defences.");
            Changed?.Invoke();
        }
    }
    private static string? ShipKey(EliteShipIdentity? identity)
        => identity?.ShipId is { } id ? $"ship-id:{id.ToString(CultureInfo.InvariantCulture)}" : identity is null ? null : $"ship:{(identity.Symbol ?? "unknown").ToLowerInvariant()}";
    /// <summary>
    /// The label falls back from the cleaned ship name to the localised model and then to the
    /// symbol.
    /// </summary>
    private static string ShipLabel(EliteShipIdentity? identity) => identity is null ? "your new ship" : ShipBriefingService.CleanName(identity.Name) ?? identity.LocalisedModel ?? identity.Symbol;
    private void Pause(string status)
    {
        bool changed;
        // Clears the reading, baselines and sample count, and copies the pause text onto every
        // enabled defence. The console logs only when the text differs from the previous reading
        // status, but Changed is raised on every pause.
        lock (_gate) { changed = !string.Equals(_reading.Status, status, StringComparison.Ordinal); _reading = new(null, null, null, DateTimeOffset.UtcNow, status); _lastShields = _lastHull = null; _shieldBelowThresholdSamples = 0; if (_shieldsOn) _shieldsStatus = status; if (_chaffOn) _chaffStatus = status; if (_heatOn) _heatStatus = status; }
        if (changed) Console.WriteLine($"VENOM DEFENSE: {status}");
        Changed?.Invoke();
    }
    private static string? PauseReason(EliteStatus? ship)
    {
        // The checks run in order: telemetry, main ship, docked or landed, open cockpit panel (any
        // GuiFocus other than 0), and finally whether the game window is foreground.
        if (ship is null) return "PAUSED · waiting for Elite ship telemetry"; if (!ship.InMainShip) return "PAUSED · board or SRV is active"; if (ship.Docked || ship.Landed) return "PAUSED · ship is docked or landed";
        if (ship.GuiFocus is not 0) return "PAUSED · close the cockpit panel";
        return GameHudCapture.TryGetGameWindow(out _, out _, out _) ? null : "PAUSED · bring Elite to the foreground";
    }
    /// <summary>
    /// Removes every non-alphanumeric character from the symbol, or from the name when the symbol
    /// is null, and returns the first module whose result contains the given text. For example,
    /// "Shield_Cell_Bank_3" becomes "ShieldCellBank3", which matches "shieldcellbank".
    /// </summary>
    private EliteShipModuleStatus? Module(string name) => _loadout?.Modules.FirstOrDefault(module => Regex.Replace(module.Symbol ?? module.Name, "[^a-z0-9]", "", RegexOptions.IgnoreCase).Contains(name, StringComparison.OrdinalIgnoreCase));
    private string ModuleStatus(string name, string action)
    {
        var module = Module(name); if (module is null) return "BLOCKED · module not fitted in loadout";
        if (module.Enabled == false || module.Health <= 0) return "BLOCKED · module offline";
        // Charges are checked only when at least one ammo field is known. Clip 1 plus hopper 2
        // with two requests leaves 1, so the module stays ready; a third request leaves 0 and
        // blocks it.
        if ((module.AmmoInClip is not null || module.AmmoInHopper is not null) && module.AmmoInClip.GetValueOrDefault() + module.AmmoInHopper.GetValueOrDefault() - _requestedCharges.GetValueOrDefault(module.Slot, 0) <= 0)
            return "BLOCKED · no recorded charges remaining";
        // The input service makes the final decision, and its reason text is appended to the
        // status.
        return _input.CanExecuteAutomatically(action, out string reason) ? $"READY · {reason}" : $"BLOCKED · {reason}";
    }
    private bool Deploy(string action, string moduleName, string message, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // When the binding is not sent, no charge is counted and false is returned. The caller
        // then leaves its cooldown and status untouched.
        if (!_input.ExecuteAutomatic(action)) { Console.WriteLine($"VENOM DEFENSE: Could not send {action}; the game lost foreground or the binding could not be executed."); return false; }
        var module = Module(moduleName);
        // A successful send counts one charge against the module's slot until the next loadout
        // change clears the counts.
        if (module is not null) _requestedCharges[module.Slot] = _requestedCharges.GetValueOrDefault(module.Slot) + 1;
        Announce(message); return true;
    }
    public bool HandleVoiceCommand(string text)
    {
        // Returns false only when no "auto" defence phrase is found; every matched command is
        // handled. "chafe" and "chat" are accepted as chaff.
        var match = Regex.Match(text, @"\bauto(?:matic)?[\s-]*(shields?|chaff|chafe|chat|heat\s*sinks?)\b", RegexOptions.IgnoreCase);
        if (!match.Success) return false;
        string raw = Regex.Replace(match.Groups[1].Value.ToLowerInvariant(), @"\s+", "");
        var defense = raw.StartsWith("shield") ? AutomaticDefense.Shields : raw is "chaff" or "chafe" or "chat" ? AutomaticDefense.Chaff : AutomaticDefense.HeatSink;
        // Questions and negations are checked first, so "don't turn auto shields on" is explained
        // rather than enabling shields.
        if (Regex.IsMatch(text, @"\b(?:how|why|explain)\b|\b(?:do\s+not|don't|dont|never)\s+(?:turn|switch|enable|activate|start|set|change)\b", RegexOptions.IgnoreCase))
        { Announce($"Auto {Name(defense)} was not changed. Say auto {Name(defense)} on or off to change it. Normal monitor only; VR is unsupported."); return true; }
        if (Regex.IsMatch(text, @"\b(?:off|disable|deactivate|stop)\b", RegexOptions.IgnoreCase)) { SetEnabled(defense, false); return true; }
        int? percentage = SpokenPercentage(text);
        // "set auto shields to 30 percent and turn on" sets threshold 30 and then enables shields.
        // The enable step runs only if the threshold was accepted. For chaff, a percentage only
        // gets an explanation.
        if (percentage is not null && Regex.IsMatch(text, @"\b(?:set|change|threshold|below|above|over|under|at|to)\b", RegexOptions.IgnoreCase))
        { if (defense == AutomaticDefense.Chaff) Announce("Auto chaff uses detected shield or hull damage, rather than a percentage threshold."); else if (SetThreshold(defense, percentage.Value) && Regex.IsMatch(text, @"\b(?:on|enable|activate|start)\b", RegexOptions.IgnoreCase)) SetEnabled(defense, true); return true; }
        if (Regex.IsMatch(text, @"\b(?:on|enable|activate|start)\b", RegexOptions.IgnoreCase)) { SetEnabled(defense, true); return true; }
        if (Regex.IsMatch(text, @"\b(?:status|settings|what|tell)\b", RegexOptions.IgnoreCase))
        { var snapshot = Snapshot; bool enabled = defense switch { AutomaticDefense.Shields => snapshot.ShieldsOn, AutomaticDefense.Chaff => snapshot.ChaffOn, _ => snapshot.HeatSinkOn }; Announce($"Auto {Name(defense)} is {(enabled ? "on" : "off")}." + (defense switch { AutomaticDefense.Shields => $" Shield threshold {snapshot.ShieldThreshold} percent.", AutomaticDefense.HeatSink => $" Heat threshold {snapshot.HeatThreshold} percent.", _ => " It responds to a detected loss of shield or hull percentage." })); return true; }
        Announce($"Say auto {Name(defense)} on or off, or set its threshold in percent."); return true;
    }
    private static int? SpokenPercentage(string text)
    {
        // Takes 1 to 4 digits, but not part of a decimal such as 12.5 or a number followed by
        // "point"; a sentence-ending period after the number is allowed. Four digits cannot
        // overflow int.
        var digits = Regex.Match(text, @"(?<![\d.])\b(\d{1,4})(?!\d|\.\d|\s*point\b)", RegexOptions.IgnoreCase);
        if (digits.Success) return int.Parse(digits.Groups[1].Value, CultureInfo.InvariantCulture);
        // Number words are read only when they come just before "percent", "%", a punctuation mark
        // or the end of the text.
        var spoken = Regex.Match(text.ToLowerInvariant(), @"\b(?:(?:zero|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen|fourteen|fifteen|sixteen|seventeen|eighteen|nineteen|twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety|hundred)(?:[ -]+(?:and[ -]+)?)?)+(?=\s*(?:percent|%|$|[.,!?]))");
        if (!spoken.Success) return null;
        string[] units = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
        string[] tens = { "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" }; int total = 0;
        foreach (string word in spoken.Value.Trim().Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int unit = Array.IndexOf(units, word), ten = Array.IndexOf(tens, word);
            // "seventy five" gives 70 + 5 = 75. "two hundred and fifty" gives 2 × 100 + 50 = 250,
            // since "and" matches no table. A bare "hundred" gives max(1, 0) × 100 = 100.
            if (unit >= 0) total += unit; else if (ten >= 0) total += (ten + 2) * 10; else if (word == "hundred") total = Math.Max(1, total) * 100;
        }
        return total;
    }
    private static string Name(AutomaticDefense defense) => defense switch { AutomaticDefense.Shields => "shields", AutomaticDefense.Chaff => "chaff", _ => "heat sink" };
    /// <summary>
    /// Stops all defences before disposing the HUD reader, so no new reads start.
    /// </summary>
    public void Dispose() { Stop(); _hud.Dispose(); }
    /// <summary>
    /// Rounds to whole percent, so 27.6 prints as "28%". Null prints as "unreadable".
    /// </summary>
    internal static string FormatPercent(double? value) => value is { } v ? $"{v:0}%" : "unreadable";
}
