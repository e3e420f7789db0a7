/*
 * Scales the damage that player troops take in campaign battles while they perform the defense
 * song. Start routes the game's native damage calculator through CalculateNative. CalculateNative
 * lets BeforeDamage swap in a reduced copy of the hit, runs the game's own calculation, then
 * passes the outcome to AfterDamage for optional logging. Each battle's song table is read once,
 * on its first qualifying hit, into a DefenseMapping cached by the game's native pointer, and the
 * Game.terminate prefix drops that entry. Settings, the Harmony instance and the hook are static
 * and shared until Stop releases them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using P1.Game;
using P1.Game.Unit;
using P1.GameSystem;
using P1.Sound;

namespace P1DefensePlus;

// Rama de campana: la misma defensa que BossRushDefense, sobre los tipos y el calculador de P1.
// Unlike the Boss Rush branch, it logs no entry messages, and since the table is read only at
// impact, a cached context always serves the rest of its battle.
internal static class CampaignDefense
{
    private static ManualLogSource? logger;
    private static ConfigEntry<bool>? enabled;
    private static ConfigEntry<float>? normalMultiplier;
    private static ConfigEntry<float>? chargedMultiplier;
    private static ConfigEntry<bool>? protectHatapon;
    private static ConfigEntry<int>? diagnosticHits;
    private static Harmony? harmony;
    private static NativeCalculatorHook? calculatorHook;
    /// <summary>
    /// Keyed by Game.Pointer, so every managed wrapper of one native game finds the same context.
    /// An entry stays until terminate or Stop, even when its mapping is invalid.
    /// </summary>
    private static readonly Dictionary<nint, BattleContext> Battles = [];
    /// <summary>
    /// Distinct error keys already written by Report, capped at 16 and emptied only by Stop.
    /// </summary>
    private static readonly HashSet<string> Errors = [];

    internal static void Start(
        ManualLogSource source,
        ConfigEntry<bool> enabledSetting,
        ConfigEntry<float> normalSetting,
        ConfigEntry<float> chargedSetting,
        ConfigEntry<bool> hataponSetting,
        ConfigEntry<int> diagnosticsSetting)
    {
        logger = source;
        enabled = enabledSetting;
        normalMultiplier = normalSetting;
        chargedMultiplier = chargedSetting;
        protectHatapon = hataponSetting;
        diagnosticHits = diagnosticsSetting;
        harmony = new Harmony("p1defenseplus.campaign");
        MethodInfo terminate = AccessTools.DeclaredMethod(typeof(Game), nameof(Game.terminate))
            ?? throw new MissingMethodException(typeof(Game).FullName, nameof(Game.terminate));
        // The prefix removes the cached context, so the next battle reads its table afresh, even
        // if its Game reuses the same native address.
        harmony.Patch(terminate, prefix: new HarmonyMethod(typeof(CampaignDefense), nameof(BattleEnded)));
        calculatorHook = new NativeCalculatorHook();
        calculatorHook.Install(CalculateNative);
        logger.LogInfo("[Campana P1] Soporte de campana conectado; usa los ajustes de defensa normal y cargada.");
    }

    /// <summary>
    /// Up to three decimals with a dot separator: 0.5f gives 0.5, 20f gives 20, 0.33333f gives
    /// 0.333.
    /// </summary>
    private static string F(float value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    private static void BattleEnded(Game __instance) =>
        Battles.Remove(__instance.Pointer);

    /// <summary>
    /// Returns null without caching when the holder is absent or the table is empty, so a later hit
    /// tries again. A table over 256 rows throws, and BeforeDamage's catch reports it.
    /// </summary>
    private static BattleContext? GetBattle(Game game)
    {
        if (Battles.TryGetValue(game.Pointer, out BattleContext? existing))
        {
            return existing;
        }
        ParamFileHolder? holder = game.soundDirector_?.paramHolder_;
        if (holder is null)
        {
            return null;
        }
        uint count = holder.getCPECommandParamNum();
        if (count == 0)
        {
            return null;
        }
        if (count > 256)
        {
            throw new InvalidOperationException("La tabla de canciones tiene un tamano inesperado.");
        }

        var mapping = new DefenseMapping();
        // Printable rows, written to the log only when the mapping turns out invalid.
        List<string> rows = [];
        for (uint index = 0; index < count; index++)
        {
            PowerEvaluateParam.CommandParam? row = holder.getCPECommandParam(index);
            Il2CppStructArray<short>? key = row?.key;
            // Null rows, keyless rows and rows longer than 64 keys never reach the mapping or the
            // row dump.
            if (row is null || key is null || key.Length > 64)
            {
                continue;
            }
            short[] copy = new short[key.Length];
            for (int item = 0; item < copy.Length; item++)
            {
                copy[item] = key[item];
            }
            mapping.Observe(row.command, copy);
            rows.Add($"id={row.id}, cmd={row.command}, keys=[{string.Join(",", copy)}]");
        }
        var battle = new BattleContext(mapping);
        // Cached whether valid or not, so an invalid table keeps this battle at its original
        // damage and its warning and dump are written once.
        Battles[game.Pointer] = battle;
        if (mapping.IsValid)
        {
            logger?.LogInfo($"[Campana P1] Chaka Chaka Pata Pon validado por la tabla nativa: familia={mapping.Family}, coincidencias={mapping.Matches}.");
        }
        else
        {
            logger?.LogWarning("[Campana P1] No se pudo identificar de forma inequivoca la cancion de defensa. Esta batalla conserva su dano original. Adjunta LogOutput.log.");
            foreach (string row in rows)
            {
                logger?.LogInfo($"[Campana P1] Tabla de canciones: {row}");
            }
        }
        return battle;
    }

    /// <summary>
    /// One logged-hit counter per DefenseMode, indexed by the mode's integer value.
    /// </summary>
    private sealed class BattleContext(DefenseMapping mapping)
    {
        internal readonly DefenseMapping Mapping = mapping;
        internal readonly int[] LoggedHits = new int[3];
    }

    /// <summary>
    /// Carries what BeforeDamage learned about one hit across the native call to AfterDamage. Copy
    /// is null when the hit is only being logged.
    /// </summary>
    private sealed class HitSnapshot
    {
        internal BattleContext Battle = null!;
        internal string Unit = "";
        internal HitInfo? Copy;
        internal HitType HitType;
        internal int Command;
        internal int LastAction;
        internal DefenseMode Mode;
        internal bool RhythmFailed;
        internal float OriginalPower;
        internal float AppliedPower;
        internal int HpBefore;
        internal bool ShouldLog;
    }

    /// <summary>
    /// Gives true only for a player-side troop: a UnitBase, or a FlagUnit while ProtegerHatapon is
    /// on. Any other actor leaves game null and gives false.
    /// </summary>
    private static bool TryGetPlayer(
        GameStatus status,
        out Game? game,
        out UnitTroop? troop,
        out string unitName)
    {
        game = null;
        troop = null;
        unitName = "";
        P1.GameSystem.Actor.ActorObj? actor = status
            .TryCast<P1.GameSystem.Actor.Status.ActorStatusObj>()?.pActorObj_;
        if (actor is null)
        {
            return false;
        }

        UnitBase? unit = actor.TryCast<UnitBase>();
        if (unit is not null)
        {
            troop = unit.pUnitSquad_?.pUnitTroop_;
            game = unit.pGame_;
            unitName = "unidad " + (unit.info_?.uniqueId.ToString(CultureInfo.InvariantCulture) ?? "?");
        }
        else if (protectHatapon?.Value == true)
        {
            FlagUnit? flag = actor.TryCast<FlagUnit>();
            if (flag is null)
            {
                return false;
            }
            troop = flag.pUnitTroop_;
            game = flag.pGame_;
            unitName = "Hatapon";
        }
        return game is not null && troop?.troopInfo_?.troopType == TroopType.Player;
    }

    /// <summary>
    /// Skips everything but a damage impact on a player troop in a battle with a valid mapping.
    /// When the scaled power differs, it replaces __0 with a copy, so the caller's HitInfo keeps
    /// its own power. __state stays null when nothing changes and nothing is to be logged, which
    /// makes CalculateNative skip AfterDamage.
    /// </summary>
    private static void BeforeDamage(GameStatus __instance, ref HitInfo? __0, out HitSnapshot? __state)
    {
        __state = null;
        if (enabled?.Value != true || __0 is null
            || !DefensePolicy.IsDamageImpact((int)__0.hitType, __0.damageParam is not null, __0.hitPower))
        {
            return;
        }
        try
        {
            if (!TryGetPlayer(__instance, out Game? game, out UnitTroop? troop, out string unitName)
                || game is null || troop is null)
            {
                return;
            }
            BattleContext? battle = GetBattle(game);
            InstructionParam? instruction = troop.instructionParam_;
            InstructionParam.CommandParam? command = instruction?.commandParam_;
            BeatCommander? rhythm = game.soundDirector_?.beatCommander_;
            if (battle is null || !battle.Mapping.IsValid || instruction is null || command is null || rhythm is null)
            {
                return;
            }

            int raw = (int)command.command;
            int last = (int)instruction.lastActionCmd_;
            bool failed = rhythm.failedRhythmMode_;
            // With a ShortRange family, command 9 is Normal and 19 is Charged. A command of 0
            // falls back to the last action, and a failed rhythm gives None.
            DefenseMode mode = DefensePolicy.Classify(raw, last, failed, battle.Mapping.Family);
            float original = __0.hitPower;
            float multiplier = DefensePolicy.Multiplier(
                mode,
                normalMultiplier!.Value,
                chargedMultiplier!.Value);
            bool changed = DefensePolicy.TryScalePower(original, multiplier, out float scaled);
            // Counters only rise in AfterDamage. With ImpactosRegistrados at 1, only the first hit
            // of each mode is logged; at 0, none is.
            bool logThis = battle.LoggedHits[(int)mode] < diagnosticHits!.Value;
            if (!changed && !logThis)
            {
                return;
            }

            // HpBefore is -1 when the status has no info. AppliedPower equals the original when
            // only logging.
            var snapshot = new HitSnapshot
            {
                Battle = battle,
                Unit = unitName,
                HitType = __0.hitType,
                Command = raw,
                LastAction = last,
                Mode = mode,
                OriginalPower = original,
                AppliedPower = changed ? scaled : original,
                HpBefore = (int)(__instance.info_?.hitPoint ?? -1),
                ShouldLog = logThis,
                RhythmFailed = failed,
            };
            if (changed)
            {
                HitInfo copy = CopyHit(__0, scaled);
                snapshot.Copy = copy;
                __0 = copy;
            }
            __state = snapshot;
        }
        catch (Exception ex)
        {
            // Any failure here leaves __0 untouched and __state null, so the hit proceeds at its
            // original power.
            Report("No se pudo preparar un impacto defensivo", ex);
        }
    }

    /// <summary>
    /// Each stage catches its own exceptions, so a managed failure never blocks the game's
    /// calculation. Only when that calculation itself throws is 0 returned.
    /// </summary>
    private static byte CalculateNative(
        IntPtr hitInfo,
        IntPtr hitResultRef,
        IntPtr damageParam,
        IntPtr gameStatus,
        IntPtr nbVecRef,
        float accuracy,
        byte isEnemy,
        byte isGimmick,
        IntPtr methodInfo)
    {
        NativeDamageCall call = new(
            hitInfo, hitResultRef, damageParam, gameStatus, nbVecRef,
            accuracy, isEnemy, isGimmick, methodInfo);
        GameStatus? status = null;
        HitSnapshot? snapshot = null;
        try
        {
            if (enabled?.Value == true && hitInfo != IntPtr.Zero && gameStatus != IntPtr.Zero)
            {
                status = new GameStatus(gameStatus);
                HitInfo? hit = new(hitInfo);
                BeforeDamage(status, ref hit, out snapshot);
                // Carries the copy's pointer when BeforeDamage scaled the power; otherwise the
                // pointer is unchanged.
                call = call.WithHitInfo(hit!.Pointer);
            }
        }
        catch (Exception ex)
        {
            Report("No se pudo preparar el impacto nativo", ex);
        }

        byte result;
        try
        {
            result = calculatorHook!.InvokeOriginal(call);
        }
        catch (Exception ex)
        {
            Report("El calculo nativo lanzo una excepcion; no se repetira el impacto", ex);
            GC.KeepAlive(snapshot?.Copy);
            return 0;
        }
        try
        {
            if (status is not null && snapshot is not null)
            {
                // hitResultRef points at the HitResult pointer, so it is dereferenced once; a zero
                // at either level skips AfterDamage.
                IntPtr hitResult = hitResultRef == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(hitResultRef);
                if (hitResult != IntPtr.Zero)
                {
                    AfterDamage(status, new HitResult(hitResult), result != 0, snapshot);
                }
            }
        }
        catch (Exception ex)
        {
            Report("No se pudo observar el resultado nativo", ex);
        }
        finally
        {
            // Keeps the managed copy reachable until the original calculation has finished with
            // its pointer.
            GC.KeepAlive(snapshot?.Copy);
        }
        return result;
    }

    /// <summary>
    /// Only hitPower differs from the source; any field not listed is left as a new HitInfo sets
    /// it.
    /// </summary>
    private static HitInfo CopyHit(HitInfo source, float power) => new()
    {
        isHit = source.isHit,
        hitType = source.hitType,
        hitPower = power,
        hitAttribute = source.hitAttribute,
        hitUniqueId = source.hitUniqueId,
        hitCategory = source.hitCategory,
        hitPos = source.hitPos,
        pParent = source.pParent,
        pPos = source.pPos,
        pVec = source.pVec,
        damageParam = source.damageParam,
        accuracyRatio = source.accuracyRatio,
    };

    /// <summary>
    /// Example line: potencia=40-&gt;20, potenciaTrasCalculo=20, dano=20, HP=1000-&gt;980.
    /// potenciaTrasCalculo rereads the copy after the calculation.
    /// </summary>
    private static void AfterDamage(GameStatus __instance, HitResult __1, bool __result, HitSnapshot __state)
    {
        if (!__state.ShouldLog)
        {
            return;
        }
        __state.Battle.LoggedHits[(int)__state.Mode]++;
        logger?.LogInfo($"[Campana P1] Impacto: {__state.Unit}, tipo={__state.HitType}, defensa={__state.Mode}, cmd={__state.Command}, ultima={__state.LastAction}, ritmoFallado={__state.RhythmFailed}, potencia={F(__state.OriginalPower)}->{F(__state.AppliedPower)}, potenciaTrasCalculo={(__state.Copy is null ? "sin copia" : F(__state.Copy.hitPower))}, dano={__1.damage.ToString(CultureInfo.InvariantCulture)}, HP={__state.HpBefore}->{__instance.info_?.hitPoint}, resultado={__result}.");
    }

    private static void Report(string message, Exception ex)
    {
        string key = message + ": " + ex.GetType().Name + ": " + ex.Message;
        // Count is checked first, so once 16 distinct keys exist nothing new is added and a
        // failure repeated on every hit cannot flood the log.
        if (Errors.Count < 16 && Errors.Add(key))
        {
            logger?.LogWarning("[Campana P1] " + key);
        }
    }

    /// <summary>
    /// The fields are nulled, so a second call only clears empty collections.
    /// </summary>
    internal static void Stop()
    {
        calculatorHook?.Dispose();
        calculatorHook = null;
        harmony?.UnpatchSelf();
        harmony = null;
        Battles.Clear();
        Errors.Clear();
    }
}
