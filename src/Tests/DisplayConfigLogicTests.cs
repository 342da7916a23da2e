/*
 * xUnit theories that pin down the display logic, running each test method once per InlineData row
 * and comparing the result of AllyModeCycle or AllyTransportDisplayPolicy against the row's
 * expected value.
 */
using TeleportCreatures;
using Xunit;

namespace TeleportCreatures.Tests;

public sealed class DisplayConfigLogicTests
{
    /// <summary>
    /// The forward rows walk the whole ring once, ending with the wrap from the last entry back to
    /// None.
    /// </summary>
    [Theory]
    [InlineData(AllySelectionMode.None, AllySelectionMode.AllTamed)]
    [InlineData(AllySelectionMode.AllTamed, AllySelectionMode.OnlyFollow)]
    [InlineData(AllySelectionMode.OnlyFollow, AllySelectionMode.OnlyNamed)]
    [InlineData(AllySelectionMode.OnlyNamed, AllySelectionMode.AllTamedExceptNamed)]
    [InlineData(AllySelectionMode.AllTamedExceptNamed, AllySelectionMode.None)]
    public void AllyModeCycle_MovesForwardThroughEveryOption(AllySelectionMode current, AllySelectionMode expected)
    {
        Assert.Equal(expected, AllyModeCycle.Next(current));
    }

    /// <summary>
    /// The backward rows list the ring in reverse, so the None row checks the wrap from the first
    /// entry to the last.
    /// </summary>
    [Theory]
    [InlineData(AllySelectionMode.None, AllySelectionMode.AllTamedExceptNamed)]
    [InlineData(AllySelectionMode.AllTamedExceptNamed, AllySelectionMode.OnlyNamed)]
    [InlineData(AllySelectionMode.OnlyNamed, AllySelectionMode.OnlyFollow)]
    [InlineData(AllySelectionMode.OnlyFollow, AllySelectionMode.AllTamed)]
    [InlineData(AllySelectionMode.AllTamed, AllySelectionMode.None)]
    public void AllyModeCycle_MovesBackwardThroughEveryOption(AllySelectionMode current, AllySelectionMode expected)
    {
        Assert.Equal(expected, AllyModeCycle.Previous(current));
    }

    /// <summary>
    /// Keys are compared as exact strings, so changing any key in LocalizationKey makes its row
    /// fail.
    /// </summary>
    [Theory]
    [InlineData(AllySelectionMode.None, "$tc_ally_mode_none")]
    [InlineData(AllySelectionMode.AllTamed, "$tc_ally_mode_all_tamed")]
    [InlineData(AllySelectionMode.OnlyFollow, "$tc_ally_mode_only_follow")]
    [InlineData(AllySelectionMode.OnlyNamed, "$tc_ally_mode_only_named")]
    [InlineData(AllySelectionMode.AllTamedExceptNamed, "$tc_ally_mode_all_tamed_except_named")]
    public void AllyModeCycle_MapsEveryModeToManagedLocalizationKey(AllySelectionMode mode, string expected)
    {
        Assert.Equal(expected, AllyModeCycle.LocalizationKey(mode));
    }

    /// <summary>
    /// The rows test each condition on its own: NoMessages with one ally gives false, and TopLeft
    /// with zero allies gives false. Any other mode with at least one ally gives true.
    /// </summary>
    [Theory]
    [InlineData(AllyTransportMessageMode.NoMessages, 1, false)]
    [InlineData(AllyTransportMessageMode.TopLeft, 0, false)]
    [InlineData(AllyTransportMessageMode.Center, 1, true)]
    [InlineData(AllyTransportMessageMode.TopCenter, 3, true)]
    public void MessagePolicy_ShowsMessagesOnlyWhenEnabledAndAlliesTransport(
        AllyTransportMessageMode mode,
        int allyCount,
        bool expected)
    {
        Assert.Equal(expected, AllyTransportDisplayPolicy.ShouldShowMessage(mode, allyCount));
    }

    /// <summary>
    /// A ready portal with no enemies and an unready portal with enemies both give false, so each
    /// condition is checked alone.
    /// </summary>
    [Theory]
    [InlineData(true, 1, true)]
    [InlineData(true, 0, false)]
    [InlineData(false, 2, false)]
    public void EnemyPreviewPolicy_RequiresReadyPortalAndPotentialEnemies(
        bool ready,
        int enemyCount,
        bool expected)
    {
        Assert.Equal(expected, AllyTransportDisplayPolicy.ShouldShowEnemyPreview(ready, enemyCount));
    }

    /// <summary>
    /// The mixed-case rows match only after lowercasing, and the "unexpected" row confirms that
    /// unknown text falls back to Center.
    /// </summary>
    [Theory]
    [InlineData("No Messages", AllyTransportMessageMode.NoMessages)]
    [InlineData("Top Center", AllyTransportMessageMode.TopCenter)]
    [InlineData("Center", AllyTransportMessageMode.Center)]
    [InlineData("unexpected", AllyTransportMessageMode.Center)]
    public void MessagePolicy_ParsesConfiguredMode(string configured, AllyTransportMessageMode expected)
    {
        Assert.Equal(expected, AllyTransportDisplayPolicy.ParseMessageMode(configured));
    }
}
