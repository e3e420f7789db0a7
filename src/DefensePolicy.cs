/*
 * Pure rules that decide whether a hit counts as damage, whether a song table row is the defense
 * song, which defense family the table uses, and how the defense mode maps to a bounded power
 * factor. DefenseMapping accumulates the rows of a table and is valid only when they agree on one
 * known family.
 */
using System;

namespace P1DefensePlus;

/// <summary>
/// La familia de la defensa se valida contra la tabla de canciones de P1S.
/// </summary>
internal sealed class DefenseMapping
{
    internal DefenseFamily Family { get; private set; }

    internal bool HasConflict { get; private set; }

    internal int Matches { get; private set; }

    /// <summary>
    /// Rows whose keys are not the defense song are ignored. Each matching row must map to the same
    /// known family; once any row disagrees, HasConflict stays set and the mapping stays invalid.
    /// </summary>
    internal void Observe(uint nativeBeatCommand, ReadOnlySpan<short> keys)
    {
        if (!DefensePolicy.IsDefenseSong(keys))
        {
            return;
        }
        Matches++;
        DefenseFamily family = DefensePolicy.FamilyForBeatCommand(nativeBeatCommand);
        if (family is DefenseFamily.Unknown || (Family is not DefenseFamily.Unknown && family != Family))
        {
            HasConflict = true;
        }
        if (!HasConflict)
        {
            Family = family;
        }
    }

    internal bool IsValid => Matches > 0 && !HasConflict && Family is not DefenseFamily.Unknown;
}

internal static class DefensePolicy
{
    /// <summary>
    /// Type 2 always counts; type 0 counts only with a damage parameter and a finite positive
    /// power.
    /// </summary>
    internal static bool IsDamageImpact(int hitType, bool hasAttackDamageParam, float power) =>
        hitType == 2 || (hitType == 0 && hasAttackDamageParam && float.IsFinite(power) && power > 0f);

    /// <summary>
    /// Zeros are skipped and -1 may appear only right after the full sequence. For example,
    /// [4,0,4,3,1,-1] matches, while [4,4,3] and [4,4,3,1,4] do not.
    /// </summary>
    internal static bool IsDefenseSong(ReadOnlySpan<short> keys)
    {
        ReadOnlySpan<short> defense = [4, 4, 3, 1];
        int position = 0;
        bool completed = false;
        foreach (short button in keys)
        {
            if (button == 0)
            {
                continue;
            }
            if (button == -1)
            {
                if (position != defense.Length)
                {
                    return false;
                }
                completed = true;
                continue;
            }
            if (completed || position >= defense.Length || button != defense[position])
            {
                return false;
            }
            position++;
        }
        return position == defense.Length;
    }

    internal static DefenseFamily FamilyForBeatCommand(uint command) => command switch
    {
        2 => DefenseFamily.ShortRange,
        3 => DefenseFamily.LongRange,
        _ => DefenseFamily.Unknown,
    };

    /// <summary>
    /// A command of -1 or 0 falls back to the last action. Example: for ShortRange the base is 9,
    /// so 9 or 14 gives Normal and 19 or 24 gives Charged; for LongRange the values are 10, 15, 20
    /// and 25.
    /// </summary>
    internal static DefenseMode Classify(int command, int lastAction, bool rhythmFailed, DefenseFamily family)
    {
        if (rhythmFailed || family is DefenseFamily.Unknown)
        {
            return DefenseMode.None;
        }
        if (command is -1 or 0)
        {
            command = lastAction;
        }
        int basic = family == DefenseFamily.ShortRange ? 9 : 10;
        if (command == basic || command == basic + 5)
        {
            return DefenseMode.Normal;
        }
        if (command == basic + 10 || command == basic + 15)
        {
            return DefenseMode.Charged;
        }
        return DefenseMode.None;
    }

    internal static float Multiplier(DefenseMode mode, float normal, float charged)
    {
        float value = mode == DefenseMode.Charged ? charged
            : mode == DefenseMode.Normal ? normal
            : 1f;
        // Factors outside 0.05 to 1, or NaN, fall back to 1, which means no reduction.
        return float.IsFinite(value) && value >= 0.05f && value <= 1f ? value : 1f;
    }

    /// <summary>
    /// Escala la potencia. Si la potencia, el factor o el resultado no son finitos
    /// y positivos, se conserva la potencia original.
    /// </summary>
    internal static bool TryScalePower(float power, float multiplier, out float scaled)
    {
        scaled = power;
        if (!float.IsFinite(power) || power <= 0f
            || !float.IsFinite(multiplier) || multiplier < 0.05f || multiplier >= 1f)
        {
            return false;
        }
        // Example: power 40 with factor 0.5 gives 20 and true; factor 1 returns false earlier, so
        // the power stays 40.
        float next = power * multiplier;
        if (!float.IsFinite(next) || next <= 0f)
        {
            return false;
        }
        scaled = next;
        return true;
    }
}

internal enum DefenseFamily
{
    Unknown,
    ShortRange,
    LongRange,
}

internal enum DefenseMode
{
    None,
    Normal,
    Charged,
}
