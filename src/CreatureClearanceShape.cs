using System;

namespace TeleportCreatures;

/// <summary>
/// Capsule clearance derived from a collider's local radius and height and a
/// uniform scale. Terrain placement and post-instantiation validation share
/// this one clearance contract.
/// </summary>
internal readonly struct CreatureClearanceShape
{
    private const float UniformScaleTolerance = 0.001f;

    public CreatureClearanceShape(
        float radius,
        float halfSegment,
        float uniformScale = 1f)
    {
        Radius = radius;
        HalfSegment = halfSegment;
        UniformScale = uniformScale;
    }

    public float Radius { get; }
    public float HalfSegment { get; }
    public float UniformScale { get; }
    /// <summary>
    /// The full capsule height is both hemispheres plus the straight section, so radius 0.5 and
    /// half segment 0.5 give 2.
    /// </summary>
    public float Height => Radius * 2f + HalfSegment * 2f;

    public static bool TryCreate(
        float localRadius,
        float localHeight,
        float scaleX,
        float scaleY,
        float scaleZ,
        out CreatureClearanceShape shape)
    {
        shape = default;
        if (!IsFinite(localRadius) || !IsFinite(localHeight) ||
            !IsFinite(scaleX) || !IsFinite(scaleY) || !IsFinite(scaleZ) ||
            localRadius <= 0f || localHeight <= 0f ||
            scaleX <= 0f || scaleY <= 0f || scaleZ <= 0f)
        {
            return false;
        }

        // A non-uniform scale cannot be represented by this capsule; fail
        // closed instead of producing a surprising clearance volume.
        var largest = Math.Max(scaleX, Math.Max(scaleY, scaleZ));
        var smallest = Math.Min(scaleX, Math.Min(scaleY, scaleZ));
        // The tolerance is relative to the largest axis. Scales 1, 1 and 1.0005 pass, while 1, 1
        // and 1.01 are rejected.
        if (largest - smallest > largest * UniformScaleTolerance)
            return false;

        // The largest axis is used so the clearance never undersizes the collider.
        var radius = localRadius * largest;
        // The straight section is clamped at zero for colliders shorter than their diameter.
        // Radius 0.5 and height 3 at scale 2 give a side height of (1.5 - 0.5) * 2 = 2.
        var capsuleSideHeight = Math.Max(0f, localHeight * 0.5f - localRadius) * largest;
        // The multiplication can overflow to infinity even when every input is finite.
        if (!IsFinite(radius) || !IsFinite(capsuleSideHeight))
            return false;

        shape = new CreatureClearanceShape(radius, capsuleSideHeight, largest);
        return true;
    }

    /// <summary>
    /// The endpoint offsets are local Y positions of the capsule end centres relative to the root.
    /// The lower one minus the radius is the capsule bottom, and the root is raised so that bottom
    /// sits groundClearance above the floor.
    /// </summary>
    public float RootYForFloor(
        float floorHeight,
        float groundClearance,
        float endpointAOffsetY,
        float endpointBOffsetY)
    {
        // Places the lower capsule endpoint this far above the given floor.
        return floorHeight + groundClearance - (
            Math.Min(endpointAOffsetY, endpointBOffsetY) - Radius);
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
