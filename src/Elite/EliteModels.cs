/*
 * Holds a snapshot of ship status read from the game's status data. The single flag bitfield in
 * RawFlags backs every boolean property through one bit test. Fields that may be absent are
 * nullable, so "unknown" stays distinct from false or zero. Small records carry the power split
 * and the cargo contents.
 */
namespace VenomAI.Elite;

/// <summary>Selected Status.json fields without unknown values masquerading as false or zero.</summary>
public class EliteStatus
{
    public long RawFlags { get; init; }
    public int? GuiFocus { get; init; }
    public double? MainFuelTons { get; init; }
    public double? FuelReservoirTons { get; init; }
    public double? CargoTons { get; init; }
    public long? Credits { get; init; }
    public string LegalState { get; init; }
    public string BodyName { get; init; }
    public ElitePowerDistribution PowerDistribution { get; init; }

    /// <summary>
    /// Each property reads one bit of RawFlags by index, starting at bit 0; a flags value of 5
    /// (binary 101) makes Docked and LandingGearDown true.
    /// </summary>
    public bool Docked => HasFlag(0);
    public bool Landed => HasFlag(1);
    public bool LandingGearDown => HasFlag(2);
    public bool ShieldsUp => HasFlag(3);
    public bool Supercruise => HasFlag(4);
    public bool FlightAssistOff => HasFlag(5);
    public bool HardpointsDeployed => HasFlag(6);
    public bool InWing => HasFlag(7);
    public bool LightsOn => HasFlag(8);
    public bool CargoScoopDeployed => HasFlag(9);
    public bool SilentRunning => HasFlag(10);
    public bool ScoopingFuel => HasFlag(11);
    public bool SrvHandbrake => HasFlag(12);
    public bool SrvTurret => HasFlag(13);
    public bool SrvUnderShip => HasFlag(14);
    public bool SrvDriveAssist => HasFlag(15);
    public bool FsdMassLocked => HasFlag(16);
    public bool FsdCharging => HasFlag(17);
    public bool FsdCooldown => HasFlag(18);
    public bool LowFuel => HasFlag(19);
    public bool Overheating => HasFlag(20);
    public bool HasLatLong => HasFlag(21);
    public bool IsInDanger => HasFlag(22);
    public bool BeingInterdicted => HasFlag(23);
    public bool InMainShip => HasFlag(24);
    public bool InFighter => HasFlag(25);
    public bool InSrv => HasFlag(26);

    /// <summary>
    /// Returns an empty string unless the danger bit (22) is set, and otherwise adds any other
    /// warning bits that are active. Because a clear shields bit counts as "shields offline", flags
    /// with bits 22 and 19 set and bit 3 clear report "low fuel, shields offline".
    /// </summary>
    public string DescribeDanger()
    {
        if (!IsInDanger) return string.Empty;

        var signals = new List<string>();
        if (BeingInterdicted) signals.Add("interdiction in progress");
        if (Overheating) signals.Add("overheating");
        if (LowFuel) signals.Add("low fuel");
        if (!ShieldsUp) signals.Add("shields offline");

        var description = "The game has flagged your ship as in danger.";
        return signals.Count > 0
            ? $"{description} Other active warning signs: {string.Join(", ", signals)}. Check nearby contacts and your radar for the immediate threat."
            : $"{description} The telemetry doesn't identify the cause. Check nearby contacts and your radar for a threat.";
    }

    /// <summary>
    /// The shift is done on a long so bits 31 and above of the 64-bit field stay reachable.
    /// </summary>
    private bool HasFlag(int bit) => (RawFlags & ((long)1 << bit)) != 0;
}

public sealed record ElitePowerDistribution(double Systems, double Engines, double Weapons);

public sealed record EliteCargoStatus(int TotalCount, IReadOnlyList<EliteCargoItem> Items);
public sealed record EliteCargoItem(string Name, int Count);
