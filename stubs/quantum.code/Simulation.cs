// Stands in for the game's Quantum simulation code (quantum.code.dll): the components, assets, inputs,
// commands and events that the game's Unity side and the runtime name. Data only; nothing simulates:
// the commands that set data write it into the frame they run on.
using Photon.Deterministic;
using Quantum.Collections;

namespace Quantum
{
    /// <summary>
    /// Holds the simulation's component structs, asset references, input enums, commands and events
    /// as plain data, with a few working methods that work on FP raw values directly. HashString
    /// derives a 32-bit hash from its string when it is constructed. Each command that sets data
    /// fetches component pointers from the frame for its EntityRef and writes only to those that
    /// are not null, so an entity without a component keeps its state. Camera interpolation
    /// multiplies raw values and shifts right by 16: a gap of 65536 (one unit) with t raw 32768
    /// (one half) moves the position by 32768. GetTotalVelocity adds the raw knockback, impulse and
    /// external velocities to Velocity without reading its frame argument.
    /// </summary>
    [System.Serializable]
    public struct HashString
    {
        public int Hash;
        public string Value;

        public HashString(string value)
        {
            Value = value;
            // FNV-1a over the characters, the same value for the same string on every run.
            uint h = 2166136261;
            foreach (char c in value) h = (h ^ c) * 16777619;
            Hash = (int)h;
        }
    }

    // ── components ──
    public struct Transform2D
    {
        public FPVector2 Position;
        public FP Rotation;
    }

    public struct PhysicsBody
    {
        public FPVector2 Velocity;
        public FPVector2 KnockbackVelocity;
        public FPVector2 ImpulseVelocity;
        public FP ImpulseFrames;
        public AssetRefApplyImpulse_Behaviour CurrentImpulseBehaviour;
        public FPVector2 ExternalVelocity;
        public FPVector2 TargetVelocity;
        public FPVector2 GlobalVelocity;
        public bool CapKnockbackVelocity;
        public bool Grounded;

        public FPVector2 GetTotalVelocity(Frame frame)
        {
            FPVector2 v = Velocity;
            foreach (var add in new[] { KnockbackVelocity, ImpulseVelocity, ExternalVelocity })
            {
                v.X.RawValue += add.X.RawValue;
                v.Y.RawValue += add.Y.RawValue;
            }
            return v;
        }
    }

    public enum SuperBoostDirection { None }
    public enum JumpType { None }

    public struct SpeedRunnersCharacter
    {
        public int Rank;
        public FP Boost;
        public int EquipedItemID;
        public bool IsInSuperBoost;
        public bool HasSuperSpeed;
        public FP SuperBoostCountdownFrames;
        public EntityRef LastSuperBoostEntity;
        public SuperBoostDirection SuperBoostDirection;
        public bool PulledByHook;
        public FP HookCooldownFrames;
        public FP HookHitDistance;
        public FPVector2 HookHitPoint;
        public bool IsBoostActive;
        public bool IsInWallSlide;
        public FP WallHangCountdownFrames;
        public FP WallSlideCooldownFrames;
        public FP SlideCooldownFrames;
        public bool SlideLocked;
        public bool IsSliding;
        public bool IgnoreSlideMinVelocity;
        public bool IsJumping;
        public FP CurrentJumpFrames;
        public FPVector2 JumpVelocity;
        public FPVector2 JumpVelocityBonus;
        public bool TriggeredInstantJump;
        public bool ClearAirJump;
        public FP FreezeFrames;
        public FP InviciDrillFrames;
        public FP ItemUseActiveFrames;
        public FP CaterpillarWindowFrames;
        public bool IsSteppingOverLedge;
        public FP SteppingOverLedgeFrames;
        public bool WasJustBoosting;
        public bool WasJustHanging;
    }

    public struct GameEntity
    {
        public int FacingDirection;
        public AssetRefGameEntityData GameEntityData;
    }

    public struct Jump
    {
        public JumpType ActiveJump;
        public FPVector2 JumpImpulseVelocity;
        public FP JumpImpulseFrames;
        public int JumpAnticipationFrames;
        public bool DoShortJump;
    }

    public struct StateMachine
    {
        public int CurrentStateHash;
        public int NextStateHash;
    }

    public struct StellarCharacter { }
    public struct SuperBoostVolume { }

    public struct TriggerPolygonShape
    {
        public QListPtr<FPVector2> PolygonVertices;
    }

    public struct TriggerSphereShape
    {
        public FPVector2 Center;
        public FP Radius;
    }

    public struct TrainingGameModeManager
    {
        public FP LapTime;
    }

    public static class TrainingGameMode
    {
        /// <summary>Finds the training-mode manager component, present only while practice mode runs.</summary>
        public static unsafe bool TryFindTrainingModeManager(Frame frame, out TrainingGameModeManager* manager)
        {
            foreach (var entity in frame.With<TrainingGameModeManager>())
                if ((manager = frame.Pointer<TrainingGameModeManager>(entity)) != null) return true;
            manager = null;
            return false;
        }
    }

    // ── assets and their references ──
    public struct AssetRefApplyImpulse_Behaviour { public long Id; }
    public struct AssetRefGameEntityData { public long Id; }
    public struct AssetRefStateMachineData { public long Id; }

    public class GameEntityData
    {
        public AssetRefStateMachineData StateMachineData;
    }

    public class StateMachineData
    {
        public HashString InitialState;
    }

    public class SpeedRunnersCameraManagerData
    {
        /// <summary>Moves the camera from <paramref name="current"/> a fraction <paramref name="t"/> of the way to <paramref name="target"/>.</summary>
        public FPVector2 InterpolateCameraToPosition(FPVector2 target, FPVector2 current, FP t)
        {
            current.X.RawValue += ((target.X.RawValue - current.X.RawValue) * t.RawValue) >> 16;
            current.Y.RawValue += ((target.Y.RawValue - current.Y.RawValue) * t.RawValue) >> 16;
            return current;
        }
    }

    // ── input ──
    public enum InputFlag { Jump = 1, Grapple, Item, Boost, Slide, Taunt, UsePickup }
    public enum InputDirection { Left = 1, Right }

    // ── commands ──
    // The commands that set data write it into the entity's components on the frame they run on.
    public unsafe class CommandApplyPosition : DeterministicCommand
    {
        public EntityRef EntityRef;
        public FPVector2 Position;
        public FPVector2 Velocity;
        public int Direction;

        public void Execute(Frame frame)
        {
            Transform2D* transform = frame.Pointer<Transform2D>(EntityRef);
            PhysicsBody* body = frame.Pointer<PhysicsBody>(EntityRef);
            GameEntity* entity = frame.Pointer<GameEntity>(EntityRef);
            if (transform != null) transform->Position = Position;
            if (body != null) body->Velocity = Velocity;
            if (entity != null) entity->FacingDirection = Direction;
        }
    }

    public unsafe class CommandClearSpeedBoost : DeterministicCommand
    {
        public EntityRef EntityRef;

        public void Execute(Frame frame)
        {
            SpeedRunnersCharacter* character = frame.Pointer<SpeedRunnersCharacter>(EntityRef);
            if (character != null) character->Boost = FP._0;
        }
    }

    public unsafe class CommandAddSpeedBoost : DeterministicCommand
    {
        public EntityRef EntityRef;
        public FP Amount;

        public void Execute(Frame frame)
        {
            SpeedRunnersCharacter* character = frame.Pointer<SpeedRunnersCharacter>(EntityRef);
            if (character != null) character->Boost.RawValue += Amount.RawValue;
        }
    }

    public class CommandUpdateCameraPosition : DeterministicCommand { public EntityRef EntityRef; }

    public unsafe class CommandEquipItem : DeterministicCommand
    {
        public EntityRef EntityRef;
        public int ItemHash;

        public void Execute(Frame frame)
        {
            SpeedRunnersCharacter* character = frame.Pointer<SpeedRunnersCharacter>(EntityRef);
            if (character != null) character->EquipedItemID = ItemHash;
        }
    }

    public class CommandChangeCharacterState : DeterministicCommand
    {
        public EntityRef EntityRef;
        public int StateHash;
        public bool InmediateChange;
    }

    public class CommandResetEntityStatus : DeterministicCommand { public EntityRef EntityRef; }

    public class CommandForceReloadStateMachine : DeterministicCommand
    {
        /// <summary>Runs in the simulation on <paramref name="frame"/>; the state machines it reloads
        /// live in the game's simulation systems, which the stand-in does not have.</summary>
        public void Execute(Frame frame) { }
    }

    // ── events ──
    public abstract class EventBase { }
    public class EventNotifyMatchFinished : EventBase { }
    public class EventNotifyRaceEnd : EventBase { }
    public class EventOnCharacterActivation : EventBase { }
    public class EventOnCharacterLoaded : EventBase { }
    public class EventOnResetRaceRound : EventBase { }
    public class EventRoundStart : EventBase { }
}
