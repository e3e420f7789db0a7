// Stand-in for the game's interop assemblies P1 (campaign) and P1S (Boss Rush), which can't be had
// here: the types and members that the plug-in reaches, written once and built as both
// (P1S.csproj defines P1S). It also does the game's part of a battle: Battle builds one, and the
// native damage calculator deals each hit's power as damage.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

#if P1S
namespace P1S
#else
namespace P1
#endif
{
    namespace Game
    {
        using GameSystem;
        using GameSystem.Actor.Status;
        using Sound;
        using Unit;

        public sealed class Game : Il2CppObjectBase
        {
            public SoundDirector? soundDirector_ { get => Get<SoundDirector?>(); set => Set(value); }

            /// <summary>
            /// Ends the battle. Not inlined, so a patch on it runs.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void terminate()
            {
            }
        }

        /// <summary>
        /// A battle as the game builds it: the song table, the rhythm, and the player's troop with
        /// a unit and the Hatapon, each with a status holding hit points.
        /// </summary>
        public sealed class Battle
        {
            public readonly Game Game = new();
            public readonly ParamFileHolder Songs = new();
            public readonly BeatCommander Rhythm = new();
            public readonly InstructionParam Instruction = new() { commandParam_ = new() };
            public readonly ActorStatusObj Unit = new();
            public readonly ActorStatusObj Hatapon = new();

            /// <summary>
            /// The song table holds a march and an attack song, and one defense song row (keys
            /// 4,4,3,1) for each of <paramref name="defenseCommands"/>, by default beat command 2.
            /// The unit and the Hatapon start with 1000 hit points.
            /// </summary>
            public Battle(uint[]? defenseCommands = null)
            {
                Songs.commandParams_ = [Song(0, 0, 1, 1, 1, 3, -1, -1), Song(1, 1, 3, 3, 1, 3, -1, -1)];
                foreach (uint command in defenseCommands ?? [2])
                {
                    Songs.commandParams_.Add(Song(Songs.commandParams_.Count, command, 4, 4, 3, 1, -1, -1));
                }
                Game.soundDirector_ = new SoundDirector { paramHolder_ = Songs, beatCommander_ = Rhythm };
                var troop = new UnitTroop
                {
                    troopInfo_ = new TroopInfo { troopType = TroopType.Player },
                    instructionParam_ = Instruction,
                };
                Unit.pActorObj_ = new UnitBase
                {
                    pUnitSquad_ = new UnitSquad { pUnitTroop_ = troop },
                    pGame_ = Game,
                    info_ = new UnitInfo { uniqueId = 1 },
                };
                Hatapon.pActorObj_ = new FlagUnit { pUnitTroop_ = troop, pGame_ = Game };
                Unit.info_ = new StatusInfo { hitPoint = 1000 };
                Hatapon.info_ = new StatusInfo { hitPoint = 1000 };
            }

            public HitInfo? LastHit { get; private set; }

            private static PowerEvaluateParam.CommandParam Song(int id, uint command, params short[] keys) =>
                new() { id = id, command = command, key = keys };

            /// <summary>
            /// Plays one enemy hit of <paramref name="power"/> on <paramref name="target"/> through
            /// the damage calculator, under the troop's command and rhythm, and gives the damage
            /// dealt. A command above 0 then stays as the troop's last action.
            /// </summary>
            public int Play(ActorStatusObj target, int command, float power, bool rhythmFailed = false)
            {
                Instruction.commandParam_!.command = command;
                Rhythm.failedRhythmMode_ = rhythmFailed;
                LastHit = new HitInfo { isHit = true, hitType = HitType.Attack, hitPower = power, damageParam = new() };
                HitResult? result = null;
                Il2CppSystem.Nullable<Vector4>? vector = null;
                DamageCalculation.calcDamage(LastHit, ref result, LastHit.damageParam, target, ref vector, 1f, true, false);
                if (command > 0)
                {
                    Instruction.lastActionCmd_ = command;
                }
                return result?.damage ?? 0;
            }
        }
    }

    namespace Game.Unit
    {
        using GameSystem.Actor;

        public enum TroopType
        {
            Player,
            Enemy,
        }

        public sealed class TroopInfo : Il2CppObjectBase
        {
            public TroopType troopType { get => Get<TroopType>(); set => Set(value); }
        }

        public sealed class UnitTroop : Il2CppObjectBase
        {
            public TroopInfo? troopInfo_ { get => Get<TroopInfo?>(); set => Set(value); }
            public InstructionParam? instructionParam_ { get => Get<InstructionParam?>(); set => Set(value); }
        }

        public sealed class InstructionParam : Il2CppObjectBase
        {
            public CommandParam? commandParam_ { get => Get<CommandParam?>(); set => Set(value); }
            public int lastActionCmd_ { get => Get<int>(); set => Set(value); }

            public sealed class CommandParam : Il2CppObjectBase
            {
                public int command { get => Get<int>(); set => Set(value); }
            }
        }

        public sealed class UnitSquad : Il2CppObjectBase
        {
            public UnitTroop? pUnitTroop_ { get => Get<UnitTroop?>(); set => Set(value); }
        }

        public sealed class UnitInfo : Il2CppObjectBase
        {
            public int uniqueId { get => Get<int>(); set => Set(value); }
        }

        public sealed class UnitBase(IntPtr pointer = default) : ActorObj(pointer)
        {
            public UnitSquad? pUnitSquad_ { get => Get<UnitSquad?>(); set => Set(value); }
            public Game? pGame_ { get => Get<Game?>(); set => Set(value); }
            public UnitInfo? info_ { get => Get<UnitInfo?>(); set => Set(value); }
        }

        public sealed class FlagUnit(IntPtr pointer = default) : ActorObj(pointer)
        {
            public UnitTroop? pUnitTroop_ { get => Get<UnitTroop?>(); set => Set(value); }
            public Game? pGame_ { get => Get<Game?>(); set => Set(value); }
        }
    }

    namespace Sound
    {
        public sealed class SoundDirector : Il2CppObjectBase
        {
            public ParamFileHolder? paramHolder_ { get => Get<ParamFileHolder?>(); set => Set(value); }
            public BeatCommander? beatCommander_ { get => Get<BeatCommander?>(); set => Set(value); }
        }

        public sealed class BeatCommander : Il2CppObjectBase
        {
            public bool failedRhythmMode_ { get => Get<bool>(); set => Set(value); }
        }

        public static class PowerEvaluateParam
        {
            public sealed class CommandParam : Il2CppObjectBase
            {
                public int id { get => Get<int>(); set => Set(value); }
                public uint command { get => Get<uint>(); set => Set(value); }
                public Il2CppStructArray<short>? key { get => Get<Il2CppStructArray<short>?>(); set => Set(value); }
            }
        }

        /// <summary>
        /// Holds the song table: one command row per song.
        /// </summary>
        public sealed class ParamFileHolder : Il2CppObjectBase
        {
            public List<PowerEvaluateParam.CommandParam> commandParams_ { get => Get<List<PowerEvaluateParam.CommandParam>>(); set => Set(value); }

            public uint getCPECommandParamNum() => (uint)commandParams_.Count;

            public PowerEvaluateParam.CommandParam getCPECommandParam(uint index) => commandParams_[(int)index];
        }
    }

    namespace GameSystem
    {
        public enum HitType
        {
            Attack,
            Heal,
            Damage,
        }

        public sealed class HitInfo(IntPtr pointer = default) : Il2CppObjectBase(pointer)
        {
            public bool isHit { get => Get<bool>(); set => Set(value); }
            public HitType hitType { get => Get<HitType>(); set => Set(value); }
            public float hitPower { get => Get<float>(); set => Set(value); }
            public int hitAttribute { get => Get<int>(); set => Set(value); }
            public int hitUniqueId { get => Get<int>(); set => Set(value); }
            public int hitCategory { get => Get<int>(); set => Set(value); }
            public Vector4 hitPos { get => Get<Vector4>(); set => Set(value); }
            public Actor.ActorObj? pParent { get => Get<Actor.ActorObj?>(); set => Set(value); }
            public IntPtr pPos { get => Get<IntPtr>(); set => Set(value); }
            public IntPtr pVec { get => Get<IntPtr>(); set => Set(value); }
            public DamageParam? damageParam { get => Get<DamageParam?>(); set => Set(value); }
            public float accuracyRatio { get => Get<float>(); set => Set(value); }
        }

        public sealed class HitResult(IntPtr pointer = default) : Il2CppObjectBase(pointer)
        {
            public int damage { get => Get<int>(); set => Set(value); }
        }

        public sealed class DamageParam : Il2CppObjectBase;

        public sealed class StatusInfo : Il2CppObjectBase
        {
            public int hitPoint { get => Get<int>(); set => Set(value); }
        }

        public class GameStatus(IntPtr pointer = default) : Il2CppObjectBase(pointer)
        {
            public StatusInfo? info_ { get => Get<StatusInfo?>(); set => Set(value); }
        }

        public static unsafe class DamageCalculation
        {
            private static readonly nint NativeMethodInfoPtr_calcDamage_Public_Static_Boolean_0 = CreateMethodInfo();

            /// <summary>
            /// The MethodInfo's entry is a cell holding the native calculator's address: it stands
            /// in for the method's machine code, so calcDamage calls through it and a native detour
            /// rewrites it.
            /// </summary>
            private static nint CreateMethodInfo()
            {
                nint* entry = (nint*)NativeMemory.Alloc((nuint)sizeof(nint));
                *entry = (nint)(delegate* unmanaged<nint, nint, nint, nint, nint, float, byte, byte, nint, byte>)&CalculateNative;
                Il2CppMethodInfo* info = (Il2CppMethodInfo*)NativeMemory.AllocZeroed((nuint)sizeof(Il2CppMethodInfo));
                info->methodPointer = (nint)entry;
                info->parameters_count = 8;
                return (nint)info;
            }

            public static bool calcDamage(
                HitInfo hitInfo,
                ref HitResult? hitResult,
                DamageParam? damageParam,
                GameStatus gameStatus,
                ref Il2CppSystem.Nullable<Vector4>? nbVec,
                float accuracy,
                bool isEnemy,
                bool isGimmick)
            {
                var info = (Il2CppMethodInfo*)NativeMethodInfoPtr_calcDamage_Public_Static_Boolean_0;
                var entry = *(delegate* unmanaged<nint, nint, nint, nint, nint, float, byte, byte, nint, byte>*)info->methodPointer;
                nint result = 0;
                byte done = entry(
                    hitInfo.Pointer, (nint)(&result), damageParam?.Pointer ?? IntPtr.Zero, gameStatus.Pointer, 0,
                    accuracy, (byte)(isEnemy ? 1 : 0), (byte)(isGimmick ? 1 : 0), (nint)info);
                hitResult = result == 0 ? null : new HitResult(result);
                return done != 0;
            }

            /// <summary>
            /// The game's native calculator: the hit's power is the damage, taken off the target
            /// status's hit points, and a new HitResult holding it is written into the by-ref slot.
            /// </summary>
            [UnmanagedCallersOnly]
            private static byte CalculateNative(
                nint hitInfo, nint hitResultRef, nint damageParam, nint gameStatus, nint nbVecRef,
                float accuracy, byte isEnemy, byte isGimmick, nint methodInfo)
            {
                int damage = (int)new HitInfo(hitInfo).hitPower;
                new GameStatus(gameStatus).info_!.hitPoint -= damage;
                *(nint*)hitResultRef = new HitResult { damage = damage }.Pointer;
                return 1;
            }
        }
    }

    namespace GameSystem.Actor
    {
        public class ActorObj(IntPtr pointer = default) : Il2CppObjectBase(pointer);
    }

    namespace GameSystem.Actor.Status
    {
        public sealed class ActorStatusObj(IntPtr pointer = default) : GameStatus(pointer)
        {
            public ActorObj? pActorObj_ { get => Get<ActorObj?>(); set => Set(value); }
        }
    }
}
