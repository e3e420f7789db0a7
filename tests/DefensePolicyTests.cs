/*
 * Pins down the pure rules of DefensePolicy and DefenseMapping case by case, with no game or hook
 * involved.
 */
using System;
using P1DefensePlus;
using Xunit;

namespace Tests;

public sealed class DefensePolicyTests
{
    /// <summary>
    /// Type 2 counts whatever its power, even NaN. Type 0 needs a damage parameter and a finite
    /// positive power. Type 1 never counts.
    /// </summary>
    [Theory]
    [InlineData(2, false, float.NaN, true)]
    [InlineData(0, true, 40f, true)]
    [InlineData(0, false, 40f, false)]
    [InlineData(0, true, float.PositiveInfinity, false)]
    [InlineData(0, true, 0f, false)]
    [InlineData(1, true, 40f, false)]
    public void IsDamageImpact_TakesTypeTwoOrAPoweredTypeZero(int hitType, bool hasParam, float power, bool expected) =>
        Assert.Equal(expected, DefensePolicy.IsDamageImpact(hitType, hasParam, power));

    /// <summary>
    /// Keys 4,4,3,1 must appear in that order. Zeros may sit between them and -1s may trail. An
    /// early -1, a key after a -1, an extra key or a reordering fails.
    /// </summary>
    [Theory]
    [InlineData(new short[] { 4, 4, 3, 1 }, true)]
    [InlineData(new short[] { 4, 0, 4, 3, 1, -1, -1 }, true)]
    [InlineData(new short[] { 4, 4, 3, -1 }, false)]
    [InlineData(new short[] { 4, 4, 3, 1, -1, 4 }, false)]
    [InlineData(new short[] { 4, 4, 3, 1, 1 }, false)]
    [InlineData(new short[] { 4, 4, 1, 3 }, false)]
    [InlineData(new short[] { 4, 4, 3 }, false)]
    public void IsDefenseSong_MatchesOnlyTheFullSequence(short[] keys, bool expected) =>
        Assert.Equal(expected, DefensePolicy.IsDefenseSong(keys));

    /// <summary>
    /// On ShortRange, 9 and 14 are Normal and 19 and 24 Charged. LongRange takes 10 and 25 and
    /// gives None for 9. A command of 0 or -1 uses the last action, and a failed rhythm or an
    /// Unknown family gives None.
    /// </summary>
    [Theory]
    [InlineData(9, 0, false, "ShortRange", "Normal")]
    [InlineData(14, 0, false, "ShortRange", "Normal")]
    [InlineData(19, 0, false, "ShortRange", "Charged")]
    [InlineData(24, 0, false, "ShortRange", "Charged")]
    [InlineData(10, 0, false, "LongRange", "Normal")]
    [InlineData(25, 0, false, "LongRange", "Charged")]
    [InlineData(9, 0, false, "LongRange", "None")]
    [InlineData(0, 19, false, "ShortRange", "Charged")]
    [InlineData(-1, 9, false, "ShortRange", "Normal")]
    [InlineData(9, 0, true, "ShortRange", "None")]
    [InlineData(9, 0, false, "Unknown", "None")]
    public void Classify_ReadsTheCommandForTheFamily(int command, int last, bool failed, string family, string mode) =>
        Assert.Equal(mode, DefensePolicy.Classify(command, last, failed, Enum.Parse<DefenseFamily>(family)).ToString());

    /// <summary>
    /// A factor below 0.05, above 1 or NaN gives 1 for its mode, and None is always 1.
    /// </summary>
    [Theory]
    [InlineData("Normal", 0.5f, 0.25f, 0.5f)]
    [InlineData("Charged", 0.5f, 0.25f, 0.25f)]
    [InlineData("None", 0.5f, 0.25f, 1f)]
    [InlineData("Normal", 0.04f, 0.25f, 1f)]
    [InlineData("Normal", 1.5f, 0.25f, 1f)]
    [InlineData("Charged", 0.5f, float.NaN, 1f)]
    public void Multiplier_FallsBackToOneOutsideTheRange(string mode, float normal, float charged, float expected) =>
        Assert.Equal(expected, DefensePolicy.Multiplier(Enum.Parse<DefenseMode>(mode), normal, charged));

    /// <summary>
    /// False, with the power kept, for a factor of 1 or 0.04, a zero or NaN power, or 1e-45 times
    /// 0.5, which underflows to zero.
    /// </summary>
    [Theory]
    [InlineData(40f, 0.5f, true, 20f)]
    [InlineData(40f, 1f, false, 40f)]
    [InlineData(40f, 0.04f, false, 40f)]
    [InlineData(0f, 0.5f, false, 0f)]
    [InlineData(float.NaN, 0.5f, false, float.NaN)]
    [InlineData(1e-45f, 0.5f, false, 1e-45f)]
    public void TryScalePower_KeepsThePowerUnlessTheProductIsValid(float power, float multiplier, bool changed, float expected)
    {
        Assert.Equal(changed, DefensePolicy.TryScalePower(power, multiplier, out float scaled));
        Assert.Equal(expected, scaled);
    }

    /// <summary>
    /// Command 2 marks ShortRange and 3 LongRange. With no defense rows the family stays Unknown.
    /// An unknown command or a second family sets HasConflict and invalidates the mapping, and
    /// Matches counts every defense row.
    /// </summary>
    [Theory]
    [InlineData(new uint[] { }, false, false, "Unknown")]
    [InlineData(new uint[] { 2 }, true, false, "ShortRange")]
    [InlineData(new uint[] { 3, 3 }, true, false, "LongRange")]
    [InlineData(new uint[] { 5 }, false, true, "Unknown")]
    [InlineData(new uint[] { 2, 3, 2 }, false, true, "ShortRange")]
    public void DefenseMapping_NeedsDefenseRowsOnOneKnownFamily(uint[] defenseCommands, bool valid, bool conflict, string family)
    {
        var mapping = new DefenseMapping();
        // A row of another song counts toward nothing.
        mapping.Observe(5, new short[] { 1, 1, 1, 3 });
        foreach (uint command in defenseCommands)
        {
            mapping.Observe(command, new short[] { 4, 4, 3, 1 });
        }
        Assert.Equal(valid, mapping.IsValid);
        Assert.Equal(conflict, mapping.HasConflict);
        Assert.Equal(family, mapping.Family.ToString());
        Assert.Equal(defenseCommands.Length, mapping.Matches);
    }
}
