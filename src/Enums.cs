namespace TeleportCreatures
{
    /// <summary>
    /// The kind of teleport a transport belongs to. Each kind has its own enable switches and
    /// placement rules.
    /// </summary>
    public enum TransportTransitionKind { Portal, DungeonEntry, DungeonExit, Basement }

    /// <summary>
    /// Which tamed creatures follow the player. AllTamed is 0, so a file without a Mode line
    /// selects every tamed creature, as the player template does.
    /// </summary>
    public enum AllySelectionMode { AllTamed, None, OnlyFollow, OnlyNamed, AllTamedExceptNamed }

    public enum EnemyPortalMode { TakeThemWithYou, VikingsDontRun }

    /// <summary>
    /// Avoid forbids landing over water, Allow ignores water and Require lands only over water.
    /// </summary>
    public enum WaterPolicy { Avoid, Allow, Require }

    /// <summary>
    /// The parsed form of the "Portal Message Mode" and "Transport Message Mode" settings.
    /// </summary>
    public enum AllyTransportMessageMode { NoMessages, TopLeft, TopCenter, Center }

    internal enum CreaturePlacementFailure
    {
        SearchRadius,
        TerrainUnavailable,
        DungeonFloorLevel,
        NaturalGround,
        BasementLevel,
        DungeonFallbackLevel,
        SlopeTooSteep,
        BlockedClearance,
        WaterPolicy,
        Spacing,
        HeightDifference
    }

    internal enum CreatureArrivalAction { Skip, MoveInstance, MoveOwnedRecord }

    /// <summary>
    /// Pending is 0, so a new decision waits for the arrival before anything else.
    /// </summary>
    internal enum MountRemountState { Pending, WaitingForInstance, RemountRequested, Remounted, Fallback }

    internal enum MountRemountAction { None, RequestRemount }

    internal enum MountFallbackReason
    {
        None,
        Timeout,
        NewTeleport,
        ControllingOther,
        PlayerDead,
        InstanceTimeout,
        SaddleTimeout,
        RangeTimeout,
        RemountRefused
    }
}
