/*
 * Keeps a roster of live units and, each physics step, decides per unit whether to hold its hips
 * with a joint. Update refreshes the roster from BattleOrders at a fixed unscaled rate, adding and
 * pruning Member records that are kept in both _members and _byUnit. FixedUpdate walks those
 * members, checks the release tests in GroundRelativeBalanceRules, probes the ground under the
 * hips, learns a standing hip height and then creates or moves a hidden kinematic anchor joined to
 * the hip by a ConfigurableJoint. Every path that drops support goes through ReleaseJoint, and
 * leaving a supported battle clears all state through ResetRuntime.
 */
using System.Collections.Generic;
using ArcherVolley;
using Landfall.TABS;
using UnityEngine;

namespace Testudo
{
    /// <summary>
    /// A single scene instance is expected, because Awake stores itself in the static _instance
    /// that the static accessors read.
    /// </summary>
    internal sealed class GroundRelativeBalanceController : MonoBehaviour
    {
        /// <summary>
        /// Compared against unscaled time, so roster refresh keeps its pace when the game is
        /// slowed.
        /// </summary>
        private const float RosterRefreshSeconds = 0.35f;
        /// <summary>
        /// Must stay below the 0.12 second staleness cutoff in FixedUpdate, or every unit would be
        /// released between probes.
        /// </summary>
        private const float GroundProbeInterval = 0.08f;
        /// <summary>
        /// The probe reaches 3 body scales down from an origin 0.12 body scales above the hip. For
        /// a body scale of 1.5, it starts 0.18 above the hip and reaches 4.5.
        /// </summary>
        private const float GroundProbeDistanceScale = 3f;
        private const float GroundProbeOriginScale = 0.12f;
        /// <summary>
        /// Hits whose normal.y is below this value are steeper than about 49 degrees and are
        /// ignored. JointAnchor also uses it as the floor of its slope divisor.
        /// </summary>
        private const float MaximumTerrainSlopeUpDot = 0.65f;
        /// <summary>
        /// Passed as the allowed rise, in body scales, above the learned hip height before support
        /// is dropped.
        /// </summary>
        private const float MaximumRiseScale = 0.2f;
        /// <summary>
        /// Acquisition needs the hip within this fraction of the learned height, so ±10%.
        /// </summary>
        private const float AcquireHeightBand = 0.1f;
        /// <summary>
        /// The vertical joint travel is the smaller of 20% of the hip height and 0.32 body scales.
        /// </summary>
        private const float VerticalLimitFraction = 0.2f;
        private const float VerticalLimitBodyScaleCap = 0.32f;
        /// <summary>
        /// Used as both the angularY and angularZ limit, in degrees, which are the tilt axes of the
        /// joint frame.
        /// </summary>
        private const float TiltLimitDegrees = 26f;
        private const float RecentDamageSeconds = 0.8f;
        /// <summary>
        /// Hip speed above 5 body scales per second counts as a hard impact. For a body scale of
        /// 1.5, that is 7.5.
        /// </summary>
        private const float MaximumHipSpeedScale = 5f;
        /// <summary>
        /// Compared against Rigidbody angular speed, which is in radians per second.
        /// </summary>
        private const float MaximumHipAngularSpeed = 10f;
        private const float MaximumUpwardTakeoffSpeedScale = 0.45f;
        /// <summary>
        /// For a body scale of 1.5, the hostile radius is 2.325.
        /// </summary>
        private const float HostileContactRadiusScale = 1.55f;
        /// <summary>
        /// A hip-to-head distance below the minimum leaves the rig unready, so it is measured again
        /// on the next roster refresh.
        /// </summary>
        private const float MinimumBodyScale = 0.2f;
        private const float MaximumBodyScale = 10f;

        private static GroundRelativeBalanceController _instance;
        /// <summary>
        /// This list is reused on every roster refresh so no new list is allocated.
        /// </summary>
        private readonly List<Unit> _rosterScratch = new List<Unit>();
        /// <summary>
        /// _members and _byUnit must always hold the same Member objects. Every add and removal
        /// updates both.
        /// </summary>
        private readonly List<Member> _members = new List<Member>();
        private readonly Dictionary<Unit, Member> _byUnit = new Dictionary<Unit, Member>();
        /// <summary>
        /// Holds the live units seen in the latest roster pass. Members whose unit is absent are
        /// pruned.
        /// </summary>
        private readonly HashSet<Unit> _seen = new HashSet<Unit>();
        /// <summary>
        /// A shared buffer for all probes. RaycastNonAlloc returns at most 48 hits and silently
        /// drops the rest.
        /// </summary>
        private static readonly RaycastHit[] GroundHits = new RaycastHit[48];
        private float _nextRosterRefresh;
        private bool _battleWasActive;
        private int _groundCapableUnitCount;
        private int _activeJointCount;

        internal static int TrackedUnitCount => _instance != null ? _instance._members.Count : 0;
        internal static int GroundCapableUnitCount => _instance != null ? _instance._groundCapableUnitCount : 0;
        internal static int ActiveJointCount => _instance != null ? _instance._activeJointCount : 0;

        /// <summary>
        /// Returns false with all outputs zeroed when there is no instance or the unit is not
        /// tracked. groundCapable needs both the rig and the locomotion flags.
        /// </summary>
        internal static bool TryGetSupportState(Unit unit, out bool groundCapable, out bool jointActive,
            out float healthyHipHeight, out float bodyScale)
        {
            groundCapable = false;
            jointActive = false;
            healthyHipHeight = 0f;
            bodyScale = 0f;
            if (_instance == null || unit == null || !_instance._byUnit.TryGetValue(unit, out var member)) return false;
            groundCapable = member.GroundLocomotionCapable && member.RigCapabilityReady;
            jointActive = member.Joint != null;
            healthyHipHeight = member.HealthyHipHeight;
            bodyScale = member.BodyScale;
            return true;
        }

        private void Awake() => _instance = this;

        /// <summary>
        /// Resets once after a battle ends, then only re-runs if members reappear. Roster refreshes
        /// are throttled to RosterRefreshSeconds.
        /// </summary>
        private void Update()
        {
            if (!BattleOrders.IsSupportedBattle || !BattleOrders.Active)
            {
                if (_battleWasActive || _members.Count > 0) ResetRuntime();
                return;
            }
            _battleWasActive = true;
            if (Time.unscaledTime < _nextRosterRefresh) return;
            _nextRosterRefresh = Time.unscaledTime + RosterRefreshSeconds;
            RefreshRoster();
        }

        /// <summary>
        /// Runs the per-member support logic every physics step. It also counts the active joints
        /// that ActiveJointCount reports.
        /// </summary>
        private void FixedUpdate()
        {
            if (!BattleOrders.IsSupportedBattle || !BattleOrders.Active)
            {
                if (_members.Count > 0) ResetRuntime();
                return;
            }
            // Nothing happens while time is paused. Existing joints stay in place.
            if (Time.timeScale <= 0f) return;
            int activeCount = 0;
            for (int index = 0; index < _members.Count; index++)
            {
                var member = _members[index];
                if (!CanUseMember(member))
                {
                    ReleaseJoint(member);
                    member.GroundValid = false;
                    continue;
                }
                var unit = member.Unit; var data = unit.data;
                // LastHealth of -1 means there is no baseline yet. Any drop larger than 0.001
                // since the last step stamps the damage time.
                if (member.LastHealth >= 0f && data.health < member.LastHealth - 0.001f)
                    member.DamagedAt = Time.time;
                member.LastHealth = data.health;
                // A hit at time 10.0 keeps support released until 10.8.
                bool recentlyDamaged = member.DamagedAt >= 0f && Time.time - member.DamagedAt < RecentDamageSeconds;
                bool highImpulse = member.Hip.velocity.magnitude > member.BodyScale * MaximumHipSpeedScale ||
                                   member.Hip.angularVelocity.magnitude > MaximumHipAngularSpeed;
                // This detects a jump started by the game itself: the unit is off the ground and
                // rising faster than 0.45 body scales per second, which is 0.675 for a body scale
                // of 1.5.
                bool authoredTakeoff = !data.isGrounded &&
                                       Vector3.Dot(member.Hip.velocity, Vector3.up) >
                                       member.BodyScale * MaximumUpwardTakeoffSpeedScale;

                bool safeOrder = !BattleOrders.HasManualOrder(unit) && !IsPossessed(unit) && !BattleOrders.IsBroken(unit) &&
                                 data.ragdollControl > 0.5f;
                bool nearHostile = HasNearbyHostile(member);
                // battleActive is passed as true because it was checked above. unsupportedGround
                // is false here because the ground is tested separately below.
                if (GroundRelativeBalanceRules.ShouldRelease(true, IsAlive(unit),
                        member.GroundLocomotionCapable && member.RigCapabilityReady, safeOrder, nearHostile, recentlyDamaged,
                        data.fallTime > 0f || data.Dead, highImpulse, false, authoredTakeoff))
                {
                    ReleaseJoint(member);
                    member.GroundValid = false;
                    continue;
                }

                // GroundSampleAt of -1 forces an immediate first probe. After that, the ground is
                // probed at most every GroundProbeInterval.
                if (member.GroundSampleAt < 0f || Time.time >= member.GroundSampleAt + GroundProbeInterval)
                    SampleGround(member);
                // Never reuse a stale probe result. If a route step or temporary slab drops
                // beneath a unit, release first and let the next immediate probe restore support.
                if (!member.GroundValid ||
                    Time.time - member.GroundSampleAt > 0.12f)
                {
                    ReleaseJoint(member);
                    continue;
                }
                // Height and speed are measured along the ground normal, not world up, so slopes
                // do not change the learned height. A hip 1.2 above a point with an up normal
                // gives currentHeight 1.2.
                float currentHeight = Vector3.Dot(member.Hip.position - member.GroundPoint, member.GroundNormal);
                float verticalVelocity = Vector3.Dot(member.Hip.velocity, member.GroundNormal);
                float alignment = Vector3.Dot(member.Hip.transform.up, member.GroundNormal);
                float torsoUp = Vector3.Dot(member.Torso.up, member.GroundNormal);
                // Tests that the hip and torso are upright relative to the ground.
                bool upright = alignment >= 0.9f && torsoUp >= 0.82f;
                // A crouching hoplite neither learns nor refines the standing height, so a crouch
                // cannot lower it.
                bool crouching = member.IsHoplite && HopliteCrouchPose.IsCrouchRequested(unit);
                // First learning needs a grounded, upright unit moving vertically at no more than
                // 0.75 body scales per second. Its height must also lie between 0.25 and 2.2 body
                // scales, which is 0.375 to 3.3 for a body scale of 1.5.
                if (!crouching && member.HealthyHipHeight <= 0f)
                {
                    if (data.isGrounded && upright &&
                        Mathf.Abs(verticalVelocity) <= member.BodyScale * 0.75f &&
                        currentHeight >= member.BodyScale * 0.25f && currentHeight <= member.BodyScale * 2.2f)
                        member.HealthyHipHeight = currentHeight;
                }
                else if (!crouching && upright && data.isGrounded &&
                         Mathf.Abs(verticalVelocity) < member.BodyScale * 0.2f &&
                         currentHeight > member.HealthyHipHeight * 0.9f &&
                         currentHeight < member.HealthyHipHeight * 1.1f)
                {
                    member.HealthyHipHeight = Mathf.Lerp(member.HealthyHipHeight, currentHeight,
                        Time.fixedDeltaTime * 0.06f);
                }
                // While HealthyHipHeight is still 0, this test fails, so units without a learned
                // height are released every step.
                if (!GroundRelativeBalanceRules.IsWithinSupportedHeight(currentHeight,
                        member.HealthyHipHeight, member.BodyScale, MaximumRiseScale))
                {
                    ReleaseJoint(member);
                    member.GroundValid = false;
                    continue;
                }
                // A joint is only created when none exists. isGrounded is passed as
                // standingHeight. For a learned height of 1.0, the hip must be within 0.9 to 1.1.
                if (member.Joint == null &&
                    (!GroundRelativeBalanceRules.CanAcquire(upright, data.isGrounded,
                         Mathf.Abs(currentHeight - member.HealthyHipHeight), member.HealthyHipHeight,
                         AcquireHeightBand, verticalVelocity, member.BodyScale, 0.75f) ||
                     !CreateJoint(member)))
                    continue;
                // The anchor is moved on every step a joint exists, including the step it was
                // created.
                UpdateJointFrame(member);
                if (member.Joint != null) activeCount++;
            }
            _activeJointCount = activeCount;
        }

        /// <summary>
        /// Prunes members whose unit is missing, dead or destroyed. It also recounts the red and
        /// blue ground-capable units.
        /// </summary>
        private void RefreshRoster()
        {
            _rosterScratch.Clear();
            BattleOrders.CopyUnits(_rosterScratch);
            _seen.Clear();
            _groundCapableUnitCount = 0;
            for (int unitIndex = 0; unitIndex < _rosterScratch.Count; unitIndex++)
            {
                var unit = _rosterScratch[unitIndex];
                // Dead units are left out of _seen, so their members are removed below.
                if (!IsAlive(unit)) continue;
                _seen.Add(unit);
                if (!_byUnit.TryGetValue(unit, out var member))
                {
                    member = new Member { Unit = unit };
                    _byUnit.Add(unit, member);
                    _members.Add(member);
                }
                // Rig measurement is retried on each refresh until it succeeds, then it is cached
                // for good.
                if (!member.RigCapabilityReady) CacheRigCapability(member);
                if ((unit.Team == Team.Red || unit.Team == Team.Blue) &&
                    member.GroundLocomotionCapable && member.RigCapabilityReady) _groundCapableUnitCount++;
            }
            // Iterates backwards so RemoveAt does not shift indices that are still to be visited.
            for (int memberIndex = _members.Count - 1; memberIndex >= 0; memberIndex--)
            {
                var member = _members[memberIndex];
                if (member.Unit == null || !_seen.Contains(member.Unit))
                {
                    ReleaseJoint(member);
                    if (member.Unit != null) _byUnit.Remove(member.Unit);
                    _members.RemoveAt(memberIndex);
                }
            }
        }

        private static bool IsAlive(Unit unit)
        {
            return unit != null && unit.gameObject != null && unit.gameObject.activeInHierarchy &&
                   !unit.dead && unit.data != null && !unit.data.Dead;
        }

        private static bool IsPossessed(Unit unit)
        {
            return unit != null && (unit.IsRemotelyControlled || (unit.api != null && unit.api.IsPossessed));
        }

        /// <summary>
        /// Requires a non-kinematic hip plus a torso and head. Any mount, rider flag or non-ground
        /// unit excludes the member.
        /// </summary>
        private static bool CanUseMember(Member member)
        {
            if (member == null || member.Unit == null) return false;
            var unit = member.Unit;
            bool combatTeam = unit.Team == Team.Red || unit.Team == Team.Blue;
            bool rigReady = member.RigCapabilityReady && member.GroundLocomotionCapable && member.Hip != null &&
                            !member.Hip.isKinematic && member.Torso != null && member.Head != null;
            bool airOrRideMovement = !member.GroundLocomotionCapable || unit.IsRider || unit.IsRiderWithLinkedMount ||
                                     member.IsMounted ||
                                     (member.MountComponent != null && member.MountComponent.IsMounted);
            return GroundRelativeBalanceRules.CanTrackUnit(BattleOrders.Active, IsAlive(unit), combatTeam,
                rigReady, airOrRideMovement);
        }

        /// <summary>
        /// RigCapabilityReady is set only after the hip, torso and head are found and the
        /// hip-to-head distance reaches MinimumBodyScale. Earlier returns leave it false so the
        /// next refresh retries. The health baseline is also taken here.
        /// </summary>
        private static void CacheRigCapability(Member member)
        {
            var unit = member == null ? null : member.Unit;
            if (unit == null || unit.data == null) return;
            member.IsHoplite = ShieldRig.IsHoplite(unit);
            var data = unit.data;
            member.Hip = data.hip != null ? data.hip : (unit.Hip != null ? unit.Hip.GetComponent<Rigidbody>() : null);
            member.Torso = data.torso;
            member.Head = data.head;
            if (member.Hip == null || member.Torso == null || member.Head == null) return;
            float measuredScale = Vector3.Distance(member.Hip.position, member.Head.position);
            if (measuredScale < MinimumBodyScale) return;
            member.BodyScale = Mathf.Clamp(measuredScale, MinimumBodyScale, MaximumBodyScale);
            member.LastHealth = data.health;
            member.RigCapabilityReady = true;
            // The child search includes inactive objects, so a disabled Mount still marks the unit
            // as mounted.
            member.MountComponent = unit.GetComponent<Mount>() ?? unit.GetComponentInChildren<Mount>(true);
            member.IsMounted = member.MountComponent != null;
            member.GroundLocomotionCapable = !HasRiderOrMount(unit, member.IsMounted) && HasGroundedMovementCapability(unit);
        }

        /// <summary>
        /// A null unit counts as ridden, so it is never treated as ground-capable.
        /// </summary>
        private static bool HasRiderOrMount(Unit unit, bool hasMountComponent)
        {
            return unit == null || unit.IsRider || unit.IsRiderWithLinkedMount || hasMountComponent ||
                   (unit.unitBlueprint != null && (unit.unitBlueprint.Mount != null ||
                    (unit.unitBlueprint.UnitRiders != null && unit.unitBlueprint.UnitRiders.Length > 0)));
        }

        private static bool HasGroundedMovementCapability(Unit unit)
        {
            if (unit == null || unit.unitBlueprint == null || unit.data == null) return false;
            if (unit.unitType != Unit.UnitType.GroundUnit) return false;
            var data = unit.data;
            return data.hip != null && !data.hip.isKinematic && data.mainRig != null && !data.mainRig.isKinematic &&
                   data.torso != null && data.head != null;
        }

        /// <summary>
        /// Keeps the nearest hit on a collider without a rigidbody whose normal.y is at least the
        /// slope limit, across all layers, ignoring triggers. The time is stamped even when nothing
        /// is found, so a miss counts as a fresh invalid result, not a stale one. A miss leaves the
        /// point at zero and the normal up.
        /// </summary>
        private static void SampleGround(Member member)
        {
            int hitCount = Physics.RaycastNonAlloc(member.Hip.position + Vector3.up * (member.BodyScale * GroundProbeOriginScale),
                Vector3.down, GroundHits, member.BodyScale * GroundProbeDistanceScale, ~0, QueryTriggerInteraction.Ignore);
            float bestDistance = float.PositiveInfinity;
            Vector3 bestPoint = Vector3.zero;
            Vector3 bestNormal = Vector3.up;
            for (int index = 0; index < hitCount; index++)
            {
                var hit = GroundHits[index];
                if (hit.collider == null || hit.rigidbody != null || hit.normal.y < MaximumTerrainSlopeUpDot ||
                    hit.distance >= bestDistance) continue;
                bestDistance = hit.distance;
                bestPoint = hit.point;
                bestNormal = hit.normal;
            }
            member.GroundSampleAt = Time.time;
            member.GroundValid = !float.IsInfinity(bestDistance);
            member.GroundPoint = bestPoint;
            member.GroundNormal = bestNormal;
        }

        /// <summary>
        /// Only the unit's current target is checked, not every nearby enemy. Squared distances are
        /// compared, so no square root is taken.
        /// </summary>
        private static bool HasNearbyHostile(Member member)
        {
            var data = member.Unit == null || member.Unit.data == null ? null : member.Unit.data.targetData;
            var target = data == null ? null : data.unit;
            if (target == null || !IsAlive(target) || target.Team == member.Unit.Team) return false;
            float radius = member.BodyScale * HostileContactRadiusScale;
            return (Position(target) - member.Hip.position).sqrMagnitude <= radius * radius;
        }

        private static Vector3 Position(Unit unit)
        {
            return unit == null ? Vector3.zero : unit.Hip != null ? unit.Hip.position : unit.transform.position;
        }

        /// <summary>
        /// The forward direction is flattened onto the horizontal plane. If it is nearly vertical,
        /// world forward is used instead.
        /// </summary>
        private static Vector3 JointHeading(Unit unit)
        {
            var forward = unit == null || unit.data == null ? null : unit.data.characterForwardObject;
            var heading = Vector3.ProjectOnPlane(forward == null ? (unit == null ? Vector3.forward : unit.transform.forward)
                                                                 : forward.forward, Vector3.up).normalized;
            return heading.sqrMagnitude >= 0.001f ? heading : Vector3.forward;
        }

        /// <summary>
        /// With forward set to the heading and up set to the horizontal side vector, the host's
        /// local x axis ends up pointing along world up. That axis is the joint's primary axis.
        /// </summary>
        private static Quaternion JointRotation(Unit unit)
        {
            var heading = JointHeading(unit);
            var side = Vector3.Cross(heading, Vector3.up).normalized;
            return Quaternion.LookRotation(heading, side.sqrMagnitude >= 0.001f ? side : Vector3.left);
        }

        private static Vector3 JointAnchor(Member member)
        {
            // Keep the point sampled at the hip projection under the slope instead of
            // dropping it to its vertical floor. A sloped hip must remain above terrain.
            float highestNormalY = Mathf.Max(MaximumTerrainSlopeUpDot, Vector3.Dot(member.GroundNormal, Vector3.up));
            // On a slope with normal.y of 0.8 and a learned height of 1.0, the anchor sits 1.25
            // above the ground point. Steeper slopes stop growing at the 0.65 floor, about 1.54
            // times the height.
            return member.GroundPoint + Vector3.up * (member.HealthyHipHeight / highestNormalY);
        }

        /// <summary>
        /// Builds a hidden kinematic anchor at the target point. connectedAnchor is that same point
        /// in hip space, so the joint starts with zero offset. Only vertical travel along the
        /// world-up primary axis and tilt are bounded. Twist about up, which is yaw, and horizontal
        /// motion stay free. It always returns true here.
        /// </summary>
        private static bool CreateJoint(Member member)
        {
            var anchor = JointAnchor(member);
            var host = new GameObject("Formation Mod Ground Balance Joint") { hideFlags = HideFlags.HideInHierarchy };
            host.transform.SetPositionAndRotation(anchor, JointRotation(member.Unit));
            var kinematicBody = host.AddComponent<Rigidbody>();
            kinematicBody.isKinematic = true;
            kinematicBody.useGravity = false;
            kinematicBody.detectCollisions = false;
            // Keep the target unsmoothed.
            kinematicBody.interpolation = RigidbodyInterpolation.None;
            var joint = host.AddComponent<ConfigurableJoint>();
            joint.connectedBody = member.Hip;
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = Vector3.zero;
            joint.connectedAnchor = member.Hip.transform.InverseTransformPoint(anchor);
            var heading = JointHeading(member.Unit);
            joint.axis = host.transform.InverseTransformDirection(Vector3.up).normalized;
            joint.secondaryAxis = host.transform.InverseTransformDirection(heading).normalized;
            joint.enableCollision = false;
            joint.enablePreprocessing = true;
            joint.projectionMode = JointProjectionMode.None;
            joint.xMotion = ConfigurableJointMotion.Limited;
            joint.yMotion = ConfigurableJointMotion.Free;
            joint.zMotion = ConfigurableJointMotion.Free;
            joint.angularXMotion = ConfigurableJointMotion.Free;
            // Preserve the game's own yaw permission. Vertical and ordinary tilt are
            // the only native self-balance freedoms restricted by this support joint.
            joint.angularYMotion = ConfigurableJointMotion.Limited;
            joint.angularZMotion = ConfigurableJointMotion.Limited;
            // For a learned height of 1.0 and a body scale of 1.5, the limit is min(0.2, 0.48) =
            // 0.2 either side of the anchor.
            var linear = joint.linearLimit;
            linear.limit = GroundRelativeBalanceRules.VerticalTravelLimit(member.HealthyHipHeight, member.BodyScale,
                VerticalLimitFraction, VerticalLimitBodyScaleCap);
            joint.linearLimit = linear;
            var angular = joint.angularYLimit;
            angular.limit = TiltLimitDegrees;
            joint.angularYLimit = angular;
            angular = joint.angularZLimit;
            angular.limit = TiltLimitDegrees;
            joint.angularZLimit = angular;
            // Contain native self-balance corrections; do not add an elastic antagonist.
            var spring = joint.linearLimitSpring;
            // With zero spring and damper, the linear limit acts as a hard stop, not an elastic
            // pull.
            spring.spring = 0f;
            spring.damper = 0f;
            joint.linearLimitSpring = spring;
            member.JointHost = host;
            member.JointBody = kinematicBody;
            member.Joint = joint;
            member.JointActiveAt = Time.fixedTime;
            return true;
        }

        /// <summary>
        /// Only the position follows the ground. The host's rotation, and so the yaw-free axis,
        /// stays as it was at creation.
        /// </summary>
        private static void UpdateJointFrame(Member member)
        {
            if (member.JointBody == null || member.Joint == null) return;
            member.JointBody.MovePosition(JointAnchor(member));
        }

        /// <summary>
        /// This works on members without a joint too. Clearing the connected body detaches the hip
        /// at once, because Unity's Destroy only takes effect at the end of the frame.
        /// </summary>
        private static void ReleaseJoint(Member member)
        {
            if (member == null) return;
            var joint = member.Joint;
            if (joint != null)
            {
                // Free every axis before detaching so no constraint acts on the hips.
                joint.xMotion = ConfigurableJointMotion.Free;
                joint.yMotion = ConfigurableJointMotion.Free;
                joint.zMotion = ConfigurableJointMotion.Free;
                joint.angularXMotion = ConfigurableJointMotion.Free;
                joint.angularYMotion = ConfigurableJointMotion.Free;
                joint.angularZMotion = ConfigurableJointMotion.Free;
                joint.connectedBody = null;
            }
            var host = member.JointHost;
            member.Joint = null;
            member.JointBody = null;
            member.JointHost = null;
            member.JointActiveAt = -1f;
            if (host != null) Destroy(host);
        }

        /// <summary>
        /// Releases all joints before clearing the collections, so no anchor objects outlive their
        /// members.
        /// </summary>
        private void ResetRuntime()
        {
            for (int index = 0; index < _members.Count; index++) ReleaseJoint(_members[index]);
            _members.Clear();
            _byUnit.Clear();
            _seen.Clear();
            _rosterScratch.Clear();
            _groundCapableUnitCount = 0;
            _activeJointCount = 0;
            _nextRosterRefresh = 0f;
            _battleWasActive = false;
        }

        /// <summary>
        /// Does nothing when no controller exists. The reason string is not read.
        /// </summary>
        internal static void Reset(string reason) { if (_instance != null) _instance.ResetRuntime(); }

        /// <summary>
        /// Field values of -1 mean that a sample, damage stamp, health baseline or activation time
        /// has not yet been taken.
        /// </summary>
        private sealed class Member
        {
            internal Unit Unit; internal Rigidbody Hip; internal Transform Torso; internal Transform Head;
            internal float BodyScale; internal float HealthyHipHeight; internal Vector3 GroundPoint;
            internal bool GroundValid; internal bool RigCapabilityReady; internal bool GroundLocomotionCapable; internal bool IsHoplite; internal bool IsMounted; internal Mount MountComponent;
            internal GameObject JointHost; internal Rigidbody JointBody; internal ConfigurableJoint Joint;
            internal float LastHealth = -1f; internal float DamagedAt = -1f; internal float GroundSampleAt = -1f;
            internal Vector3 GroundNormal = Vector3.up; internal float JointActiveAt = -1f;
        }
    }
}
