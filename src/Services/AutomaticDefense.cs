namespace VenomAI.Services;

/// <summary>Choice for Venom's automatic protective response.</summary>
public enum AutomaticDefense
{
    /// <summary>
    /// Members take the values 0, 1 and 2 in declared order, so reordering them changes those
    /// values.
    /// </summary>
    Shields,
    Chaff,
    HeatSink
}
