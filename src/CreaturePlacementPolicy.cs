/*
 * Holds the pure checks and arithmetic used to choose where a teleported creature lands, plus
 * CreaturePlacementProbe, which tallies why candidate spots were rejected. CreaturePlacementPolicy
 * takes plain heights, counts and flags and returns decisions, such as whether ground is natural,
 * which floor height to land on and which angle a numbered candidate slot faces.
 * CreaturePlacementProbe is filled through RecordFailure and RecordClearanceFailure while
 * candidates are tried, keeping a count for each failure kind and details of the earliest
 * failures. FormatSummary turns that state into one diagnostic line.
 */
using System;

namespace TeleportCreatures;

/// <summary>
/// Unit-testable placement-policy primitives.
/// </summary>
internal static class CreaturePlacementPolicy
{
    /// <summary>
    /// Inclusive: terrain 10, solid 10.3 and tolerance 0.5 count as natural ground, while solid 12
    /// does not.
    /// </summary>
    public static bool IsNaturalGround(
        float terrainHeight,
        float solidHeight,
        float tolerance)
    {
        return Math.Abs(terrainHeight - solidHeight) <= tolerance;
    }

    /// <summary>
    /// Outside a basement a constructed floor is always usable; inside one it needs open clearance.
    /// </summary>
    public static bool CanUseConstructedFloor(
        bool isBasement,
        bool clearanceIsOpen)
    {
        return !isBasement || clearanceIsOpen;
    }

    // Basements use the native player-level rule; dungeons do not.
    public static bool UsesNativePlayerLevel(bool isBasement)
    {
        return isBasement;
    }

    /// <summary>
    /// A found interior floor always wins over the solid height.
    /// </summary>
    public static float SelectLandingHeight(
        bool hasInteriorFloor,
        float interiorFloorHeight,
        float solidHeight)
    {
        return hasInteriorFloor ? interiorFloorHeight : solidHeight;
    }

    /// <summary>
    /// Inclusive: a player at 5, a floor at 8 and a maximum of 3 are still on the same level.
    /// </summary>
    public static bool IsOnPlayerLevel(
        float playerHeight,
        float floorHeight,
        float maximumDifference)
    {
        return Math.Abs(playerHeight - floorHeight) <= maximumDifference;
    }

    /// <summary>
    /// Dungeon fallback heights use the same inclusive level rule as IsOnPlayerLevel.
    /// </summary>
    public static bool CanUseDungeonFallbackHeight(
        float playerHeight,
        float solidHeight,
        float maximumDifference)
    {
        return IsOnPlayerLevel(
            playerHeight, solidHeight, maximumDifference);
    }

    /// <summary>
    /// Consecutive animals start one slot apart and each retry moves one slot on; animal 2 on
    /// attempt 3 gets slot 5.
    /// </summary>
    public static int GetCandidateSlot(
        int animalIndex,
        int attempt,
        int positionsPerRing)
    {
        return animalIndex + attempt;
    }

    /// <summary>
    /// Fans slots out alternately left and right of straight ahead. With positionsPerRing 7 and
    /// half angle 60, sideSteps is 3, so ring slots 0 to 6 give 0, -20, 20, -40, 40, -60 and 60
    /// degrees, and slot 8 wraps to ring slot 1 for -20. positionsPerRing must be positive for the
    /// modulo and at least 3 for sideSteps to be non-zero.
    /// </summary>
    public static float GetForwardSearchAngle(
        int slot,
        int positionsPerRing,
        float halfAngleDegrees)
    {
        var ringSlot = slot % positionsPerRing;
        if (ringSlot == 0) return 0f;

        var side = (ringSlot & 1) == 0 ? 1f : -1f;
        var step = (ringSlot + 1) / 2;
        var sideSteps = (positionsPerRing - 1) / 2;
        return side * halfAngleDegrees * step / sideSteps;
    }

    public static int FindNearestSurface(
        float referenceHeight,
        float[] heights,
        int count)
    {
        // Only the first count heights are read. The first of equally near heights wins; a count
        // of zero gives -1.
        var nearest = -1;
        var nearestDistance = float.MaxValue;
        for (var i = 0; i < count; i++)
        {
            var distance = Math.Abs(heights[i] - referenceHeight);
            // Example: reference 5 with heights 9, 4 and 6 gives distances 4, 1 and 1 and returns
            // index 1.
            if (distance >= nearestDistance) continue;
            nearest = i;
            nearestDistance = distance;
        }
        return nearest;
    }

    /// <summary>
    /// A zero or negative capacity gives false even with no collisions.
    /// </summary>
    public static bool IsClearanceFree(
        int collisionCount,
        int bufferCapacity)
    {
        return collisionCount == 0 && collisionCount < bufferCapacity;
    }

    /// <summary>
    /// Clears the excluded bits: default 0b1011 with excluded 0b0010 gives 0b1001.
    /// </summary>
    public static int FilterClearanceLayerMask(
        int defaultMask,
        int excludedLayerMask)
    {
        return defaultMask & ~excludedLayerMask;
    }
}

/// <summary>
/// Accumulates rejection statistics for one placement search. As a mutable value type, it must be
/// kept in a variable or passed by ref, or failures recorded into a copy are lost.
/// </summary>
internal struct CreaturePlacementProbe
{
    private int _radius;
    private int _terrainUnavailable;
    private int _dungeonFloorLevel;
    private int _naturalGround;
    private int _basementLevel;
    private int _dungeonFallbackLevel;
    private int _slope;
    private int _clearance;
    private int _waterPolicy;
    private int _spacing;
    private int _heightDifference;
    private bool _hasFailure;
    /// <summary>
    /// The first-failure kind and candidate position are written once, by the first RecordFailure
    /// call.
    /// </summary>
    private CreaturePlacementFailure _firstFailure;
    private float _candidateX;
    private float _candidateY;
    private float _candidateZ;
    /// <summary>
    /// Set only when the first recorded failure carried a floor height; later failures never set
    /// it.
    /// </summary>
    private bool _hasFloorHeight;
    private float _floorHeight;
    /// <summary>
    /// The first clearance candidate is tracked apart from the first failure, because a clearance
    /// failure may follow failures of other kinds.
    /// </summary>
    private bool _hasClearanceCandidate;
    private float _clearanceCandidateX;
    private float _clearanceCandidateY;
    private float _clearanceCandidateZ;
    private float _clearanceFloorHeight;
    private float _clearanceCapsuleRadius;
    private float _clearanceCapsuleHeight;
    private float _blockerCandidateX;
    private float _blockerCandidateY;
    private float _blockerCandidateZ;
    private float _blockerFloorHeight;

    /// <summary>
    /// The first non-null blocker, which may come from a later clearance failure than the first
    /// clearance candidate.
    /// </summary>
    public object? FirstClearanceBlocker { get; private set; }

    public void RecordFailure(
        CreaturePlacementFailure failure,
        float candidateX,
        float candidateY,
        float candidateZ,
        float? floorHeight = null)
    {
        // Each call increments the counter for its kind; a value outside these cases is counted
        // nowhere, though it can still become the first failure and print as unknown.
        switch (failure)
        {
            case CreaturePlacementFailure.SearchRadius: _radius++; break;
            case CreaturePlacementFailure.TerrainUnavailable:
                _terrainUnavailable++; break;
            case CreaturePlacementFailure.DungeonFloorLevel:
                _dungeonFloorLevel++; break;
            case CreaturePlacementFailure.NaturalGround: _naturalGround++; break;
            case CreaturePlacementFailure.BasementLevel: _basementLevel++; break;
            case CreaturePlacementFailure.DungeonFallbackLevel:
                _dungeonFallbackLevel++; break;
            case CreaturePlacementFailure.SlopeTooSteep: _slope++; break;
            case CreaturePlacementFailure.BlockedClearance: _clearance++; break;
            case CreaturePlacementFailure.WaterPolicy: _waterPolicy++; break;
            case CreaturePlacementFailure.Spacing: _spacing++; break;
            case CreaturePlacementFailure.HeightDifference: _heightDifference++; break;
        }

        if (_hasFailure) return;
        _hasFailure = true;
        _firstFailure = failure;
        _candidateX = candidateX;
        _candidateY = candidateY;
        _candidateZ = candidateZ;
        if (floorHeight.HasValue)
        {
            _hasFloorHeight = true;
            _floorHeight = floorHeight.Value;
        }
    }

    public void RecordClearanceFailure(
        float candidateX,
        float candidateY,
        float candidateZ,
        float floorHeight,
        float capsuleRadius,
        float capsuleHeight,
        object? blocker)
    {
        // Counted and possibly taken as the first failure like any other kind before the
        // clearance-specific details are stored.
        RecordFailure(
            CreaturePlacementFailure.BlockedClearance,
            candidateX,
            candidateY,
            candidateZ,
            floorHeight);
        if (!_hasClearanceCandidate)
        {
            _hasClearanceCandidate = true;
            _clearanceCandidateX = candidateX;
            _clearanceCandidateY = candidateY;
            _clearanceCandidateZ = candidateZ;
            _clearanceFloorHeight = floorHeight;
            _clearanceCapsuleRadius = capsuleRadius;
            _clearanceCapsuleHeight = capsuleHeight;
        }
        if (blocker != null && FirstClearanceBlocker == null)
        {
            FirstClearanceBlocker = blocker;
            _blockerCandidateX = candidateX;
            _blockerCandidateY = candidateY;
            _blockerCandidateZ = candidateZ;
            _blockerFloorHeight = floorHeight;
        }
    }

    /// <summary>
    /// Example: two slope failures, the first at (1.5, 2, 3.256), give "placement candidates
    /// rejected: slope=2; firstFailure=slope candidate=(1.5,2,3.26)". Zero counts are left out, and
    /// each detail group appears only once its data was recorded.
    /// </summary>
    public string FormatSummary()
    {
        var summary = new System.Text.StringBuilder(
            "placement candidates rejected:");
        AppendCount(summary, "radius", _radius);
        AppendCount(summary, "terrainUnavailable", _terrainUnavailable);
        AppendCount(summary, "dungeonFloorLevel", _dungeonFloorLevel);
        AppendCount(summary, "naturalGround", _naturalGround);
        AppendCount(summary, "basementLevel", _basementLevel);
        AppendCount(summary, "dungeonFallbackLevel", _dungeonFallbackLevel);
        AppendCount(summary, "slope", _slope);
        AppendCount(summary, "clearance", _clearance);
        AppendCount(summary, "waterPolicy", _waterPolicy);
        AppendCount(summary, "spacing", _spacing);
        AppendCount(summary, "heightDifference", _heightDifference);
        if (_hasFailure)
        {
            summary.Append("; firstFailure=").Append(FailureName(_firstFailure))
                .Append(" candidate=(")
                .Append(Format(_candidateX)).Append(',')
                .Append(Format(_candidateY)).Append(',')
                .Append(Format(_candidateZ)).Append(')');
        }
        if (_hasFloorHeight)
        {
            summary.Append(" floorHeight=")
                .Append(Format(_floorHeight));
        }
        if (_hasClearanceCandidate)
        {
            summary.Append(" firstClearanceCandidate=(")
                .Append(Format(_clearanceCandidateX)).Append(',')
                .Append(Format(_clearanceCandidateY)).Append(',')
                .Append(Format(_clearanceCandidateZ)).Append(')')
                .Append(" firstClearanceFloorHeight=")
                .Append(Format(_clearanceFloorHeight))
                .Append(" capsuleRadius=")
                .Append(Format(_clearanceCapsuleRadius))
                .Append(" capsuleHeight=")
                .Append(Format(_clearanceCapsuleHeight));
        }
        if (FirstClearanceBlocker != null)
        {
            summary.Append(" firstBlockerCandidate=(")
                .Append(Format(_blockerCandidateX)).Append(',')
                .Append(Format(_blockerCandidateY)).Append(',')
                .Append(Format(_blockerCandidateZ)).Append(')')
                .Append(" firstBlockerFloorHeight=")
                .Append(Format(_blockerFloorHeight));
        }
        return summary.ToString();
    }

    private static void AppendCount(
        System.Text.StringBuilder summary,
        string name,
        int count)
    {
        if (count > 0) summary.Append(' ').Append(name).Append('=').Append(count);
    }

    private static string FailureName(CreaturePlacementFailure failure)
    {
        switch (failure)
        {
            case CreaturePlacementFailure.SearchRadius: return "radius";
            case CreaturePlacementFailure.TerrainUnavailable:
                return "terrainUnavailable";
            case CreaturePlacementFailure.DungeonFloorLevel:
                return "dungeonFloorLevel";
            case CreaturePlacementFailure.NaturalGround: return "naturalGround";
            case CreaturePlacementFailure.BasementLevel: return "basementLevel";
            case CreaturePlacementFailure.DungeonFallbackLevel:
                return "dungeonFallbackLevel";
            case CreaturePlacementFailure.SlopeTooSteep: return "slope";
            case CreaturePlacementFailure.BlockedClearance: return "clearance";
            case CreaturePlacementFailure.WaterPolicy: return "waterPolicy";
            case CreaturePlacementFailure.Spacing: return "spacing";
            case CreaturePlacementFailure.HeightDifference:
                return "heightDifference";
            default: return "unknown";
        }
    }

    /// <summary>
    /// Uses up to two decimals, drops trailing zeros and uses a dot in every culture, so 2.5 prints
    /// as 2.5 and 3.0 as 3.
    /// </summary>
    private static string Format(float value)
    {
        return value.ToString("0.##", System.Globalization.CultureInfo
            .InvariantCulture);
    }
}
