/*
 * Keeps each tracked pike soldier tied to a formation seat. SyncRoster matches _members and its
 * lookup maps to the live sarissa units. CaptureWhenStable builds the layout once and caches seats
 * by id, column and group. On every pass, ReconcileLiveAssignments snapshots each member's
 * liveness, eligibility and seat stability, passes the snapshots to FormationLayout.Reconcile and
 * rebinds members from each slot's MemberKey. Each call then makes at most one rear-balance move
 * and at most one dynamic reassignment. Member timers such as KnockedSince, DisplacementSince and
 * HardBreakawaySince hold -1 while they are not running.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Linq.Expressions; using System.Reflection; using System.Reflection.Emit; using BepInEx; using HarmonyLib; using UnityEngine; using Landfall.TABS; using Landfall.TABS.AI; using ArcherVolley;
namespace Testudo {
 internal sealed partial class PhalanxController:MonoBehaviour{
  /// <summary>
  /// Runs in four stages: build snapshots, let the layout reconcile ownership, rebind members from
  /// slot ownership, then run the two seat-moving steps. Members whose seat is gone leave the pass
  /// with Slot null.
  /// </summary>
  void ReconcileLiveAssignments(){
   _snapshots.Clear();
   foreach(var m in _members){
    bool live=Live(m.Unit),possessed=live&&IsPossessed(m.Unit),rigOk=live&&m.Rig!=null&&m.Rig.IsValid;
    int formationId=live?BattleOrders.FormationId(m.Unit):-1;
    bool hasUnbrokenOwner=!BattleOrders.Active||formationId>=0;
    bool baseEligible=live&&rigOk&&!possessed&&hasUnbrokenOwner;
    bool eligible=baseEligible;
    // During the 8-second startup reservation set in CaptureWhenStable, a live, unpossessed member
    // counts as eligible even if its rig is invalid. This keeps its first seat from being freed
    // while the unit is still spawning.
    bool startupRecovery=(hasUnbrokenOwner&&m.DeploymentSlotId>=0&&m.StartupSlotReservedUntil>Time.time)
      &&live&&!possessed;
    // The reservation is cleared only once it has expired. A member that is possessed inside the
    // window keeps its reservation.
    if(!startupRecovery&&Time.time>=m.StartupSlotReservedUntil)m.StartupSlotReservedUntil=-1f;
    eligible |= startupRecovery;
    bool knockedDown = live&&KnockedDown(m.Unit);
    // markReady is stricter than eligibility, because the soldier must also be grounded and
    // standing.
    bool markReady=baseEligible&&m.Unit.data.isGrounded&&!knockedDown;
    FormationLayout.Slot stableSlot=m.Slot;
    // Distance is measured against the current seat, else the last bound seat, else the deployment
    // seat. This lets an unseated member still be judged displaced.
    if(stableSlot==null&&m.LastSlotId>=0)_slotById.TryGetValue(m.LastSlotId,out stableSlot);
    if(stableSlot==null&&m.DeploymentSlotId>=0)_slotById.TryGetValue(m.DeploymentSlotId,out stableSlot);
    float stableDistance=live&&stableSlot!=null?FlatDistance(Position(m.Unit),SlotWorld(stableSlot)):0f;
    bool displacementCandidate = stableSlot!=null && FormationGridMath.ShouldTrackDisplacement(m.HasSettledSlot)
      && stableDistance>DisplacementDistance;
    bool removedFromFormation=!markReady;
    bool displacementProgress=false;
    if(removedFromFormation){
     // The knock timer starts once and keeps its first time across passes. Displacement tracking
     // is dropped while the soldier is down.
     if(m.KnockedSince<0f)m.KnockedSince=Time.time;m.DisplacementSince=-1f;
    }
    else{
     m.KnockedSince=-1f;
     if(!displacementCandidate){m.DisplacementSince=-1f;m.DisplacementBestDistance=float.PositiveInfinity;}
     else if(m.DisplacementSince<0f){m.DisplacementSince=Time.time;m.DisplacementBestDistance=stableDistance;}
     else if(PhalanxRanks.HasMadeDisplacementProgress(m.DisplacementBestDistance,stableDistance,0.10f)){
      displacementProgress=true;
      m.DisplacementSince=Time.time;m.DisplacementBestDistance=stableDistance;}
    }
    // Hard breakaway applies only after the member has settled once, so soldiers still assembling
    // are exempt.
    bool hardBreakaway=markReady&&m.HasSettledSlot&&stableDistance>HardBreakawayDistance;
    if(hardBreakaway){if(m.HardBreakawaySince<0f)m.HardBreakawaySince=Time.time;}
    else m.HardBreakawaySince=-1f;
    // The elapsed time comes from the knock timer when the soldier is down, else from the
    // displacement timer. For example, knocked at 10.0 and checked at 10.7 gives 0.7, which is
    // compared with the 0.55f and 0.90f limits.
    float instabilityElapsed=removedFromFormation?(m.KnockedSince<0f?0f:Time.time-m.KnockedSince)
      :(m.DisplacementSince<0f?0f:Time.time-m.DisplacementSince);
    bool instabilityLatched=PhalanxRanks.ShouldReleaseUnstableSlot(removedFromFormation,displacementCandidate,
      displacementProgress,instabilityElapsed,KnockdownGraceSeconds,DisplacementGraceSeconds,
      hardBreakaway,m.HardBreakawaySince<0f?0f:Time.time-m.HardBreakawaySince,HardBreakawayGraceSeconds);
    // Startup recovery and an ongoing wrap manoeuvre both override the latch. A wrap does not
    // override it if the soldier has broken away hard.
    if(startupRecovery)instabilityLatched=false;
    if(m.WrapPhase!=PhalanxRanks.WrapPhase.None&&markReady&&!hardBreakaway)instabilityLatched=false;
    bool slotStable=!instabilityLatched;
    bool canReattach=markReady;
    // This covers a ready member that has no deployment seat and no current seat. If its team has
    // open seats but the nearest is beyond RecruitmentRadius, its seat is reported unstable. If
    // there are no open seats, it stays stable.
    if(markReady&&m.DeploymentSlotId<0&&m.Slot==null){bool open=false;float best=float.PositiveInfinity;
     Vector3 p=Position(m.Unit);foreach(var s in _layout.Slots){if(s.MemberKey<0&&s.Team==(int)m.Unit.Team){open=true;float d=FlatDistance(p,SlotWorld(s));if(d<best)best=d;}}
     if(open&&best>RecruitmentRadius)slotStable=false;}
    var snapshot = m.Snapshot;
    snapshot.Key=m.Key;snapshot.Team=live?(int)m.Unit.Team:-1;
    snapshot.DeploymentGroup=formationId;
    snapshot.Position=live?Position(m.Unit):Vector3.zero;
    snapshot.Forward=live?Facing(m.Unit):Vector3.forward;
    snapshot.Eligible=eligible;
    snapshot.Alive=live;
    // Reattachment is withheld during startup recovery, so the layout keeps the reserved seat
    // rather than matching the member elsewhere.
    snapshot.SlotStable=slotStable;snapshot.CanReattach=canReattach&&!startupRecovery;
    _snapshots.Add(snapshot);}
    // Receives the pending-group set that ApplyRearBalanceStep reads and drains.
    FormationLayout.Reconcile(_layout,_snapshots,RecruitmentRadius,_rearBalancePendingGroups);
    foreach(var m in _members){ // clear then rebind from layout
     m.Slot=null;m.SlotId=-1;}
    foreach(var slot in _layout.Slots){
     if(slot.MemberKey>=0&&_byKey.TryGetValue(slot.MemberKey,out var m)){
      // The seat differs from the one bound last time. Settle flags reset so the member has to
      // reach the new seat again.
      if(m.LastSlotId>=0&&m.LastSlotId!=slot.Id)
      {
          m.HasSettledSlot=false;m.HasReachedAssignedSlot=false;
          m.AssignmentReassigned=true;m.AssignmentReassignedAt=Time.time;
          // A pivot breaks any in-flight vacancy compaction: the planned future seat
          // is no longer where the survivor is promised, so the memory replans cleanly.
          if(_vacancyPlans.TryGetValue(slot.GroupId,out var roleMemory)){
           roleMemory.ActiveYields.Clear();
           roleMemory.YieldSince.Clear();
           roleMemory.YieldSides.Clear();
           roleMemory.Offsets.Clear();
           roleMemory.ScanCursor=0;
          }
      }
      // LastSlotId survives the clearing loop above. That is what lets the next pass detect a
      // change of seat.
      m.Slot=slot;m.SlotId=slot.Id;m.LastSlotId=slot.Id;

      float slotDistance=FlatDistance(Position(m.Unit),SlotWorld(slot));
      // Both flags latch true here. They return to false only when the member is reassigned.
      if(slotDistance<=DisplacementDistance)
          m.HasSettledSlot=true;
      if(slotDistance<=InitialAssemblyReachedDistance)
          m.HasReachedAssignedSlot=true;}}
    foreach(var m in _members){
      // Unseated members drop their flank target, local offset and movement target. An ongoing
      // wrap is switched to its Return phase rather than cut off.
      if(m.Slot==null){m.FlankTarget=null;m.LocalSlotOffset=Vector3.zero;m.MovementTargetSlotId=-1;
       if(m.WrapPhase!=PhalanxRanks.WrapPhase.None)m.WrapPhase=PhalanxRanks.WrapPhase.Return;}}
    // Rear balance runs first. A move there pushes _nextDynamicAssignmentAt forward, so the
    // dynamic planner waits that pass out.
    ApplyRearBalanceStep();TryPlanDynamicAssignments();
   }
  /// <summary>
  /// Moves at most one soldier per call, with 0.6 seconds between attempts. Groups leave the
  /// pending set when they have no seats, all their members are dead, any live member is not a
  /// managed bearer, or the planner holds for a corpse.
  /// </summary>
  void ApplyRearBalanceStep(){
   if(_rearBalancePendingGroups.Count==0||_layout==null||Time.time<_nextRearBalanceAt)return;
   // Evaluation starts after the group that last moved a seat, so the first
   // pending group cannot starve later groups.
   List<int> turn=_rearBalancePendingGroups.OrderBy(groupId=>groupId).ToList();
   // Rotation example: pending {2,5,9} with last group 5 gives the order [9,2,5]. With last group
   // 9, no id is greater, so the order stays [2,5,9].
   int startAfter=turn.FindIndex(groupId=>groupId>_lastRearBalanceGroupId);
   if(startAfter<0)startAfter=0;
   if(startAfter>0)turn=turn.Skip(startAfter).Concat(turn.Take(startAfter)).ToList();
   foreach(int groupId in turn){
    if(!_groups.TryGetValue(groupId,out var slots)||slots==null){_rearBalancePendingGroups.Remove(groupId);continue;}
    var members=_members.Where(member=>member.DeploymentGroupId==groupId).ToList();
    if(members.All(member=>!Live(member.Unit))){_rearBalancePendingGroups.Remove(groupId);continue;}
    // An inactive group only delays the next attempt. The loop still goes on to later groups in
    // this call.
    if(!_motion.TryGetValue(groupId,out var motion)||motion==null||!motion.GroupActive){
     _nextRearBalanceAt=Time.time+.6f;continue;
    }
    if(members.Any(member=>Live(member.Unit)&&(member.Unit==null||member.Unit.unitBlueprint==null
      ||!StockFormationWeapons.IsManagedBearer(member.Unit.unitBlueprint)))){
     _rearBalancePendingGroups.Remove(groupId);continue;}
    int survivors=members.Count(member=>!ConfirmedDead(member.Unit));
    // Members that are no longer live but not yet confirmed dead keep their deployment seat
    // reserved in the plan.
    var reservedCorpseSlots=new HashSet<int>(members.Where(member=>!Live(member.Unit)&&!ConfirmedDead(member.Unit))
      .Select(member=>member.DeploymentSlotId));

    var plannerSeats=new List<SarissaRearBalancePlanner.Seat>();
    // True when any seat with Row above 0 is held by a member of this group who is not confirmed
    // dead.
    bool hasRearRank=slots.Any(slot=>slot.Row>0&&slot.MemberKey>=0
      &&_byKey.TryGetValue(slot.MemberKey,out var owner)
      &&owner!=null&&owner.DeploymentGroupId==groupId&&owner.Unit!=null&&!ConfirmedDead(owner.Unit));
    // Occupants of row 0 become movable only when no such member remains and the group is not
    // engaged.
    bool canCloseCorpseCoverGap=survivors>0&&!hasRearRank;
    foreach(var slot in slots){
     bool movable=slot.MemberKey>=0&&_byKey.TryGetValue(slot.MemberKey,out var owner)
      &&owner!=null&&owner.DeploymentGroupId==groupId
      &&(slot.Row>0||(canCloseCorpseCoverGap&&!motion.Engaged))
      &&RearBalanceMovable(owner);
     bool reserved=reservedCorpseSlots.Contains(slot.Id);
     plannerSeats.Add(new SarissaRearBalancePlanner.Seat
      {Id=slot.Id,Row=slot.Row,Column=slot.Column,OwnerKey=slot.MemberKey,
       OwnerMovable=movable,Reserved=reserved});
    }
    // If TryPlan returns false, the loop moves to the next group. A true result with no move
    // either drops the group (holdForCorpse) or retries after 0.6 seconds.
    if(SarissaRearBalancePlanner.TryPlan(plannerSeats,survivors,out var move,out bool holdForCorpse)){
     if(move==null){
      if(holdForCorpse)_rearBalancePendingGroups.Remove(groupId);else _nextRearBalanceAt=Time.time+.6f;continue;}
     // Every id and the mover's eligibility are checked again before any ownership changes, so a
     // failed lookup leaves the seats untouched.
     if(!_slotById.TryGetValue(move.FromSeatId,out var fromSeat)||!_slotById.TryGetValue(move.ToSeatId,out var toSeat)
      ||!_byKey.TryGetValue(move.ActorKey,out var src)||src==null||src.DeploymentGroupId!=groupId
      ||!RearBalanceMovable(src)){_nextRearBalanceAt=Time.time+.6f;continue;}

     // The old seat is vacated before the new one is claimed. This keeps a single owner key per
     // soldier.
     fromSeat.MemberKey=-1;
     toSeat.MemberKey=src.Key;src.Slot=toSeat;src.SlotId=toSeat.Id;src.LastSlotId=toSeat.Id;
     src.MovementTargetSlotId=-1;src.HasSettledSlot=false;src.HasReachedAssignedSlot=false;
     src.AssignmentReassigned=true;src.AssignmentReassignedAt=Time.time;_nextRearBalanceAt=Time.time+.6f;
     _nextDynamicAssignmentAt=_nextRearBalanceAt;_lastRearBalanceGroupId=groupId;
     CasualtyRefillCatchup.Begin(src.Unit.GetInstanceID(),Time.time);
     // Returning after one move keeps the change to a single seat per interval.
     return;
    }
   }
  }
  /// <summary>
  /// Covers the standing, controllable, free-of-orders checks. It also requires no active
  /// locomotion activity (forward combat priority, live flank target, wrap, tangle lift, weapon
  /// reach target) and an expired startup reservation.
  /// </summary>
  static bool RearBalanceMovable(Member member){
   return member!=null&&Live(member.Unit)&&member.Unit.data!=null&&member.Unit.data.isGrounded
     &&member.Rig!=null&&member.Rig.IsValid&&!IsPossessed(member.Unit)&&!BattleOrders.HasManualOrder(member.Unit)
     &&!BattleOrders.IsBroken(member.Unit)&&!KnockedDown(member.Unit)
     &&!member.ForwardCombatPriority&&!Live(member.FlankTarget)&&member.WrapPhase==PhalanxRanks.WrapPhase.None
     &&!member.TangleLiftActive&&!HasNativeWeaponReachTarget(member.Unit)
     &&Time.time>=member.StartupSlotReservedUntil
     &&Time.time-member.AssignmentReassignedAt>=.6f;
  }
  /// <summary>
  /// A null unit counts as not confirmed dead. Either death flag is enough.
  /// </summary>
  static bool ConfirmedDead(Unit unit){return unit!=null&&(unit.dead||(unit.data!=null&&unit.data.Dead));}
  /// <summary>
  /// Runs at most every 0.16 seconds. It skips engaged groups and applies the plan of only the
  /// first group that yields one.
  /// </summary>
  void TryPlanDynamicAssignments(){
   if(_layout==null||Time.time<_nextDynamicAssignmentAt)return;
   _nextDynamicAssignmentAt=Time.time+DynamicAssignmentInterval;
   foreach(var pair in _layout.Slots.GroupBy(slot=>slot.GroupId)){
    if(!_motion.TryGetValue(pair.Key,out var motion)||motion==null)continue;
    if(motion.Engaged)continue;bool authorityActive=false,hasEmpty=false;
    _dynamicActors.Clear();_dynamicSlots.Clear();
    foreach(var slot in pair){
     // Every seat in the group is passed to the planner, owned or not.
     _dynamicSlots.Add(new DynamicFormationSlots.Slot{Id=slot.Id,Team=slot.Team,GroupId=slot.GroupId,Row=slot.Row,Column=slot.Column,OwnerKey=slot.MemberKey,Position=SlotWorld(slot)});
     if(slot.MemberKey<0)hasEmpty=true;
     if(slot.MemberKey>=0&&_byKey.TryGetValue(slot.MemberKey,out var m)&&m!=null){
      // Any seated member with a locomotion activity blocks planning for the whole group.
      bool hasLocomotionLease=m.ForwardCombatPriority||Live(m.FlankTarget)
        ||m.WrapPhase!=PhalanxRanks.WrapPhase.None||m.TangleLiftActive||HasNativeWeaponReachTarget(m.Unit);
      if(hasLocomotionLease)authorityActive=true;
      bool dynamicEligible=Live(m.Unit)&&m.Unit.data!=null&&m.Unit.data.isGrounded&&m.Rig!=null&&m.Rig.IsValid
        &&!IsPossessed(m.Unit)&&!BattleOrders.HasManualOrder(m.Unit)
        &&!BattleOrders.IsBroken(m.Unit)&&!KnockedDown(m.Unit)&&!hasLocomotionLease;
      // An occupant standing 0.45 or more from its seat counts as a gap, just as an unowned seat
      // does.
      if(FlatDistance(Position(m.Unit),SlotWorld(slot))>=.45f)hasEmpty=true;
      _dynamicActors.Add(new DynamicFormationSlots.Actor{Key=m.Key,Team=(int)m.Unit.Team,GroupId=slot.GroupId,SlotId=m.SlotId,PreferredSlotId=m.DeploymentSlotId,
       Position=Position(m.Unit),Eligible=dynamicEligible,CanMove=dynamicEligible,
       CanReassign=dynamicEligible&&Time.time-m.AssignmentReassignedAt>=.6f});}}
    // Unseated live members whose deployment seat is in this group join as actors with SlotId -1,
    // and they always count as a gap.
    foreach(var m in _members){
     if(m.Slot!=null||m.DeploymentGroupId!=pair.Key||m.DeploymentSlotId<0||!Live(m.Unit)
      ||m.Unit==null)continue;
     bool hasUnknownLocomotionLease=m.ForwardCombatPriority||Live(m.FlankTarget)
       ||m.WrapPhase!=PhalanxRanks.WrapPhase.None||m.TangleLiftActive||HasNativeWeaponReachTarget(m.Unit);
     if(hasUnknownLocomotionLease)authorityActive=true;
     bool restorable=m.Unit.data!=null&&m.Unit.data.isGrounded&&m.Rig!=null&&m.Rig.IsValid
       &&!IsPossessed(m.Unit)&&!BattleOrders.HasManualOrder(m.Unit)
       &&!BattleOrders.IsBroken(m.Unit)&&!KnockedDown(m.Unit)&&!hasUnknownLocomotionLease;
     _dynamicActors.Add(new DynamicFormationSlots.Actor{Key=m.Key,Team=(int)m.Unit.Team,GroupId=pair.Key,SlotId=-1,PreferredSlotId=m.DeploymentSlotId,
      Position=Position(m.Unit),Eligible=restorable,CanMove=restorable,
      CanReassign=restorable&&Time.time-m.AssignmentReassignedAt>=.6f});
     hasEmpty=true;
    }
    // Planning needs a gap, no blocking activity and at least two seats.
    if(authorityActive||!hasEmpty||_dynamicSlots.Count<2)continue;
    float reach=GetDynamicEdgeReach(_dynamicSlots);if(reach<=0f)continue;
    if(!DynamicFormationSlots.TryPlan(_dynamicActors,_dynamicSlots,reach,out var plan))continue;
    var changed=new HashSet<int>(plan.SlotByActorKey.Values);
    // Every seat that receives someone, or whose owner is moved by the plan, is cleared first. This
    // way a swap inside the plan cannot leave two owners on one seat, nor one owner on two seats.
    foreach(var slot in _dynamicSlots)if(changed.Contains(slot.Id)||plan.SlotByActorKey.ContainsKey(slot.OwnerKey))_slotById[slot.Id].MemberKey=-1;
    foreach(var pairA in plan.SlotByActorKey)
     if(_slotById.TryGetValue(pairA.Value,out var s)&&_byKey.TryGetValue(pairA.Key,out var m)){
       s.MemberKey=m.Key;m.Slot=s;m.SlotId=s.Id;m.LastSlotId=s.Id;
       m.MovementTargetSlotId=-1;m.HasSettledSlot=false;m.HasReachedAssignedSlot=false;m.AssignmentReassigned=true;m.AssignmentReassignedAt=Time.time;}
    // Returns after applying the first group that produced a plan. Groups with no plan let the
    // loop continue.
    return;
   }
  }
  /// <summary>
  /// Reach is the largest flat distance between row-adjacent or column-adjacent seats, plus 0.08.
  /// With neighbours 0.72 and 1.1 apart, the reach is 1.18.
  /// </summary>
  float GetDynamicEdgeReach(IList<DynamicFormationSlots.Slot>slots){
   float reach=0f;_dynamicCellSlots.Clear();
   foreach(var slot in slots)_dynamicCellSlots[DynamicCellKey(slot.Team,slot.GroupId,slot.Row,slot.Column)]=slot;
   foreach(var slot in slots){
    if(_dynamicCellSlots.TryGetValue(DynamicCellKey(slot.Team,slot.GroupId,slot.Row+1,slot.Column),out var other))
     reach=Mathf.Max(reach,FlatDistance(slot.Position,other.Position));
    if(_dynamicCellSlots.TryGetValue(DynamicCellKey(slot.Team,slot.GroupId,slot.Row,slot.Column+1),out other))
     reach=Mathf.Max(reach,FlatDistance(slot.Position,other.Position));
   }
   return reach+.08f;
  }
  /// <summary>
  /// Packs team (4 bits), group (28), row (16) and column (16) into a single key. Values wider than
  /// their field are masked, so they alias.
  /// </summary>
  static long DynamicCellKey(int team,int group,int row,int column){
   return ((long)(team&0xf)<<60)|((long)(group&0xfffffff)<<32)|((long)(row&0xffff)<<16)|(uint)(column&0xffff);
  }
  /// <summary>
  /// Takes its roster from BattleOrders when that is active, otherwise from every Unit in the
  /// scene. Members whose unit is gone, inactive or no longer sarissa are removed.
  /// </summary>
  void SyncRoster(){
   var roster=BattleOrders.Active?BattleOrders.Units:(IList<Unit>)FindObjectsOfType<Unit>();
   _roster=roster;
   var sarissa=roster.Where(u=>u!=null&&u.gameObject.activeInHierarchy&&SarissaRig.IsSarissa(u)).ToArray();
   var liveSet=new HashSet<Unit>(sarissa);
   foreach(var m in _members.ToArray()) if(m.Unit==null||!liveSet.Contains(m.Unit))Remove(m);
   // A fixed order (team, x, z, instance id) means new keys are handed out the same way for the
   // same spawn.
   foreach(var unit in sarissa.OrderBy(u=>(int)u.Team).ThenBy(u=>Position(u).x).ThenBy(u=>Position(u).z).ThenBy(u=>u.GetInstanceID()))
    if(_keys.ContainsKey(unit)){
      var m=System.Linq.Enumerable.First(_members,x=>x.Unit==unit);
      // Existing members only have their rig rebuilt when it is invalid. The old rig is disposed
      // first.
      if(m.Rig==null||!m.Rig.IsValid){if(m.Rig!=null)m.Rig.Dispose();SarissaRig.TryCreate(unit,out m.Rig);
      }
    }else{int id=_nextKey++;SarissaRig.TryCreate(unit,out var rig);
      // Deployment position and facing are recorded only when the unit is first seen.
      var m=new Member{Key=id,Unit=unit,Rig=rig,DeploymentPosition=Position(unit),DeploymentForward=Facing(unit)};
      _members.Add(m);_keys[unit]=id;_byKey[id]=m;ByUnit[unit]=m;if(unit.api!=null)ByApi[unit.api]=m;}
  }
  /// <summary>
  /// Builds the layout only once and needs at least two live, unpossessed members. Without an
  /// authoritative roster, it waits until the roster signature has stayed unchanged for
  /// InitialRosterStableSeconds of unscaled time.
  /// </summary>
  void CaptureWhenStable(){
   if(_layout!=null)return;if(!_hooksAvailable)return;
   var live=_members.Where(m=>Live(m.Unit)&&!IsPossessed(m.Unit)).OrderBy(m=>m.Key).ToList();
   if(live.Count<2)return;
   if(!HasAuthoritativeBattleRoster()){
    // Any change to the signature restarts the wait.
    var signature=BuildInitialRosterSignature(live);if(!string.Equals(signature,_signature,StringComparison.Ordinal)){
     _signature=signature;_stableAt=Time.unscaledTime;return;}
     if(_stableAt<0f){ _stableAt=Time.unscaledTime; return;}
     if(Time.unscaledTime-_stableAt<InitialRosterStableSeconds)return;
   }else if(!HasCompleteInitialRoster(live))return;
   // The recorded deployment positions are used, not current ones, so drift while waiting does not
   // move the seats.
   var rec=live.Select(m=>new FormationLayout.Member{Key=m.Key,Team=(int)m.Unit.Team,DeploymentGroup=BattleOrders.FormationId(m.Unit),
     Position=m.DeploymentPosition,Forward=m.DeploymentForward,Eligible=true,Alive=true}).ToList();
   if(rec.Count<2)return;
   _layout=FormationLayout.CreateDeployment(rec,ColumnSpacing,RankSpacing,RecruitmentRadius,GroupingBand,FacingCosine);
   ApplyLongFrontLayout(_layout);CacheSlots();
   // Register each slot at its computed startup seat.
   foreach(var slot in _layout.Slots){
    // Seated members get an 8-second startup reservation, which ReconcileLiveAssignments and
    // RearBalanceMovable both read.
    if(_byKey.TryGetValue(slot.MemberKey,out var m)){m.SlotId=slot.Id;m.DeploymentSlotId=slot.Id;m.DeploymentGroupId=slot.GroupId;m.DeploymentColumn=slot.Column;m.Slot=slot;m.StartupSlotReservedUntil=Time.time+StartupSlotReservationSeconds;}
    string ck=ColumnKey(slot.GroupId,slot.Column);
    var col=_columns.TryGetValue(ck,out var gotColumn)?gotColumn:_columns[ck]=new List<FormationLayout.Slot>();col.Add(slot);
    var grp=_groups.TryGetValue(slot.GroupId,out var gotGroup)?gotGroup:_groups[slot.GroupId]=new List<FormationLayout.Slot>();grp.Add(slot);}
   // Each column list is ordered by ascending Row.
   foreach(var col in _columns.Values)col.Sort((a,b)=>a.Row.CompareTo(b.Row));
   InitializeStartupGroupFrames(_groups.Keys);
   _lastLivingKeys.Clear();
   foreach(var m in _members)if(Live(m.Unit))_lastLivingKeys.Add(m.Key);
  }
 }
}
