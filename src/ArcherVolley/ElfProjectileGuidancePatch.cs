/*
 * Tracks arrows whose chance roll succeeded and bends their velocity on each update toward where a
 * moving target will be. RegisterPending records an arrow under its MoveTransform together with
 * its hit and stick components, and LaunchReady moves it to the active set with a flight time.
 * UpdatePrefix then recomputes a correction until the age reaches the flight time, the target
 * dies, the arrow sticks or the move is disabled. Hit, stick, disable, reset and release callbacks
 * find the move through per-component weak tables and call Clear, which removes every mapping and
 * forgets the stored rolls. Optional observer delegates receive a record of each roll and each
 * correction.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley {
    internal static class ElfGuidanceRules {
        /// <summary>
        /// Succeeds only for an eligible arrow whose sample lies in [0, 0.99); a negative sample or
        /// one of 0.99 or more fails.
        /// </summary>
        internal static bool IsSuccessfulRoll(float sample,bool eligible){return eligible&&sample>=0f&&sample<.99f;}
        /// <summary>
        /// The intercept replaces the ordinary velocity only on a successful roll and when its
        /// squared length exceeds 0.001, so a near-zero solution falls back to the ordinary shot.
        /// </summary>
        internal static Vector3 SelectReleaseVelocity(Vector3 ordinaryVelocity,Vector3 centeredIntercept,bool successfulRoll){
            return successfulRoll&&centeredIntercept.sqrMagnitude>.001f?centeredIntercept:ordinaryVelocity;
        }
        /// <summary>
        /// Flight goes on only while every flag allows it and age lies in [0, flightSeconds);
        /// reaching the flight time ends it.
        /// </summary>
        internal static bool ShouldContinueFlight(bool componentEnabled,bool active,bool targetLive,bool stuck,float age,float flightSeconds){
            return componentEnabled&&active&&targetLive&&!stuck&&age>=0f&&age<flightSeconds;
        }
        /// <summary>
        /// Nothing ends unless the hit completed; after that, any one of the other conditions is
        /// enough.
        /// </summary>
        internal static bool ShouldEndAfterHit(bool completed,bool nativeDone,bool componentEnabled,bool active,bool stuck){
            return completed&&(nativeDone||!componentEnabled||!active||stuck);
        }
        internal static bool ShouldClearForPoolLifecycle(bool reset,bool release){return reset||release;}
        /// <summary>
        /// Divides the landing error on each axis by that axis's response, then caps the length at
        /// maximumCorrection, with a negative cap counting as zero. Example: a target 4 units right
        /// and 2 ahead of the prediction, all responses 2 and a cap of 1 give (2,0,1), length 2.24,
        /// scaled down to length 1. Any response at or below 0.001 returns zero instead of
        /// dividing.
        /// </summary>
        internal static Vector3 CorrectionFromPrediction(Vector3 predictedLanding,Vector3 targetFuture,float responseX,float responseY,float responseZ,float maximumCorrection){
            if(responseX<=.001f||responseY<=.001f||responseZ<=.001f)return Vector3.zero;
            Vector3 delta=targetFuture-predictedLanding;
            return Vector3.ClampMagnitude(new Vector3(delta.x/responseX,delta.y/responseY,delta.z/responseZ),Mathf.Max(0f,maximumCorrection));
        }
    }
    /// <summary>
    /// Snapshot handed to RollObserved; ids are Unity instance ids, and missing objects give 0 and
    /// the default team.
    /// </summary>
    internal sealed class ElfRollObservation {
        internal int ProjectileId,ProjectileHitId,ShooterId;
        internal Team ShooterTeam;
        internal int TargetRigidbodyId,TargetUnitId;
        internal Team TargetTeam;
        internal Vector3 AimDirection;
        internal bool ModeEnabled;
        internal float Sample;
        internal bool Eligible,Success,RollEvaluated;
        internal Vector3 LaunchVelocity;
        internal bool HasLaunchContext;
        internal bool ManagedVolley;
        internal int FormationStableId;
    }
    /// <summary>
    /// Snapshot handed to GuidanceObserved at launch and after each correction.
    /// </summary>
    internal sealed class ElfGuidanceObservation {
        internal int ProjectileId,ProjectileHitId,ShooterId,TargetRigidbodyId,TargetUnitId;
        internal float Age;
        internal Vector3 Velocity,Correction,TargetPosition,TargetVelocity;
        internal bool TargetLive;
    }
    /// <summary>
    /// Per-arrow guidance record; the same instance moves from the pending table to the active
    /// table.
    /// </summary>
    internal sealed class ElfGuidanceState {
        internal GameObject Projectile;
        internal Rigidbody Target;
        internal Unit Shooter;
        internal Vector3 InitialTargetPosition,InitialTargetVelocity;
        internal BallisticArcSolver.ArcRoot Root;
        /// <summary>
        /// Offset in multiplied velocity units that the last update added; the next update
        /// subtracts it to recover the uncorrected flight.
        /// </summary>
        internal Vector3 AppliedCorrection;
        internal Vector3 LaunchVelocity;
        internal float StartedAt,FlightSeconds;
        /// <summary>
        /// Every ProjectileHit and ProjectileStick found under the arrow at registration, so that
        /// Clear can unmap them.
        /// </summary>
        internal List<ProjectileHit> Hits;
        internal List<ProjectileStick> Sticks;
    }
    internal static class ElfProjectileGuidancePatch {
        /// <summary>
        /// Weak tables let entries die with their MoveTransform. The HashSets beside them are
        /// needed because a ConditionalWeakTable cannot be enumerated, and ResetBattle must visit
        /// every tracked move.
        /// </summary>
        private static readonly ConditionalWeakTable<MoveTransform,ElfGuidanceState> Pending=new ConditionalWeakTable<MoveTransform,ElfGuidanceState>();
        private static readonly HashSet<MoveTransform> PendingMoves=new HashSet<MoveTransform>();
        private static readonly ConditionalWeakTable<MoveTransform,ElfGuidanceState> Active=new ConditionalWeakTable<MoveTransform,ElfGuidanceState>();
        private static readonly HashSet<MoveTransform> ActiveMoves=new HashSet<MoveTransform>();
        /// <summary>
        /// Reverse lookups that let hit and stick callbacks, which only know their own component,
        /// find the arrow's move.
        /// </summary>
        private static readonly ConditionalWeakTable<ProjectileHit,MoveTransform> MoveByHit=new ConditionalWeakTable<ProjectileHit,MoveTransform>();
        private static readonly ConditionalWeakTable<ProjectileStick,MoveTransform> MoveByStick=new ConditionalWeakTable<ProjectileStick,MoveTransform>();
        /// <summary>
        /// The private done flag of ProjectileHit, read by reflection; if the field is not found,
        /// HitResolved treats it as false.
        /// </summary>
        private static readonly FieldInfo DoneField=AccessTools.Field(typeof(ProjectileHit),"done");
        /// <summary>
        /// Optional observers; when one is null, no observation object is built.
        /// </summary>
        internal static Action<ElfRollObservation> RollObserved;
        internal static Action<ElfGuidanceObservation> GuidanceObserved;

        /// <summary>
        /// Builds a roll report from the roll and the launch velocity; a missing projectile,
        /// shooter or target gives a zero id.
        /// </summary>
        internal static void ObserveRoll(GameObject projectile,ElfProjectileRoll roll,Vector3 launchVelocity){
            var observer=RollObserved;if(observer==null)return;
            var hit=roll.Hit;
            var targetUnit=roll.Target==null?null:roll.Target.GetComponentInParent<Unit>();
            observer(new ElfRollObservation{
                ProjectileId=projectile==null?0:projectile.GetInstanceID(),
                ProjectileHitId=hit==null?0:hit.GetInstanceID(),
                ShooterId=roll.Shooter==null?0:roll.Shooter.GetInstanceID(),
                ShooterTeam=roll.Shooter==null?default(Team):roll.Shooter.Team,
                TargetRigidbodyId=roll.Target==null?0:roll.Target.GetInstanceID(),
                TargetUnitId=targetUnit==null?0:targetUnit.GetInstanceID(),
                TargetTeam=targetUnit==null?default(Team):targetUnit.Team,
                AimDirection=launchVelocity.normalized,
                LaunchVelocity=launchVelocity,
                ModeEnabled=roll.ModeEnabled,Sample=roll.Sample,Eligible=roll.Eligible,Success=roll.Success,
                RollEvaluated=roll.RollEvaluated,HasLaunchContext=roll.HasLaunchContext,ManagedVolley=roll.ManagedVolley,
                FormationStableId=roll.FormationStableId
            });
        }

        /// <summary>
        /// Records an arrow that is waiting for release. All four objects are required, and if any
        /// is null nothing is recorded. Any earlier entry for the move is dropped first, and each
        /// component mapping is removed before it is added because ConditionalWeakTable.Add throws
        /// on an existing key.
        /// </summary>
        internal static void RegisterPending(MoveTransform move,GameObject projectile,Unit shooter,Rigidbody target,Vector3 launchDirection,float launchSpeed,BallisticArcSolver.ArcRoot root){
            if(move==null||projectile==null||shooter==null||target==null)return;
            Pending.Remove(move);
            var hits=new List<ProjectileHit>();
            var sticks=new List<ProjectileStick>();
            var projectileHits=projectile.GetComponentsInChildren<ProjectileHit>(true);
            for(int i=0;i<projectileHits.Length;i++)if(projectileHits[i]!=null){MoveByHit.Remove(projectileHits[i]);MoveByHit.Add(projectileHits[i],move);hits.Add(projectileHits[i]);}
            var projectileSticks=projectile.GetComponentsInChildren<ProjectileStick>(true);
            for(int i=0;i<projectileSticks.Length;i++)if(projectileSticks[i]!=null){MoveByStick.Remove(projectileSticks[i]);MoveByStick.Add(projectileSticks[i],move);sticks.Add(projectileSticks[i]);}
            // The provisional flight time is distance over speed, with speed floored at 10 and the
            // result kept in [0.1, 35]. For example, 50 m at 25 gives 2 s, 50 m at 5 uses 10 and
            // gives 5 s, and 1000 m at 20 gives 50, capped to 35.
            Pending.Add(move,new ElfGuidanceState{
                Projectile=projectile,Shooter=shooter,Target=target,Root=root,
                InitialTargetPosition=target.position,InitialTargetVelocity=target.velocity,
                LaunchVelocity=launchDirection.normalized*Mathf.Max(0f,launchSpeed),
                StartedAt=Time.time,
                FlightSeconds=Mathf.Clamp(Vector3.Distance(move.transform.position,target.position)/Mathf.Max(10f,launchSpeed),.1f,BallisticArcSolver.MaximumFlightSeconds),
                Hits=hits,Sticks=sticks
            });
            PendingMoves.Add(move);
        }

        /// <summary>
        /// Passes a flight time of 0, which makes the three-argument overload clear the pending
        /// entry instead of activating it.
        /// </summary>
        internal static void LaunchReady(MoveTransform move,Vector3 worldVelocity){
            LaunchReady(move,worldVelocity,0f);
        }

        /// <summary>
        /// Promotes a pending arrow to active at release. The target snapshot and start time are
        /// taken again here so that age counts from release, and the flight time is clamped to
        /// [0.05, 35]. A non-positive flight time or a dead target clears the arrow instead.
        /// </summary>
        internal static void LaunchReady(MoveTransform move,Vector3 worldVelocity,float flightSeconds){
            ElfGuidanceState state;
            if(move==null||!Pending.TryGetValue(move,out state))return;
            if(flightSeconds<=0f||!IsTargetLive(state.Target)){Clear(move);return;}
            Pending.Remove(move);
            PendingMoves.Remove(move);
            state.LaunchVelocity=worldVelocity;
            state.InitialTargetPosition=state.Target.position;state.InitialTargetVelocity=state.Target.velocity;
            state.StartedAt=Time.time;state.FlightSeconds=Mathf.Clamp(flightSeconds,.05f,BallisticArcSolver.MaximumFlightSeconds);
            // Remove comes before Add because ConditionalWeakTable.Add throws if the move is still
            // present.
            Active.Remove(move);Active.Add(move,state);
            ActiveMoves.Add(move);
            ObserveGuidance(move,state,Vector3.zero,true);
        }

        /// <summary>
        /// Steers one active arrow on each call and ends guidance as soon as any continue condition
        /// fails.
        /// </summary>
        internal static void UpdatePrefix(MoveTransform __instance){
            ElfGuidanceState state;
            if(__instance==null||!Active.TryGetValue(__instance,out state))return;
            float age=Mathf.Max(0f,Time.time-state.StartedAt);
            if(!ElfGuidanceRules.ShouldContinueFlight(
                __instance.enabled,
                __instance.gameObject.activeInHierarchy,
                IsTargetLive(state.Target),
                IsStuck(state),
                age,
                state.FlightSeconds)){
                Clear(__instance);return;
            }
            // Seconds left until the planned arrival, passed to the solver as the prediction
            // horizon.
            float future=state.FlightSeconds-age;
            // The move's velocity times its multiplier is the effective velocity in which
            // corrections are computed.
            Vector3 baseVelocity=__instance.velocity*BallisticArcSolver.GetVelocityMultiplier(__instance);
            Vector3 stateCorrection=BallisticArcSolver.CalculateVelocityCorrection(__instance,__instance.transform.position,baseVelocity,state.AppliedCorrection,state.Target.position,state.Target.velocity,future);
            float multiplier=BallisticArcSolver.GetVelocityMultiplier(__instance);
            // The correction is divided by this multiplier below, so a near-zero value ends
            // guidance.
            if(Mathf.Abs(multiplier)<.001f){Clear(__instance);return;}
            // Removing the last update's offset keeps corrections from stacking across frames.
            Vector3 currentBase=baseVelocity-state.AppliedCorrection;
            Vector3 desired=currentBase+stateCorrection;
            if(desired.sqrMagnitude<.001f){Clear(__instance);return;}
            // Only the direction changes, and the speed stays at the current effective speed.
            // Example: a base of (10,0,0), no prior offset and a solver correction of (0,0,10)
            // make desired (7.07,0,7.07) and the correction (-2.93,0,7.07); with a multiplier of
            // 2, the move's velocity gains (-1.46,0,3.54).
            desired=desired.normalized*baseVelocity.magnitude;
            Vector3 correction=desired-baseVelocity;
            __instance.velocity+=correction/multiplier;
            // Stored relative to the uncorrected velocity so the next call can subtract it
            // exactly.
            state.AppliedCorrection=desired-currentBase;
            ObserveGuidance(__instance,state,correction,true);
        }
        /// <summary>
        /// After an accepted, completed hit, guidance ends if the done flag is set, the hit
        /// component is disabled, the hit or its move is inactive or disabled, or the arrow has
        /// stuck.
        /// </summary>
        internal static void HitResolved(ProjectileHit __instance,bool accepted,bool completed){
            if(__instance==null||!accepted)return;
            MoveTransform move;MoveByHit.TryGetValue(__instance,out move);
            bool done=DoneField!=null&&(bool)DoneField.GetValue(__instance);
            bool active=__instance.gameObject.activeInHierarchy&&
                (move==null||(move.enabled&&move.gameObject.activeInHierarchy));
            bool stuck=move!=null&&IsStuckForHit(move);
            if(ElfGuidanceRules.ShouldEndAfterHit(completed,done,__instance.enabled,active,stuck))ClearHit(__instance,move);
        }
        /// <summary>
        /// Disabling, resetting or releasing a hit always forgets its roll and clears its arrow;
        /// reset and release first pass the hit to MetalArmorDeflection.ReleaseProjectile.
        /// </summary>
        internal static void DisablePostfix(ProjectileHit __instance){if(__instance!=null)ClearHit(__instance,null);}
        internal static void ResetPostfix(ProjectileHit __instance){if(__instance!=null){MetalArmorDeflection.ReleaseProjectile(__instance);ClearHit(__instance,null);}}
        internal static void HitReleasePostfix(ProjectileHit __instance){if(__instance!=null){MetalArmorDeflection.ReleaseProjectile(__instance);ClearHit(__instance,null);}}
        /// <summary>
        /// Sticking into something ends guidance; a stick with no target is ignored.
        /// </summary>
        internal static void StickPostfix(ProjectileStick __instance){
            if(__instance==null||__instance.target==null)return;
            MoveTransform move;MoveByStick.TryGetValue(__instance,out move);
            if(move!=null)Clear(move);
        }
        /// <summary>
        /// Releasing a stick forgets the rolls of all the arrow's hits, whether the arrow was
        /// pending or active, and then clears it.
        /// </summary>
        internal static void ReleasePostfix(ProjectileStick __instance){
            if(__instance==null)return;
            MoveTransform move;MoveByStick.TryGetValue(__instance,out move);
            if(move!=null){
                ElfGuidanceState state;
                if(Pending.TryGetValue(move,out state)||Active.TryGetValue(move,out state))
                    for(int i=0;i<state.Hits.Count;i++)ArcherProjectilePatch.ForgetElfRoll(state.Hits[i]);
                Clear(move);
            }
        }
        /// <summary>
        /// Rolls are reset first, and then every tracked move is cleared. The sets are copied to
        /// arrays first because Clear removes from them, which would break iteration.
        /// </summary>
        internal static void ResetBattle(){
            ArcherProjectilePatch.ResetElfRolls();
            var activeMoves=new MoveTransform[ActiveMoves.Count];
            ActiveMoves.CopyTo(activeMoves);
            for(int i=0;i<activeMoves.Length;i++)Clear(activeMoves[i]);
            ActiveMoves.Clear();
            var pendingMoves=new MoveTransform[PendingMoves.Count];
            PendingMoves.CopyTo(pendingMoves);
            for(int i=0;i<pendingMoves.Length;i++)Clear(pendingMoves[i]);
            PendingMoves.Clear();
        }
        /// <summary>
        /// A target counts as live while it is active; if it belongs to a Unit that has data, that
        /// unit must also not be dead.
        /// </summary>
        private static bool IsTargetLive(Rigidbody target){
            if(target==null||!target.gameObject.activeInHierarchy)return false;
            var unit=target.GetComponentInParent<Unit>();
            return unit==null||unit.data==null||!unit.data.Dead;
        }
        /// <summary>
        /// An arrow counts as stuck when any of its sticks has a target.
        /// </summary>
        private static bool IsStuck(ElfGuidanceState state){
            if(state==null||state.Sticks==null)return false;
            for(int i=0;i<state.Sticks.Count;i++)if(state.Sticks[i]!=null&&state.Sticks[i].target!=null)return true;
            return false;
        }
        private static bool IsStuckForHit(MoveTransform move){ElfGuidanceState state;return(Pending.TryGetValue(move,out state)||Active.TryGetValue(move,out state))&&IsStuck(state);}
        /// <summary>
        /// With no known move, only the hit's own mapping is removed; with one, Clear unmaps all of
        /// the arrow's components.
        /// </summary>
        private static void ClearHit(ProjectileHit hit,MoveTransform move){if(move==null)MoveByHit.TryGetValue(hit,out move);ArcherProjectilePatch.ForgetElfRoll(hit);if(move!=null)Clear(move);else MoveByHit.Remove(hit);}
        /// <summary>
        /// Reads the state before removing it so that its hits and sticks can be unmapped and their
        /// rolls forgotten; an untracked move is only removed from the sets.
        /// </summary>
        private static void Clear(MoveTransform move){
            if(move==null)return;
            ElfGuidanceState state;
            bool known=Pending.TryGetValue(move,out state)||Active.TryGetValue(move,out state);
            Pending.Remove(move);PendingMoves.Remove(move);Active.Remove(move);ActiveMoves.Remove(move);
            if(known){
                if(state.Hits!=null)for(int i=0;i<state.Hits.Count;i++)if(state.Hits[i]!=null){MoveByHit.Remove(state.Hits[i]);ArcherProjectilePatch.ForgetElfRoll(state.Hits[i]);}
                if(state.Sticks!=null)for(int i=0;i<state.Sticks.Count;i++)if(state.Sticks[i]!=null)MoveByStick.Remove(state.Sticks[i]);
            }
        }
        /// <summary>
        /// Reports the first hit's id; TargetLive needs both the live flag and a live target.
        /// </summary>
        private static void ObserveGuidance(MoveTransform move,ElfGuidanceState state,Vector3 correction,bool live){
            var observer=GuidanceObserved;if(observer==null)return;
            var hit=state.Hits!=null&&state.Hits.Count>0?state.Hits[0]:null;
            var targetUnit=state.Target==null?null:state.Target.GetComponentInParent<Unit>();
            observer(new ElfGuidanceObservation{
                ProjectileId=state.Projectile==null?0:state.Projectile.GetInstanceID(),ProjectileHitId=hit==null?0:hit.GetInstanceID(),
                ShooterId=state.Shooter==null?0:state.Shooter.GetInstanceID(),TargetRigidbodyId=state.Target==null?0:state.Target.GetInstanceID(),
                TargetUnitId=targetUnit==null?0:targetUnit.GetInstanceID(),Age=Mathf.Max(0f,Time.time-state.StartedAt),
                Velocity=move.velocity,Correction=correction,TargetPosition=state.Target==null?Vector3.zero:state.Target.position,
                TargetVelocity=state.Target==null?Vector3.zero:state.Target.velocity,
                TargetLive=live&&IsTargetLive(state.Target)
            });
        }
    }
}
