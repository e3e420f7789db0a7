/*
 * Cuts the damage the player's army takes in the P1S boss rush while a defense song is active,
 * using the same normal and charged defense factors as the campaign. Start installs a native
 * detour on the P1S damage calculator, with CalculateNative as its handler, and patches
 * Game.terminate so each battle's cached context is dropped. On each hit, CalculateNative wraps
 * the native pointers and calls BeforeDamage. BeforeDamage finds the player troop and validates
 * the battle's song table through GetBattle, then classifies the defense and may swap in a scaled
 * copy of the hit. The original calculator then runs, and AfterDamage logs a limited number of
 * hits per mode.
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
using P1S.Game;
using P1S.GameSystem;
using P1S.Sound;
using P1S.Game.Unit;

namespace P1DefensePlus;

// Rama Boss Rush: P1S se engancha por separado de P1 y valida su propia tabla
// de canciones antes de interpretar la defensa.
internal static class BossRushDefense
{
    private static ManualLogSource? logger;
    private static ConfigEntry<bool>? enabled;
    private static ConfigEntry<float>? normalMultiplier;
    private static ConfigEntry<float>? chargedMultiplier;
    private static ConfigEntry<bool>? protectHatapon;
    /// <summary>
    /// Maximum number of hits logged per defense mode in each battle, counted in
    /// BattleContext.LoggedHits.
    /// </summary>
    private static ConfigEntry<int>? diagnosticHits;
    private static Harmony? harmony;
    private static NativeCalculatorHook? calculatorHook;
    /// <summary>
    /// One-time flags so each entry message is logged once per Start; Start and Stop reset them.
    /// </summary>
    private static bool damageEntryObserved;
    private static bool nativeEntryObserved;

    /// <summary>
    /// One context per running Game, keyed by its native pointer so that different wrapper objects
    /// for the same game find the same entry.
    /// </summary>
    private static readonly Dictionary<nint, BattleContext> Battles = [];
    /// <summary>
    /// Distinct warning texts already reported, so a repeating failure is logged once; Report stops
    /// adding after 16 entries.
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
        damageEntryObserved = false;
        nativeEntryObserved = false;
        harmony = new Harmony("com.tortenia.patapon1.defenseplus.bossrush");

        // Al terminar la partida el contexto de batalla expira.
        Patch(typeof(Game), nameof(Game.terminate), nameof(BattleEnded), null);
        // The detour must be installed only after every setting is assigned, because
        // CalculateNative reads them on the first hit.
        calculatorHook = new NativeCalculatorHook();
        calculatorHook.InstallBossRush(CalculateNative);
        logger.LogInfo("[Boss Rush P1] Soporte P1S conectado; comparte los ajustes de defensa normal y cargada de la campana.");
    }

    /// <summary>
    /// Adds a prefix or postfix, named by a BossRushDefense method, to a declared method. It throws
    /// MissingMethodException when the target does not exist, which aborts Start.
    /// </summary>
    private static void Patch(Type type, string name, string? before, string? after)
    {
        MethodInfo method = AccessTools.DeclaredMethod(type, name)
            ?? throw new MissingMethodException(type.FullName, name);
        harmony!.Patch(
            method,
            prefix: before is null ? null : new HarmonyMethod(typeof(BossRushDefense), before),
            postfix: after is null ? null : new HarmonyMethod(typeof(BossRushDefense), after));
    }

    /// <summary>
    /// Formats with up to three decimals and a dot separator whatever the system culture, e.g.
    /// 12.3456f gives "12.346" and 0.5f gives "0.5".
    /// </summary>
    private static string F(float value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Without this removal a later battle that reused the same native address would inherit the
    /// previous battle's mapping and log counters.
    /// </summary>
    private static void BattleEnded(Game __instance) =>
        Battles.Remove(__instance.Pointer);

    /// <summary>
    /// Returns the cached context for the game or builds one from the sound director's song table.
    /// It returns null when there is no table or the table is empty, so the hit is left alone and
    /// the table is read again on the next hit.
    /// </summary>
    private static BattleContext? GetBattle(Game game, bool fromImpact = false)
    {
        if (Battles.TryGetValue(game.Pointer, out BattleContext? existing))
        {
            // A valid context is reused. An invalid one is kept too when it was already read at an
            // impact, so a bad table is read and dumped to the log once per battle rather than on
            // every hit.
            if (existing.Mapping.IsValid || !fromImpact || existing.ReadAtImpact)
            {
                return existing;
            }
            // Un contexto no validado se sustituye por uno nuevo leído en el impacto;
            // nunca se modifica un contexto publicado.
            Battles.Remove(game.Pointer);
        }
        ParamFileHolder? holder = game.soundDirector_?.paramHolder_;
        if (holder is null)
        {
            return null;
        }
        // Because an empty table returns null without caching, a table that is not loaded yet is
        // simply retried later.
        uint count = holder.getCPECommandParamNum();
        if (count == 0)
        {
            return null;
        }
        // Un recuento desmesurado no se interpreta.
        if (count > 256)
        {
            // The exception is caught by the caller's handler and reported, and the hit keeps its
            // original power.
            throw new InvalidOperationException("La tabla de canciones tiene un tamano inesperado.");
        }

        var mapping = new DefenseMapping();
        List<string> rows = [];
        for (uint index = 0; index < count; index++)
        {
            PowerEvaluateParam.CommandParam? row = holder.getCPECommandParam(index);
            Il2CppStructArray<short>? key = row?.key;
            // Una tabla enorme o corrompida no se copia en memoria administrada ni se clasifica.
            if (row is null || key is null || key.Length > 64)
            {
                continue;
            }

            // The keys are copied into a managed array before classification so Observe works on a
            // plain span instead of the native array.
            short[] copy = new short[key.Length];
            for (int item = 0; item < copy.Length; item++)
            {
                copy[item] = key[item];
            }
            mapping.Observe(row.command, copy);
            rows.Add($"id={row.id}, cmd={row.command}, keys=[{string.Join(",", copy)}]");
        }
        var battle = new BattleContext(game, mapping, fromImpact);
        // The context is stored whether or not it is valid; an invalid one makes BeforeDamage
        // leave every hit of this battle unchanged.
        Battles[game.Pointer] = battle;
        if (mapping.IsValid)
        {
            logger?.LogInfo($"[Boss Rush P1] Chaka Chaka Pata Pon validado por la tabla nativa: familia={mapping.Family}, coincidencias={mapping.Matches}.");
        }
        else
        {
            logger?.LogWarning("[Boss Rush P1] No se pudo identificar de forma inequivoca la cancion de defensa. Esta batalla conserva su dano original. Adjunta LogOutput.log.");
            // The full table is dumped only when validation fails, so the log holds what is needed
            // to diagnose the mapping.
            foreach (string row in rows)
            {
                logger?.LogInfo($"[Boss Rush P1] Tabla de canciones: {row}");
            }
        }
        return battle;
    }

    /// <summary>
    /// Per-battle state: the validated song mapping plus counters that limit logging. It lives
    /// until Game.terminate or Stop.
    /// </summary>
    private sealed class BattleContext
    {
        internal readonly Game Game;
        internal readonly DefenseMapping Mapping;
        internal bool HookObserved;
        internal readonly bool ReadAtImpact;
        /// <summary>
        /// Logged hit count per DefenseMode, indexed by the enum value; three slots match its three
        /// members.
        /// </summary>
        internal readonly int[] LoggedHits = new int[3];

        internal BattleContext(Game game, DefenseMapping mapping, bool readAtImpact)
        {
            Game = game;
            Mapping = mapping;
            ReadAtImpact = readAtImpact;
        }
    }

    // Contexto del evento en curso, preparado antes del cálculo y leído luego por el
    // manejador de resultado. Ningún valor del juego se almacena en un campo global.
    private sealed class HitSnapshot
    {
        internal BattleContext Battle = null!;
        internal string Unit = "";
        /// <summary>
        /// Scaled copy passed to the native calculator in place of the original hit; it is held
        /// here so GC.KeepAlive can keep it reachable until the call and the logging are finished.
        /// </summary>
        internal P1S.GameSystem.HitInfo? Copy;
        internal P1S.GameSystem.HitType HitType;
        internal int Command;
        internal int LastAction;
        internal DefenseMode Mode;
        internal bool RhythmFailed;
        internal float OriginalPower;
        internal float AppliedPower;
        /// <summary>
        /// -1 when the receiver has no status info.
        /// </summary>
        internal int HpBefore;
        internal bool ShouldLog;
    }

    /// <summary>
    /// Resolves the receiver of a hit to its game, troop and a readable name. It succeeds only for
    /// a unit, or for the flag unit when Hatapon protection is on, whose troop type is Player.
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
        P1S.GameSystem.Actor.ActorObj? actor = status
            .TryCast<P1S.GameSystem.Actor.Status.ActorStatusObj>()?.pActorObj_;
        if (actor is null)
        {
            return false;
        }

        P1S.Game.Unit.UnitBase? unit = actor.TryCast<P1S.Game.Unit.UnitBase>();
        if (unit is not null)
        {
            troop = unit.pUnitSquad_?.pUnitTroop_;
            game = unit.pGame_;
            unitName = "unidad " + (unit.info_?.uniqueId.ToString(CultureInfo.InvariantCulture) ?? "?");
        }
        else if (protectHatapon?.Value == true)
        {
            // Reached only for actors that are not UnitBase; with protection off, game stays null
            // and the method returns false.
            P1S.Game.Unit.FlagUnit? flag = actor.TryCast<P1S.Game.Unit.FlagUnit>();
            if (flag is null)
            {
                return false;
            }
            troop = flag.pUnitTroop_;
            game = flag.pGame_;
            unitName = "Hatapon";
        }
        return game is not null && troop?.troopInfo_?.troopType == P1S.Game.Unit.TroopType.Player;
    }

    // La potencia solo se sustituye, en una copia del impacto, si el factor es
    // válido; de lo contrario el impacto original conserva su valor.
    private static void BeforeDamage(GameStatus __instance, ref P1S.GameSystem.HitInfo? __0, out HitSnapshot? __state)
    {
        // Named like a Harmony prefix, but CalculateNative calls it directly. A null state means
        // nothing was changed and nothing will be logged.
        __state = null;
        if (enabled?.Value == true && !damageEntryObserved)
        {
            damageEntryObserved = true;
            logger?.LogInfo("[Boss Rush P1] Entrada al calculo de dano de P1 observada; se comprobaran el receptor y la cancion.");
        }
        // Only damaging impacts (see IsDamageImpact) are examined, so other hit kinds never reach
        // the table lookup.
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
            // Building the context at impact rather than at battle start lets the table be read
            // once the sound director has loaded it.
            BattleContext? battle = GetBattle(game, fromImpact: true);
            if (battle is null || !battle.Mapping.IsValid)
            {
                return;
            }
            if (!battle.HookObserved)
            {
                battle.HookObserved = true;
                logger?.LogInfo("[Boss Rush P1] Calculo de dano de P1 observado para el ejercito del jugador.");
            }

            InstructionParam? instruction = troop.instructionParam_;
            InstructionParam.CommandParam? command = instruction?.commandParam_;
            BeatCommander? rhythm = game.soundDirector_?.beatCommander_;
            if (instruction is null || command is null || rhythm is null)
            {
                return;
            }

            int raw = (int)command.command;
            int last = (int)instruction.lastActionCmd_;
            bool failed = rhythm.failedRhythmMode_;
            // A failed rhythm or an unknown family gives None, whose multiplier is 1, so the hit
            // is left unscaled.
            DefenseMode mode = DefensePolicy.Classify(raw, last, failed, battle.Mapping.Family);
            float original = __0.hitPower;
            float multiplier = DefensePolicy.Multiplier(
                mode,
                normalMultiplier!.Value,
                chargedMultiplier!.Value);
            bool changed = DefensePolicy.TryScalePower(original, multiplier, out float scaled);
            // Logging is decided before the call; the counter is only incremented in AfterDamage
            // once the hit has been logged.
            bool logThis = battle.LoggedHits[(int)mode] < diagnosticHits!.Value;
            // When neither scaling nor logging applies, no snapshot is made and the calculator
            // receives the untouched hit.
            if (!changed && !logThis)
            {
                return;
            }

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
                P1S.GameSystem.HitInfo copy = CopyHit(__0, scaled);
                snapshot.Copy = copy;
                // Replacing the reference makes the caller pass the copy's pointer to the native
                // calculator, while the game's own HitInfo keeps its original power.
                __0 = copy;
            }
            __state = snapshot;
        }
        catch (Exception ex)
        {
            Report("No se pudo preparar un impacto defensivo", ex);
        }
    }

    /// <summary>
    /// Native detour entry: it prepares the hit, runs the original calculator once and then
    /// observes the result. Each stage has its own try block, so a failure before or after the call
    /// never stops the game's own calculation.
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
            if (!nativeEntryObserved)
            {
                nativeEntryObserved = true;
                logger?.LogInfo("[Boss Rush P1] Calculador nativo P1S alcanzado.");
            }
            // When disabled, or when either pointer is null, the call is forwarded unchanged with
            // no wrappers created.
            if (enabled?.Value == true && hitInfo != IntPtr.Zero && gameStatus != IntPtr.Zero)
            {
                status = new GameStatus(gameStatus);
                P1S.GameSystem.HitInfo hit = new(hitInfo);
                BeforeDamage(status, ref hit, out snapshot);
                // If BeforeDamage made no copy, hit still wraps the original pointer and the call
                // is unchanged.
                call = call.WithHitInfo(hit.Pointer);
            }
        }
        catch (Exception ex)
        {
            Report("No se pudo preparar el impacto nativo", ex);
        }

        byte result;
        try
        {
            // Any failure during preparation leaves call as built from the original arguments, so
            // the calculator still runs on the original hit.
            result = calculatorHook!.InvokeOriginal(call);
        }
        catch (Exception ex)
        {
            // El cálculo de daño no se repite.
            Report("El calculo nativo lanzo una excepcion; no se repetira el impacto", ex);
            GC.KeepAlive(snapshot?.Copy);
            // Returns 0, which AfterDamage would read as false, instead of calling the calculator
            // again.
            return 0;
        }
        try
        {
            if (status is not null && snapshot is not null)
            {
                // hitResultRef is the address of a by-ref parameter, so the result object's
                // pointer is read through it after the call has filled it in.
                IntPtr hitResult = hitResultRef == IntPtr.Zero
                    ? IntPtr.Zero : Marshal.ReadIntPtr(hitResultRef);
                if (hitResult != IntPtr.Zero)
                {
                    AfterDamage(status, new P1S.GameSystem.HitResult(hitResult), result != 0, snapshot);
                }
            }
        }
        catch (Exception ex)
        {
            Report("No se pudo observar el resultado nativo", ex);
        }
        finally
        {
            GC.KeepAlive(snapshot?.Copy);
        }
        return result;
    }

    /// <summary>
    /// Builds a new HitInfo with each listed field taken from the source and only hitPower
    /// replaced.
    /// </summary>
    private static P1S.GameSystem.HitInfo CopyHit(P1S.GameSystem.HitInfo source, float power)
    {
        return new()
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
    }

    /// <summary>
    /// Logs one hit with its power before and after scaling, the copy's power after the
    /// calculation, the damage, the receiver's HP before and after, and the calculator's return
    /// value.
    /// </summary>
    private static void AfterDamage(
        GameStatus __instance,
        P1S.GameSystem.HitResult __1,
        bool __result,
        HitSnapshot? __state)
    {
        if (__state is null)
        {
            return;
        }
        try
        {
            if (!__state.ShouldLog)
            {
                return;
            }
            // The counter rises only for logged hits, so once it reaches the configured limit,
            // later hits of that mode stop producing snapshots unless they are scaled.
            __state.Battle.LoggedHits[(int)__state.Mode]++;
            logger?.LogInfo($"[Boss Rush P1] Impacto: {__state.Unit}, tipo={__state.HitType}, defensa={__state.Mode}, cmd={__state.Command}, ultima={__state.LastAction}, ritmoFallado={__state.RhythmFailed}, potencia={F(__state.OriginalPower)}->{F(__state.AppliedPower)}, potenciaTrasCalculo={(__state.Copy is null ? "sin copia" : F(__state.Copy.hitPower))}, dano={__1?.damage.ToString(CultureInfo.InvariantCulture) ?? "?"}, HP={__state.HpBefore}->{__instance.info_?.hitPoint}, resultado={__result}.");
        }
        catch (Exception ex)
        {
            Report("No se pudo registrar un impacto", ex);
        }
        finally
        {
            GC.KeepAlive(__state.Copy);
        }
    }

    /// <summary>
    /// The key includes the exception type and message, so the same stage failing for a different
    /// reason is reported separately.
    /// </summary>
    private static void Report(string message, Exception ex)
    {
        string key = message + ": " + ex.GetType().Name + ": " + ex.Message;
        if (Errors.Count < 16 && Errors.Add(key))
        {
            logger?.LogWarning("[Boss Rush P1] " + key);
        }
    }

    /// <summary>
    /// Undoes Start: it removes the detour and the patches and clears all cached state, so Start
    /// can run again.
    /// </summary>
    internal static void Stop()
    {
        calculatorHook?.Dispose();
        calculatorHook = null;
        harmony?.UnpatchSelf();
        harmony = null;
        Battles.Clear();
        Errors.Clear();
        damageEntryObserved = false;
        nativeEntryObserved = false;
    }
}
