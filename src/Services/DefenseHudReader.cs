/*
 * Reads shield, hull and heat percentages by OCR from three calibrated screen regions of the
 * foreground game window. Read checks the calibration and window size and builds a single
 * Tesseract engine on first use, then captures and recognises each region through ReadPercent.
 * Each raw value is stored in _previous so Stable can compare it with the previous call. Missing
 * clears that history on any failure, so after an error every value stays null until two reads in
 * a row succeed.
 */
using Tesseract;

namespace VenomAI.Services;

/// <summary>Read-only OCR from the focused foreground Elite Dangerous window.</summary>
public sealed class DefenseHudReader : IDisposable
{
    private TesseractEngine? _engine;
    private HudCalibration? _lastCalibration;
    /// <summary>
    /// Holds the raw values from the last successful read, not the stabilised ones, so a rise
    /// rejected once is accepted if the next read shows it again.
    /// </summary>
    private (double? Shields, double? Hull, double? Heat)? _previous;
    public DefenseHudReading Read(HudCalibration? calibration)
    {
        if (calibration?.Shields?.IsValid != true || calibration.Hull?.IsValid != true || calibration.Heat?.IsValid != true)
            return Missing("Configure HUD regions first. Normal monitor only; VR is unsupported.");
        if (!GameHudCapture.TryGetGameWindow(out _, out var width, out var height)) return Missing("Waiting for Elite's foreground cockpit HUD.");
        if (width != calibration.WindowWidth || height != calibration.WindowHeight) return Missing("Game resolution changed. Configure HUD regions again.");
        // A different calibration means different regions, so history from the old calibration is
        // dropped before any comparison.
        if (_lastCalibration != calibration) { _previous = null; _lastCalibration = calibration; }
        try
        {
            var tessdata = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, "tessdata");
            Tesseract.TesseractEnviornment.CustomSearchPath = AppContext.BaseDirectory;
            var trainedData = Path.Combine(tessdata, "eng.traineddata");
            if (!File.Exists(trainedData)) return Missing($"English OCR model is missing: {trainedData}");
            Environment.SetEnvironmentVariable("TESSDATA_PREFIX", tessdata);
            // Built once and reused on every later call until Dispose releases it.
            _engine ??= new TesseractEngine(tessdata, "eng", EngineMode.LstmOnly);
            // Limits recognition to digits and the percent sign, which matches the only pattern
            // ReadPercent accepts.
            _engine.SetVariable("tessedit_char_whitelist", "0123456789%");
            var (shields, shieldsText) = ReadPercent(calibration.Shields!, calibration, 100);
            var (hull, hullText) = ReadPercent(calibration.Hull!, calibration, 100);
            // Heat can go above 100, so its upper bound is 999, while shields and hull above 100
            // are rejected.
            var (heat, heatText) = ReadPercent(calibration.Heat!, calibration, 999);
            var current = (shields, hull, heat); var previous = _previous; _previous = current;
            var stableShields = Stable(shields, previous?.Shields); var stableHull = Stable(hull, previous?.Hull); var stableHeat = Stable(heat, previous?.Heat);
            // The status reports waiting as soon as any one of the three values is null.
            return new DefenseHudReading(stableShields, stableHull, stableHeat, DateTimeOffset.UtcNow,
                stableShields is null || stableHull is null || stableHeat is null ? "Waiting for two clear HUD readings. No guessing from warning flags." : "Live local HUD readings · monitor only",
                $"shields raw=[{shieldsText}] stable={Format(stableShields)}; hull raw=[{hullText}] stable={Format(stableHull)}; heat raw=[{heatText}] stable={Format(stableHeat)}");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { var message = exception.Message; if (exception.InnerException is not null) message += " | inner: " + exception.InnerException.Message; message = System.Text.RegularExpressions.Regex.Replace(message, "\\s+", " ").Trim(); return Missing("HUD reader unavailable (" + exception.GetType().Name + "): " + message); }
    }
    /// <summary>
    /// Because history is cleared here, the next successful read only seeds _previous, and values
    /// first appear on the read after that.
    /// </summary>
    private DefenseHudReading Missing(string reason) { _previous = null; return new DefenseHudReading(null, null, null, DateTimeOffset.UtcNow, reason); }
    /// <summary>
    /// A value is kept only when a previous value exists and it has not risen by more than 5
    /// points, while a drop of any size passes: 40 then 47 gives null, 40 then 44 gives 44, and 80
    /// then 20 gives 20.
    /// </summary>
    private static double? Stable(double? current, double? previous) => current is null || previous is null || current > previous && Math.Abs(current.Value - previous.Value) > 5 ? null : current;
    private static string Format(double? value) => value is null ? "unreadable" : $"{value:0}%";
    private (double? Value, string Text) ReadPercent(HudRegion region, HudCalibration calibration, int maximum)
    {
        var frame = GameHudCapture.Capture(region, calibration);
        if (frame is null) return (null, "capture failed");
        // Enlarge before OCR so Tesseract gets a bounded, consistent image.
        var scale = Math.Clamp(72.0 / frame.Image.PixelHeight, 1, 4);
        // The scale factor aims for about 72 pixels of height, never shrinks the image and never
        // enlarges it more than 4 times: a 24-pixel capture scales by 3, a 12-pixel one is capped
        // at 4, and a 100-pixel one stays at 1.
        var scaled = new System.Windows.Media.Imaging.TransformedBitmap(frame.Image, new System.Windows.Media.ScaleTransform(scale, scale));
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(scaled));
        // The bitmap is encoded to PNG bytes because Pix.LoadFromMemory takes encoded image data,
        // not a WPF bitmap.
        using var png = new MemoryStream(); encoder.Save(png);
        // SingleLine mode treats the region as one line of text, and _engine is not null here
        // because Read creates it before calling.
        using var pix = Pix.LoadFromMemory(png.ToArray()); using var page = _engine!.Process(pix, PageSegMode.SingleLine);
        var confidence = page.GetMeanConfidence();
        var text = System.Text.RegularExpressions.Regex.Replace(page.GetText(), "\\s+", " ").Trim();
        var raw = $"text='{text}' confidence={confidence:0.00}";
        // Text with low confidence is rejected before parsing, but the raw text is still returned
        // for diagnostics.
        if (confidence < 0.75) return (null, raw + " below 0.75");
        // The whole text must be one to three digits followed by a percent sign, so "45%" and "45
        // %" match but "45" and "4.5%" do not.
        var match = System.Text.RegularExpressions.Regex.Match(text, "^(\\d{1,3})\\s*%$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // NumberStyles.None allows digits only, and a value above the region's maximum becomes
        // null.
        return match.Success && double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) && value <= maximum ? (value, raw) : (null, raw + $" expected 0–{maximum}%");
    }
    public void Dispose() { _engine?.Dispose(); _engine = null; }
}
