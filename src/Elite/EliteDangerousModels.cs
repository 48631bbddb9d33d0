using System;
using System.Collections.Generic;

namespace VenomAI.Elite;

/// <summary>
/// StarPosition defaults to null when omitted, and record equality compares that array by
/// reference, not by its contents.
/// </summary>
public sealed record EliteLocation(
    string SystemName,
    string StationName,
    string BodyName,
    long? SystemAddress,
    double[]? StarPosition = null);

public sealed record EliteRouteWaypoint(
    string SystemName,
    double[] StarPosition,
    string StarClass);

public sealed record EliteJumpFuelSample(
    double DistanceLy,
    double FuelUsedTons);

/// <summary>
/// Health, both ammo counts, Symbol and Enabled are nullable, so a status can leave any of them
/// unknown.
/// </summary>
public sealed record EliteShipModuleStatus(
    string Slot,
    string Name,
    double? Health,
    int? AmmoInClip,
    int? AmmoInHopper,
    string? Symbol = null,
    bool? Enabled = null);

/// <summary>
/// RecordedAt is nullable, so a loadout may carry no time.
/// </summary>
public sealed record EliteShipLoadout(
    string Ship,
    DateTimeOffset? RecordedAt,
    IReadOnlyList<EliteShipModuleStatus> Modules);

public sealed record EliteShipIdentity(
    string Symbol,
    string LocalisedModel,
    string Name,
    string Ident,
    long? ShipId);
