/*
 * Frees a stuck local character in two phases. ResetLocalCharacter runs outside the simulation: it
 * finds the local player's entity, queues Quantum commands that switch it to its state machine's
 * initial state, reset its entity status and reload state machines, and records the entity in
 * static fields. ApplyPendingInSim must then be called with a simulation frame. It consumes that
 * pending request once and zeroes the entity's physics velocities, jump data and boost, hook,
 * wall-slide, slide and jump fields, logging their earlier values. The initial state hash is
 * looked up from the entity's asset data and cached.
 */
using System;
using Photon.Deterministic;
using Quantum;
using UnityEngine;

namespace Dart.Runtime
{
    // Resets the local player's character to its initial state and clears its
    // movement flags, for when the character gets stuck.
    internal static class DartCharacterReset
    {
        // cache the initial state hash for reference so we can reset to it later.
        private static int s_initialStateHash;
        /// <summary>
        /// Set once a nonzero hash is found; the cached hash is reused only for the same entity
        /// index.
        /// </summary>
        private static bool s_initialResolved;
        private static int s_initialEntityIdx;

        // Pending in-sim reset, applied from inside the simulation.
        private static bool s_simResetPending;
        /// <summary>
        /// Written by ResetLocalCharacter and read by ApplyPendingInSim. A second reset before the
        /// in-sim pass overwrites the target and reason, so only one pending reset is kept.
        /// </summary>
        private static EntityRef s_simTarget;
        private static string s_simWhy = "";

        /// <summary>
        /// Set after each in-sim reset: the reset entity, an end time 0.35 s of unscaled time
        /// later, a tick count of 0 and a last frame of -1.
        /// </summary>
        private static EntityRef s_diagEntity;
        private static float s_diagUntil;
        private static int s_diagTicks;
        private static int s_diagLastFrame;

        public static bool ResetLocalCharacter(string why)
        {
            try
            {
                var gm = GameManager.Instance;
                // If GameManager, SimulationManager or StellarSystem is missing, the method
                // returns false and queues nothing.
                var sim = gm != null && gm.SimulationManager != null ? gm.SimulationManager.StellarSystem : null;
                if (sim == null) return false;
                // The predicted frame is preferred; the verified frame is used only when there is
                // no predicted frame.
                Frame f = sim.PredictedFrame ?? sim.VerifiedFrame;
                if (f == null) return false;

                // stitch together the entity ref for the local player to get the current frame
                if (!DartSavestateSlots.TryGetLocalPlayerEntityRef(out int idx, out int ver)) return false;
                // Index and version together identify the entity. If the version is stale, Exists
                // fails and the reset is refused before any command is sent.
                var entity = new EntityRef { Index = idx, Version = ver };
                if (!f.Exists(entity)) return false;

                // Reset to initial state BEFORE ResetEntityStatus so the flag
                // reset sees a grounded, non-hooked state to work from.
                if (!TryGetInitialState(f, entity, out int initialHash)) return false;
                // InmediateChange is set so the switch to the initial state is requested as
                // immediate.
                sim.SendCommand(new CommandChangeCharacterState { EntityRef = entity, StateHash = initialHash, InmediateChange = true });
                sim.SendCommand(new CommandResetEntityStatus { EntityRef = entity });

                // The pending fields are written before the reload command is sent, so the target
                // and reason are already in place when ApplyPendingInSim next runs.
                s_simTarget = entity;
                s_simWhy = why;
                s_simResetPending = true;
                sim.SendCommand(new CommandForceReloadStateMachine());
                Debug.Log($"[DartCharacterReset] {why}: state -> initial ({initialHash}), grabs cleared, flags reset queued, entity {idx}/{ver}");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[DartCharacterReset] {why}: {e.Message}");
                return false;
            }
        }

        // Runs inside the simulation: clears velocities, jump and boost/hook/slide
        // flags of the entity queued by ResetLocalCharacter.
        public static void ApplyPendingInSim(Frame frame)
        {
            // The flag is cleared first, so if the entity or its character component is missing
            // the request is dropped, not retried on later frames.
            if (!s_simResetPending) return;
            s_simResetPending = false;
            try
            {
                if (frame == null) return;
                EntityRef entity = s_simTarget;
                if (!frame.Exists(entity)) return;
                if (!frame.TryGet<SpeedRunnersCharacter>(entity, out var ch)) return;

                // The earlier flags are captured for the log before they are cleared.
                bool wasSuperBoost = ch.IsInSuperBoost;
                bool wasHooked = ch.PulledByHook;
                bool wasWallSlide = ch.IsInWallSlide;
                string before = "";

                if (frame.TryGet<PhysicsBody>(entity, out var body))
                {
                    // Records each velocity and the impulse frame count, rounded to a whole
                    // number, before they are zeroed.
                    before = $"vel={V(body.Velocity)} kb={V(body.KnockbackVelocity)} imp={V(body.ImpulseVelocity)}/{body.ImpulseFrames.AsFloat.ToString("0")}"
                        + $" ext={V(body.ExternalVelocity)} tgt={V(body.TargetVelocity)} glob={V(body.GlobalVelocity)} grounded={(bool)body.Grounded}";
                    body.Velocity = FPVector2.Zero;
                    body.KnockbackVelocity = FPVector2.Zero;
                    body.ImpulseVelocity = FPVector2.Zero;
                    body.ImpulseFrames = FP._0;
                    body.CurrentImpulseBehaviour = default(AssetRefApplyImpulse_Behaviour);
                    body.ExternalVelocity = FPVector2.Zero;
                    body.TargetVelocity = FPVector2.Zero;
                    body.GlobalVelocity = FPVector2.Zero;
                    body.CapKnockbackVelocity = false;
                    // Each changed component takes effect only when written back with frame.Set.
                    frame.Set(entity, body);
                }

                if (frame.TryGet<Jump>(entity, out var jump))
                {
                    before += $" jump={jump.ActiveJump}/{V(jump.JumpImpulseVelocity)}/{jump.JumpImpulseFrames.AsFloat.ToString("0")}";
                    jump.ActiveJump = default(JumpType);
                    jump.JumpImpulseVelocity = FPVector2.Zero;
                    jump.JumpImpulseFrames = FP._0;
                    jump.JumpAnticipationFrames = 0;
                    jump.DoShortJump = false;
                    frame.Set(entity, jump);
                }

                // The state machine is only logged here, not changed; its reset comes from the
                // commands queued in ResetLocalCharacter.
                if (frame.TryGet<StateMachine>(entity, out var sm))
                {
                    before += $" state={sm.CurrentStateHash}->{sm.NextStateHash}";
                }

                before += $" superBoostCd={ch.SuperBoostCountdownFrames.AsFloat.ToString("0")} hasSuperSpeed={(bool)ch.HasSuperSpeed} boostActive={(bool)ch.IsBoostActive}";

                // Every boost, hook, wall, slide, jump and timer field is set to false, zero, None
                // or its default, and the component is written back once at the end.
                ch.IsInSuperBoost = false;
                ch.HasSuperSpeed = false;
                ch.SuperBoostCountdownFrames = FP._0;
                ch.LastSuperBoostEntity = EntityRef.None;
                ch.SuperBoostDirection = default(SuperBoostDirection);
                ch.PulledByHook = false;
                ch.HookCooldownFrames = FP._0;
                ch.HookHitDistance = FP._0;
                ch.HookHitPoint = FPVector2.Zero;
                ch.IsBoostActive = false;
                ch.IsInWallSlide = false;
                ch.WallHangCountdownFrames = FP._0;
                ch.WallSlideCooldownFrames = FP._0;
                ch.SlideCooldownFrames = FP._0;
                ch.SlideLocked = false;
                ch.IsSliding = false;
                ch.IgnoreSlideMinVelocity = false;
                ch.IsJumping = false;
                ch.CurrentJumpFrames = FP._0;
                ch.JumpVelocity = FPVector2.Zero;
                ch.JumpVelocityBonus = FPVector2.Zero;
                ch.TriggeredInstantJump = false;
                ch.ClearAirJump = false;
                ch.FreezeFrames = FP._0;
                ch.InviciDrillFrames = FP._0;
                ch.ItemUseActiveFrames = FP._0;
                ch.CaterpillarWindowFrames = FP._0;
                ch.IsSteppingOverLedge = false;
                ch.SteppingOverLedgeFrames = FP._0;
                ch.WasJustBoosting = false;
                ch.WasJustHanging = false;
                frame.Set(entity, ch);

                Debug.Log($"[DartCharacterReset] in-sim reset ({s_simWhy}) superBoost={wasSuperBoost} hook={wasHooked} wallSlide={wasWallSlide} entity {entity.Index}/{entity.Version} | before: {before}");

                // The diagnostic window opens only after a full reset; the earlier returns leave
                // it unchanged.
                s_diagEntity = entity;
                s_diagUntil = Time.unscaledTime + 0.35f;
                s_diagTicks = 0;
                s_diagLastFrame = -1;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[DartCharacterReset] ApplyPendingInSim: {e.Message}");
            }
        }

        /// <summary>
        /// Called every frame. Inside the diagnostic window that an in-sim reset opens, it logs the
        /// reset entity's velocity, state and movement flags once per Unity frame, to show whether
        /// the reset held.
        /// </summary>
        public static void DiagTick()
        {
            if (Time.unscaledTime > s_diagUntil || Time.frameCount == s_diagLastFrame) return;
            s_diagLastFrame = Time.frameCount;
            try
            {
                var gm = GameManager.Instance;
                var sim = gm != null && gm.SimulationManager != null ? gm.SimulationManager.StellarSystem : null;
                Frame f = sim != null ? (sim.PredictedFrame ?? sim.VerifiedFrame) : null;
                if (f == null || !f.Exists(s_diagEntity)) return;
                string now = "";
                if (f.TryGet<PhysicsBody>(s_diagEntity, out var body)) now += $"vel={V(body.Velocity)} grounded={(bool)body.Grounded}";
                if (f.TryGet<StateMachine>(s_diagEntity, out var sm)) now += $" state={sm.CurrentStateHash}->{sm.NextStateHash}";
                if (f.TryGet<SpeedRunnersCharacter>(s_diagEntity, out var ch)) now += $" superBoost={(bool)ch.IsInSuperBoost} hook={(bool)ch.PulledByHook} wallSlide={(bool)ch.IsInWallSlide}";
                s_diagTicks++;
                Debug.Log($"[DartCharacterReset] diag tick {s_diagTicks} entity {s_diagEntity.Index}/{s_diagEntity.Version}: {now}");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[DartCharacterReset] DiagTick: {e.Message}");
            }
        }

        /// <summary>
        /// Formats a vector with one decimal place per axis; for example (2.5, -1) becomes
        /// (2.5,-1.0).
        /// </summary>
        private static string V(FPVector2 v)
        {
            return $"({v.X.AsFloat.ToString("0.0")},{v.Y.AsFloat.ToString("0.0")})";
        }

        private static bool TryGetInitialState(Frame frame, EntityRef entity, out int hash)
        {
            hash = 0;
            // On a cache miss, the hash is looked up through the GameEntity component, its
            // GameEntityData asset, that asset's StateMachineData and its InitialState.
            if (s_initialResolved && s_initialEntityIdx == entity.Index)
            {
                hash = s_initialStateHash;
                return true;
            }
            if (!frame.TryGet<GameEntity>(entity, out var ge)) return false;
            if (!frame.TryFindAsset<AssetRefGameEntityData, GameEntityData>(ge.GameEntityData, out var ged) || ged == null) return false;
            if (!frame.TryFindAsset<AssetRefStateMachineData, StateMachineData>(ged.StateMachineData, out var sm) || sm == null) return false;
            hash = sm.InitialState.Hash;
            // A hash of 0 counts as unresolved. The method returns false and caches nothing, so
            // the next call looks it up again.
            if (hash == 0) return false;
            s_initialStateHash = hash;
            s_initialEntityIdx = entity.Index;
            s_initialResolved = true;
            return true;
        }
    }
}
