namespace VenomAI.Services;
/// <summary>Exact Elite client size plus the shields, hull and heat indicator rectangles.</summary>
public sealed record HudCalibration(int WindowWidth,int WindowHeight,HudRegion Shields,HudRegion Hull,HudRegion Heat);
