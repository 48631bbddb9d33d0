/*
 * Holds one HUD read, where a null value marks a figure that could not be read reliably.
 */
namespace VenomAI.Services;

public sealed record DefenseHudReading(double? Shields, double? Hull, double? Heat, DateTimeOffset CapturedAt, string Status, string? Diagnostics = null);
