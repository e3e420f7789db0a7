/*
 * Replaces the game's native calcDamage entry with a managed delegate and keeps a trampoline for
 * calling the original. Before patching, InstallFor checks the architecture and the managed
 * signature, then resolves the native method through the hidden MethodInfo pointer field.
 * NativeDamageCall carries the nine native arguments so the handler can swap the hit pointer and
 * forward the rest.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP.Hook;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

namespace P1DefensePlus;

internal sealed class NativeCalculatorHook : IDisposable
{
    private INativeDetour? detour;
    private NativeDamageCalculator? original;
    /// <summary>
    /// Held in a field so the delegate handed to the detour stays reachable for as long as the
    /// detour is installed.
    /// </summary>
    private NativeDamageCalculator? callback;

    /// <summary>
    /// Same installation for the main game's types; the boss rush uses InstallBossRush.
    /// </summary>
    internal void Install(NativeDamageCalculator handler)
    {
        InstallFor(
            typeof(P1.GameSystem.DamageCalculation),
            typeof(P1.GameSystem.HitInfo),
            typeof(P1.GameSystem.HitResult),
            typeof(P1.GameSystem.DamageParam),
            typeof(P1.GameSystem.GameStatus),
            handler);
    }

    internal void InstallBossRush(NativeDamageCalculator handler)
    {
        InstallFor(
            typeof(P1S.GameSystem.DamageCalculation),
            typeof(P1S.GameSystem.HitInfo),
            typeof(P1S.GameSystem.HitResult),
            typeof(P1S.GameSystem.DamageParam),
            typeof(P1S.GameSystem.GameStatus),
            handler);
    }

    private unsafe void InstallFor(
        Type type,
        Type hitInfo,
        Type hitResult,
        Type damageParam,
        Type gameStatus,
        NativeDamageCalculator handler)
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            throw new PlatformNotSupportedException("Este paquete requiere el juego x64.");
        }
        MethodInfo managed = type.GetMethod(
                "calcDamage", BindingFlags.Static | BindingFlags.Public)
            ?? throw new MissingMethodException(type.FullName, "calcDamage");
        ParameterInfo[] parameters = managed.GetParameters();
        // The eight checked parameters are the managed view of the native arguments; bools arrive
        // as bytes and by-ref parameters as pointers in NativeDamageCalculator.
        if (parameters.Length != 8
            || parameters[0].ParameterType != hitInfo
            || parameters[1].ParameterType != hitResult.MakeByRefType()
            || parameters[2].ParameterType != damageParam
            || parameters[3].ParameterType != gameStatus
            || !parameters[4].ParameterType.IsByRef
            || parameters[4].ParameterType.GetElementType() != typeof(Il2CppSystem.Nullable<UnityEngine.Vector4>)
            || parameters[5].ParameterType != typeof(float)
            || parameters[6].ParameterType != typeof(bool)
            || parameters[7].ParameterType != typeof(bool)
            || managed.ReturnType != typeof(bool))
        {
            throw new InvalidOperationException("La firma del calculador nativo no coincide con la compatible.");
        }

        // The generated class owns this hidden MethodInfo pointer. Touch the
        // class initializer before reading it rather than depending on lazy
        // initialization ordering.
        RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        // Single throws when there is no matching field or more than one, so an ambiguous match
        // aborts installation instead of picking a field.
        if (System.Linq.Enumerable.Single(
                type.GetFields(BindingFlags.Static | BindingFlags.NonPublic),
                static field => field.Name.StartsWith(
                        "NativeMethodInfoPtr_calcDamage_",
                        StringComparison.Ordinal)
                    && field.FieldType == typeof(nint)).GetValue(null)
            is not IntPtr methodPointer || methodPointer == IntPtr.Zero)
        {
            throw new InvalidOperationException("Falta MethodInfo del calculador.");
        }

        INativeMethodInfoStruct? info = UnityVersionHandler.Wrap(
            (Il2CppMethodInfo*)methodPointer);
        // The native method must also report eight parameters and a real code address before it is
        // detoured.
        if (info is null || info.ParametersCount != 8 || info.MethodPointer == IntPtr.Zero)
        {
            throw new InvalidOperationException("El calculador nativo no tiene una entrada valida.");
        }
        callback = handler;
        // The detour is applied last, after every check has passed; original receives the
        // trampoline used by InvokeOriginal.
        detour = INativeDetour.CreateAndApply(info.MethodPointer, callback, out original);
    }

    /// <summary>
    /// Throws when nothing is installed, including after Dispose.
    /// </summary>
    internal byte InvokeOriginal(NativeDamageCall call) => call.Invoke(
        original ?? throw new InvalidOperationException("El trampolin de dano no esta preparado."));

    /// <summary>
    /// Removes the detour first and then drops the trampoline and the delegate, so no call can
    /// reach a cleared trampoline through the hook.
    /// </summary>
    public void Dispose()
    {
        detour?.Dispose();
        detour = null;
        original = null;
        callback = null;
    }
}

/// <summary>
/// The native calcDamage entry: the eight managed arguments and the MethodInfo pointer.
/// </summary>
internal delegate byte NativeDamageCalculator(
    IntPtr hitInfo,
    IntPtr hitResultRef,
    IntPtr damageParam,
    IntPtr gameStatus,
    IntPtr nbVecRef,
    float accuracy,
    byte isEnemy,
    byte isGimmick,
    IntPtr methodInfo);

/// <summary>
/// One native call's arguments, kept so the original calculator can be called with them.
/// </summary>
internal readonly record struct NativeDamageCall(
    IntPtr HitInfo,
    IntPtr HitResultRef,
    IntPtr DamageParam,
    IntPtr GameStatus,
    IntPtr NbVecRef,
    float Accuracy,
    byte IsEnemy,
    byte IsGimmick,
    IntPtr MethodInfo)
{
    /// <summary>
    /// Only the hit pointer changes; the other arguments, including the MethodInfo pointer, are
    /// forwarded as received.
    /// </summary>
    internal NativeDamageCall WithHitInfo(IntPtr hitInfo) => this with { HitInfo = hitInfo };

    internal byte Invoke(NativeDamageCalculator calculator) => calculator(
        HitInfo, HitResultRef, DamageParam, GameStatus, NbVecRef, Accuracy, IsEnemy, IsGimmick, MethodInfo);
}
