/*
 * Drives a unit's held shield into coordinated poses by putting prefixes on the three
 * holding-handler calls (AddForce, AddTorque, AddTorqueUp). The prefixes rewrite the position,
 * forward and up targets for any PID data instance that has a rig registered in ActiveRigs. The
 * TryCreate factories build one rig per equipped shield and lease it through CanonicalRigs, keyed
 * by the holdable's PID data. Sample runs every fixed step to check the rig is still valid and to
 * decide whether it should stay registered. Callers request a pose (Native, Carry, Upright,
 * Overhead, Aimed) with a blend time, and the transition progress blends from the previous pose's
 * targets to the new ones. Separate per-tick passes push the shield, arm, hand and head with
 * springs, override neck, shoulder and grip joints, and roll the Hoplite plate pivot, always
 * saving native settings first and restoring them when the override ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Testudo;

/// <summary>
/// Disposal works as a shared lease. The constructor starts with one lease, AcquireLease adds one
/// for each repeat request on the same unit and holdable, and Dispose retires the rig only when the
/// last lease is released. Retire runs once: it restores every joint, collision, holding multiplier
/// and plate pivot the rig changed, then removes the rig from both lookup tables and the live list.
/// </summary>
public sealed class ShieldRig : IDisposable
{
    /// <summary>
    /// Identifiers compared with Entity.GUID to recognise specific stock blueprints and items. The
    /// unit predicates reject mod and custom blueprints before comparing, so a copied blueprint
    /// carrying the same identifier never qualifies.
    /// </summary>
    private static readonly DatabaseID ShieldRomanGuid = new(-1, 785838501);
    private static readonly DatabaseID AncientTowerShieldItemGuid = new(-1, 237261978);
    private static readonly DatabaseID HopliteGuid = new(-1, 1482997760);
    private static readonly DatabaseID VikingBrawlerGuid = new(-1, 614552816);
    private static readonly DatabaseID MedievalKnightGuid = new(-1, 1186604180);
    private static readonly DatabaseID MedievalKnightShieldItemGuid = new(-1, 1567269846);

    /// <summary>
    /// Rigs allowed to rewrite holding targets, keyed by the PID data instance each hooked holding
    /// call receives first. Register adds an entry only when no other rig holds the key, and
    /// Unregister removes only its own entry. The table holds its keys weakly, so an entry
    /// disappears with its PID object.
    /// </summary>
    private static readonly ConditionalWeakTable<PidDataInstance, ShieldRig> ActiveRigs = new();
    /// <summary>
    /// Holds one rig per PID instance for the rig's whole life, whether registered or not.
    /// TryCreateForWeapon checks here first: it leases the existing rig for the same unit and
    /// holdable, or retires a rig left on the PID by another owner before building a new one.
    /// </summary>
    private static readonly ConditionalWeakTable<PidDataInstance, ShieldRig> CanonicalRigs = new();
    /// <summary>
    /// Strong list of every constructed rig that has not been retired. The per-tick roster passes
    /// walk it front to back, and DisposeAll walks it backwards because Retire removes entries
    /// while it runs.
    /// </summary>
    private static readonly List<ShieldRig> LiveRigs = new();
    /// <summary>
    /// Private members reached by reflection. Each may come back null when the member is absent,
    /// and every reader checks for null and then treats the test as failed. TwoHandedField is read
    /// as a bool in IsShieldRoman.
    /// </summary>
    private static readonly FieldInfo TwoHandedField = AccessTools.Field(typeof(UnitBlueprint), "holdinigWithTwoHands");
    private static readonly FieldInfo WeaponHoldableField = AccessTools.Field(typeof(Weapon), "holdable");
    private static readonly FieldInfo HoldingLeftHandJointField = AccessTools.Field(typeof(HoldingHandler), "leftHandJoint");
    private static readonly FieldInfo HoldableRigField = AccessTools.Field(typeof(Holdable), "rig");
    private static readonly FieldInfo HoldablePidField = AccessTools.Field(typeof(Holdable), "pidData");
    /// <summary>
    /// Compiled accessor for the weapon's private holdable field, used in place of the slower
    /// reflective GetValue. It is null when the field is missing or FieldRefAccess throws, and
    /// every check then falls back to WeaponHoldableField.
    /// </summary>
    private static readonly AccessTools.FieldRef<Weapon, Holdable?>? WeaponHoldableRef = CreateWeaponHoldableRef();
    /// <summary>
    /// Fixed time of the last roster pass for each static fixed update; a second call at the same
    /// fixedTime is skipped. Building a rig or calling DisposeAll resets both stamps to negative
    /// infinity, so the next call runs even within the same tick.
    /// </summary>
    private static float _lastNotchRosterFixedTime = float.NegativeInfinity;
    private static float _lastPoseAssistRosterFixedTime = float.NegativeInfinity;
    /// <summary>
    /// Grace period after leaving the ground. IsRecoveringFromUngrounded stays true for 0.35 s
    /// after the last grounded Sample, so a 0.3 s hop keeps the rig eligible while a longer
    /// airborne spell releases it. MaximumFallingTime separately caps the game's own fall timer at
    /// 0.75 s.
    /// </summary>
    private const float UngroundedRecoverySeconds = 0.35f;
    private const float MaximumFallingTime = 0.75f;
    /// <summary>
    /// Overhead gap rules. A ray hit must be at least OverheadHeadClearance above the crown to
    /// count as coverage, and overhead root targets add OverheadClearanceReserve on top. In
    /// CalculateOverheadRootPosition a collider half extent of 0.05 lifts the target 0.045 + 0.305
    /// + 0.05 = 0.40 above the crown point.
    /// </summary>
    private const float OverheadHeadClearance = 0.045f;
    private const float OverheadClearanceReserve = 0.305f;
    // The four-row Hoplite testudo roof has four rigid steel plates sharing one
    // clamped root. Their stock stack must stand proud of every collider found
    // on the head instead of touching the steel helmet crown.
    private const float HopliteTestudoAdditionalOverheadReserve = 0.22f;
    /// <summary>
    /// Hysteresis for IsMeasuredOverhead. After a real coverage sample the shield still counts as
    /// overhead for up to 0.25 s, as long as its hit height stays no more than 0.10 below the
    /// required crown clearance.
    /// </summary>
    private const float OverheadWobbleTolerance = 0.10f;
    private const float OverheadWobbleGraceSeconds = 0.25f;
    /// <summary>
    /// Offsets read by CalculatePosePositionOffset and the ranked overhead target; the pose variant
    /// bits choose which sign and which lift apply.
    /// </summary>
    private const float OverheadForwardOffset = 0.10f;
    private const float UprightLift = 0.46f;
    private const float ColumnForeAftOffset = 0.13f;
    private const float OverheadRowForeAftOffset = 0.05f;
    private const float OverheadColumnLift = 0.25f;
    /// <summary>
    /// Spring, damping and acceleration caps for the shield body in ApplyOverheadCorrection when
    /// the human raised state is off. Rotation values act on radians of error and position values
    /// on metres.
    /// </summary>
    private const float OverheadPositionSpring = 84f;
    private const float OverheadPositionDamping = 26f;
    private const float MaximumPositionAcceleration = 100f;
    private const float OverheadRotationSpring = 64f;
    private const float OverheadRotationDamping = 24f;
    private const float MaximumRotationAcceleration = 220f;
    /// <summary>
    /// Gain passed to ShieldCohesionMath.ApplyHoldingGain for the PID holding force and torque
    /// multipliers when the rig boosts holding strength.
    /// </summary>
    private const float HoldingStrengthGain = 1.25f;
    /// <summary>
    /// Minimum head-top clearance as a fraction of the head's vertical scale; it applies when the
    /// head colliders reach less far above the pivot than this.
    /// </summary>
    private const float HopliteFallbackHeadTopScale = 0.14f;
    /// <summary>
    /// Elbow assist gains. ApplyHumanElbowAssist uses the raised set for raised projectile cover,
    /// testudo or roof overhead, and the ranked Hoplite wall, and the human set otherwise. The
    /// raised set also drives the elbow hinge.
    /// </summary>
    private const float HumanElbowAssistSpring = 12f;
    private const float HumanElbowAssistDamping = 2.5f;
    private const float HumanElbowAssistMaximum = 10f;
    private const float RaisedElbowAssistSpring = 64f;
    private const float RaisedElbowAssistDamping = 12f;
    private const float RaisedElbowAssistMaximum = 60f;
    /// <summary>
    /// Hand pull gains for ApplyHumanHandAssist, chosen by the same raised test. The maxima cap the
    /// acceleration before it is multiplied by the hand's mass.
    /// </summary>
    private const float HumanHandAssistSpring = 16f;
    private const float HumanHandAssistDamping = 5f;
    private const float HumanHandAssistMaximum = 10f;
    private const float RaisedHandAssistSpring = 100f;
    private const float RaisedHandAssistDamping = 18f;
    private const float RaisedHandAssistMaximum = 80f;
    /// <summary>
    /// Shield body gains used in ApplyOverheadCorrection while a human raised pose or the human
    /// wall collision state is active. They are stiffer than the overhead set.
    /// </summary>
    private const float RaisedHumanPositionSpring = 140f;
    private const float RaisedHumanPositionDamping = 34f;
    private const float RaisedHumanPositionMaximum = 190f;
    private const float RaisedHumanRotationSpring = 86f;
    private const float RaisedHumanRotationDamping = 28f;
    private const float RaisedHumanRotationMaximum = 300f;
    /// <summary>
    /// Arm reach the calibration data was measured against. TryGetHumanPoseWorldTargets divides the
    /// live reach by it and clamps the ratio to 0.85–1.15, so a live reach of 0.80 scales the
    /// targets by about 1.09.
    /// </summary>
    private const float HumanReferenceArmReach = 0.735f;
    /// <summary>
    /// Face elevation range, in degrees, passed to SourceDirectedRaisedProjectileDirection when
    /// raised projectile cover builds its rotation.
    /// </summary>
    private const float RaisedProjectileMinFaceElevation = 55f;
    private const float RaisedProjectileMaxFaceElevation = 70f;
    /// <summary>
    /// Upper bound passed to RequiredPlaneClearanceOffset; it limits how far the measured head gap
    /// may push a raised plate along its face normal.
    /// </summary>
    private const float RaisedGuardMaxTrackingLift = 0.38f;
    private const float RaisedGuardHeadClearance = 0.10f;
    /// <summary>
    /// Caps the planar formation-centre offset in GetFormationCenterOffset and weights the slot
    /// offset in CalculateRankTwoFinalForwardOffset.
    /// </summary>
    private const float DefaultHopliteWallTargetDrop = 0.20f;
    private const float DefaultHopliteRearRankLift = 0.14f;
    /// <summary>
    /// Head pitch brace gains for ApplyHopliteHeadPitchCorrection. The roll correction uses 65% of
    /// this spring, the same damping and its own ±52 cap.
    /// </summary>
    private const float HeadBraceSpring = 44f;
    private const float HeadBraceDamping = 8f;
    private const float HeadBraceMaximum = 80f;
    /// <summary>
    /// Minimums the neck drive is raised to while SetRaisedNeckJointOverride is active. Stronger
    /// native values are kept, and each x limit is narrowed to at most 15 degrees.
    /// </summary>
    private const float RaisedNeckDriveSpring = 65f;
    private const float RaisedNeckDriveDamping = 10f;
    private const float RaisedNeckDriveMaximum = 80f;
    private const float RaisedNeckLimitDegrees = 15f;
    /// <summary>
    /// Range toward which ShieldGeometryMath.ExpandAngularLimit widens each grip joint limit while
    /// the raised grip override is active.
    /// </summary>
    private const float RaisedGripJointLimitDegrees = 100f;
    /// <summary>
    /// Notch roll throttling. Idle updates run at most once per 1/15 s phase bucket, and a pivot
    /// write is skipped when it would move less than 0.5 degrees and less than 2 mm (0.000004 is
    /// 0.002 squared).
    /// </summary>
    private const float HopliteNotchIdleUpdateInterval = 1f / 15f;
    private const float HopliteNotchRotationWriteThreshold = 0.5f;
    private const float HopliteNotchPositionWriteThresholdSquared = 0.000004f;
    /// <summary>
    /// Steady-wall coalescing. Within 1/30 s of the last pivot write, changes of up to 1.75 degrees
    /// and 8 mm (0.000064 is 0.008 squared) are held back.
    /// </summary>
    private const float HopliteWallPivotCoalesceInterval = 1f / 30f;
    private const float HopliteWallPivotCoalesceRotationDegrees = 1.75f;
    private const float HopliteWallPivotCoalescePositionThresholdSquared = 0.000064f;
    /// <summary>
    /// ragdollControl must exceed this for eligibility and for every joint override and assist, so
    /// a unit going limp falls back to native handling.
    /// </summary>
    private const float RagdollEngagedThreshold = 0.5f;

    /// <summary>
    /// Set only after all three prefixes patch successfully. Every TryCreate factory and Register
    /// refuse to act without it.
    /// </summary>
    private static bool _hooksInstalled;
    private static Harmony? _hookHarmony;
    /// <summary>
    /// A head and plate collider pair whose collision was switched off, stored with its ignore
    /// state from before, so restoring puts back exactly what was there.
    /// </summary>
    private struct HeadShieldCollisionPair
    {
        internal Collider? Head;
        internal Collider? Shield;
        internal bool WasIgnored;
    }

    private readonly List<HeadShieldCollisionPair> _headShieldCollisionPairs = new();

    /// <summary>
    /// Objects captured at construction. Sample re-checks that the holdable still carries this PID
    /// and data instance and that the weapon still points at this holdable; if any link breaks, the
    /// rig goes native.
    /// </summary>
    private readonly Unit _unit;
    private readonly Weapon _weapon;
    private readonly Holdable _holdable;
    private readonly Rigidbody _body;
    private readonly PidDataInstance _pid;
    private readonly HoldableDataInstance _nativeData;
    /// <summary>
    /// Grip markers from the holdable data at construction; no rig is created when either one is
    /// missing.
    /// </summary>
    private readonly Transform _leftHandMarker;
    private readonly Transform _rightHandMarker;
    /// <summary>
    /// Left-arm anchors filled by TryBindNativeSupportAnchors. Binding only happens for a Hoplite
    /// or Viking Brawler holding this shield one-handed in the left holding slot, and each field
    /// stays null or zero until it succeeds.
    /// </summary>
    private Transform? _nativeSupportHand;
    private Transform? _nativeSupportTorso;
    private Transform? _nativeSupportArm;
    private Transform? _nativeSupportElbow;
    private Transform? _nativeSupportWrist;
    private Rigidbody? _nativeSupportArmBody;
    private Rigidbody? _nativeSupportHandBody;
    /// <summary>
    /// Shoulder high limit saved when the raised shoulder override starts and written back when it
    /// ends.
    /// </summary>
    private SoftJointLimit _nativeSupportShoulderHighLimit;
    private ConfigurableJoint? _nativeSupportShoulderJoint;
    private ConfigurableJoint? _nativeSupportElbowJoint;
    private ConfigurableJoint? _nativeHeldGripJoint;
    /// <summary>
    /// Grip joint state copied once when the raised grip override starts;
    /// RestoreRaisedHeldGripJoint writes every one of these fields back.
    /// </summary>
    private ConfigurableJointMotion _nativeHeldGripAngularXMotion;
    private ConfigurableJointMotion _nativeHeldGripAngularYMotion;
    private ConfigurableJointMotion _nativeHeldGripAngularZMotion;
    private SoftJointLimit _nativeHeldGripLowAngularXLimit;
    private SoftJointLimit _nativeHeldGripHighAngularXLimit;
    private SoftJointLimit _nativeHeldGripAngularYLimit;
    private SoftJointLimit _nativeHeldGripAngularZLimit;
    private JointDrive _nativeHeldGripAngularXDrive;
    private JointDrive _nativeHeldGripAngularYZDrive;
    private JointDrive _nativeHeldGripSlerpDrive;
    private RotationDriveMode _nativeHeldGripRotationDriveMode;
    private bool _raisedHeldGripJointOverride;
    /// <summary>
    /// Grip point in the shield body's local space and shoulder anchor in torso space, both taken
    /// at binding. The grip point is multiplied by the body's lossy scale before being rotated into
    /// a world offset.
    /// </summary>
    private Vector3 _nativeSupportGripLocal;
    private Vector3 _nativeSupportShoulderLocal;
    /// <summary>
    /// Shoulder-to-hand reach from CalculateNativeArmReach. Binding counts as complete only when
    /// this is positive and the arm body exists.
    /// </summary>
    private float _nativeSupportArmReach;
    private bool _nativeSupportAnchorsBound;
    private bool _nativeSupportLeft;
    /// <summary>
    /// Head, torso and neck joint looked up once from the unit data. The neck overrides only touch
    /// a joint whose connected body is this torso.
    /// </summary>
    private readonly Rigidbody? _headBody;
    private readonly Rigidbody? _torsoBody;
    private readonly ConfigurableJoint? _headNeckJoint;
    /// <summary>
    /// Neck drive, limits and target rotation saved when the raised neck override starts and
    /// restored when it ends.
    /// </summary>
    private JointDrive _nativeNeckXDrive;
    private JointDrive _nativeNeckSlerpDrive;
    private SoftJointLimit _nativeNeckLowXLimit;
    private SoftJointLimit _nativeNeckHighXLimit;
    private SoftJointLimit _nativeNeckAngularZLimit;
    private RotationDriveMode _nativeNeckDriveMode;
    private Quaternion _nativeNeckTargetRotation;
    /// <summary>
    /// True only when the neck joint was connected to the torso at construction; otherwise the
    /// raised neck override does nothing.
    /// </summary>
    private bool _hasNativeNeckJointSettings;
    private bool _raisedNeckJointOverride;
    private bool _neckRollLimitOverride;
    private bool _raisedShoulderLimitOverride;
    private bool _headShieldCollisionSuppressed;
    /// <summary>
    /// Head-plane clearance cached per fixed time. The step starts at negative infinity so the
    /// first call always measures.
    /// </summary>
    private float _cachedHeadPlaneClearanceOffset;
    private float _headPlaneClearanceCacheStep = float.NegativeInfinity;
    /// <summary>
    /// Health tracking for damage pauses. A health drop since the last reading stamps
    /// _lastHeadDamageTime, and the joint overrides and assists stay off for 0.3 s after it; -1
    /// marks missing unit data.
    /// </summary>
    private float _lastHeadHealth = -1f;
    private float _lastHeadDamageTime = float.NegativeInfinity;
    /// <summary>
    /// Time.time of the last Sample that saw the unit grounded, read by IsRecoveringFromUngrounded.
    /// </summary>
    private float _lastGroundedTime = float.NegativeInfinity;
    /// <summary>
    /// Shield geometry fixed at construction: the largest collider, every plate collider on the
    /// same body, and for the Hoplite the plate pivot with its base rotation, parent-frame normal,
    /// centre offset and right axis.
    /// </summary>
    private readonly Collider _shieldCollider;
    private readonly Collider[] _shieldPlateColliders;
    private readonly Transform? _hopliteShieldPlatePivot;
    private readonly Quaternion _hopliteShieldPlateBaseLocalRotation;
    private readonly Vector3 _hopliteShieldPlateLocalNormal;
    private readonly Vector3 _hopliteShieldPlateCenterOffsetLocal;
    private readonly Vector3 _localHopliteNotchRight;
    /// <summary>
    /// Head colliders and renderers gathered once, including inactive ones; later code filters for
    /// enabled and active entries on each use.
    /// </summary>
    private readonly Collider[] _headColliders;
    private readonly Renderer[] _headRenderers;
    /// <summary>
    /// How far the visible head reached above the head pivot at construction, clamped to 0–0.9.
    /// </summary>
    private readonly float _headVisualTopOffset;
    private readonly DataHandler _data;
    /// <summary>
    /// When true, the PID holding multipliers are scaled by HoldingStrengthGain for as long as the
    /// rig is valid.
    /// </summary>
    private readonly bool _boostHoldingStrength;
    private readonly bool _isHoplite;
    private readonly bool _isAncientTowerShield;
    /// <summary>
    /// Whether the current Hoplite overhead request is a testudo roof, and whether the pose being
    /// left was one. The second flag clears the formation frame once a transition away from the
    /// roof completes.
    /// </summary>
    private bool _hopliteTestudoRoof;
    private bool _transitionFromHopliteTestudoRoof;
    /// <summary>
    /// Shield face normal and broad axis in the body's local space, chosen by the constructor; the
    /// rotation helpers map these onto world targets.
    /// </summary>
    private Vector3 _localFaceNormal;
    private Vector3 _localBroadAxis;
    /// <summary>
    /// Box axes, array centre and world-scaled size of the main collider, used to compute oriented
    /// half extents.
    /// </summary>
    private readonly Vector3 _localColliderRight;
    private readonly Vector3 _localColliderUp;
    private readonly Vector3 _localColliderForward;
    private readonly Vector3 _localShieldArrayCenter;
    private readonly Vector3 _scaledColliderSize;
    /// <summary>
    /// Original and applied holding multipliers. The original is kept so it can be restored, and
    /// the applied value lets RestoreHoldingStrength tell whether something else has written the
    /// field since.
    /// </summary>
    private float _originalHoldingForceMultiplier;
    private float _originalHoldingTorqueMultiplier;
    private float _appliedHoldingForceMultiplier;
    private float _appliedHoldingTorqueMultiplier;
    private bool _hasOriginalHoldingForceMultiplier;
    private bool _hasOriginalHoldingTorqueMultiplier;
    /// <summary>
    /// Patched methods in the order InstallHooks adds them; UninstallHooks maps each index back to
    /// its prefix using that order.
    /// </summary>
    private static readonly List<MethodBase> HookTargets = new();

    private bool _disposed;
    /// <summary>
    /// Result of the last Sample's validity check; HasShield and CanApplyPose both require it.
    /// </summary>
    private bool _hasValidRig;
    /// <summary>
    /// True while this rig is the ActiveRigs entry for its PID.
    /// </summary>
    private bool _registered;
    /// <summary>
    /// Current target pose and variant, and the pose and variant being left. A transition blends
    /// from the second pair to the first as _transitionProgress goes from 0 to 1.
    /// </summary>
    private ShieldPose _desiredPose = ShieldPose.Native;
    private ShieldPose _transitionFromPose = ShieldPose.Native;
    private int _poseVariant;
    private int _transitionFromVariant;
    /// <summary>
    /// Formation heading (horizontal and normalised), slot position and rank row. A row of -1 means
    /// no ranked row and turns off the wall, rank-two and seam logic.
    /// </summary>
    private bool _hasFormationFrame;
    private float _lastSampleFixedTime = float.NegativeInfinity;
    private Vector3 _formationHeading;
    private Vector3 _formationSlotPosition;
    private int _formationRow = -1;
    /// <summary>
    /// Direction the shield faces in the Aimed pose, plus whether Aimed currently means projectile
    /// cover and whether that cover is raised.
    /// </summary>
    private Vector3 _aimDirection;
    private bool _hasAimDirection;
    private bool _projectileCoverActive;
    private bool _projectileRaisedCover;
    /// <summary>
    /// Shield wall request. Lateral pitch is clamped to 0.5–2, row and column are never negative,
    /// and the stagger blend and seam target only apply outside testudo.
    /// </summary>
    private float _shieldWallLateralPitch = 1f;
    private bool _shieldWallPoseActive;
    private int _shieldWallRow;
    private int _shieldWallColumn;
    private float _shieldWallBodyStaggerBlend;
    private Vector3 _shieldWallSeamTarget;
    private bool _shieldWallSeamTargetValid;
    private bool _shieldWallTestudo;
    /// <summary>
    /// Hoplite plate pivot state: the smoothed world rotation for wall alignment, the notch roll
    /// angle, the last write time and idle phase bucket, and the last inputs used to detect
    /// activation changes.
    /// </summary>
    private Quaternion _currentHopliteWallPivotWorldRotation = Quaternion.identity;
    private float _lastNotchPivotFixedTime = float.NegativeInfinity;
    private float _lastHopliteWallPivotWriteFixedTime = float.NegativeInfinity;
    private int _lastNotchPhaseBucket = int.MinValue;
    /// <summary>
    /// Per-rig stamps that make the pose assist and the projectile target cache run at most once
    /// per fixed time.
    /// </summary>
    private float _lastPoseAssistFixedTime = float.NegativeInfinity;
    private float _cachedProjectileTargetFixedTime = float.NegativeInfinity;
    /// <summary>
    /// Transition progress from 0 to 1, advanced in each Sample; BeginTransition never lets the
    /// duration drop below 0.05 s.
    /// </summary>
    private float _transitionProgress = 1f;
    private float _transitionDuration = 0.5f;
    /// <summary>
    /// Overhead measurement from the last SampleOverheadCoverage: whether the face orientation
    /// qualified, whether any plate was hit from below the head, the highest hit, and the last time
    /// coverage held.
    /// </summary>
    private float _lastOverheadCoverageTime = float.NegativeInfinity;
    private bool _overheadOrientationValid;
    private bool _overheadRayHit;
    private bool _overheadCoverage;
    private float _overheadHitHeight;
    private float _currentHopliteNotchRollDegrees;
    private bool _hopliteWallAlignInitialized;
    private bool _notchUpdateStateInitialized;
    private bool _notchRestorePending;
    private ShieldPose _lastNotchDesiredPose;
    private bool _lastNotchActiveGuard;
    private bool _lastNotchProjectileCover;
    private bool _lastNotchWallPoseActive;
    private bool _lastNotchWallTestudo;
    /// <summary>
    /// Last position target and errors from ApplyOverheadCorrection, exposed through the internal
    /// properties.
    /// </summary>
    private Vector3 _lastPoseTargetPosition;
    private float _lastPosePositionError;
    private float _lastPoseRotationErrorDegrees;
    /// <summary>
    /// Projectile target cache valid for one fixed time and one facing. Switching between raised
    /// and plain cover clears it.
    /// </summary>
    private Vector3 _cachedProjectileTargetDirection;
    private Vector3 _cachedProjectileRootTarget;
    private Vector3 _cachedProjectileHandTarget;
    private bool _hasCachedProjectileRootTarget;
    /// <summary>
    /// Starts at one for the creator; AcquireLease and Dispose move it up and down.
    /// </summary>
    private int _leaseCount = 1;

    /// <summary>
    /// Builds the rig from an already validated weapon, holdable, rig body, PID and collider. It
    /// works out the shield's face and broad axes in the body frame, finds the Hoplite plate pivot,
    /// measures the head, binds the arm anchors when possible, and finally enters CanonicalRigs,
    /// ActiveRigs and LiveRigs. CanonicalRigs.Add throws when the PID is already present, so
    /// callers must retire any earlier rig on that PID first.
    /// </summary>
    private ShieldRig(
        Unit unit,
        Weapon weapon,
        Holdable holdable,
        Rigidbody body,
        PidDataInstance pid,
        HoldableDataInstance data,
        Collider collider,
        bool boostHoldingStrength,
        bool isHoplite,
        bool isAncientTowerShield)
    {
        _unit = unit;
        _weapon = weapon;
        _holdable = holdable;
        _body = body;
        _pid = pid;
        _nativeData = data;
        _leftHandMarker = data.leftHand;
        _rightHandMarker = data.rightHand;
        _shieldCollider = collider;
        _data = unit.data;
        _boostHoldingStrength = boostHoldingStrength;
        _isHoplite = isHoplite;
        _isAncientTowerShield = isAncientTowerShield;
        // The plate list is built first because the array centre is the average over it.
        _shieldPlateColliders = FindHopliteShieldPlateColliders(holdable, body, collider);
        _localShieldArrayCenter = GetLocalShieldArrayCenter(_shieldPlateColliders, body, collider);

        // Collider axes are stored relative to the rig body so they follow it as it moves.
        var colliderTransform = collider.transform;
        _localColliderRight = body.transform.InverseTransformDirection(
            colliderTransform.right).normalized;
        _localColliderUp = body.transform.InverseTransformDirection(
            colliderTransform.up).normalized;
        _localColliderForward = body.transform.InverseTransformDirection(
            colliderTransform.forward).normalized;
        // World-sized collider extents: a box gives its size, a mesh collider its mesh bounds, and
        // any other shape zero. Taking the absolute lossy scale keeps mirrored transforms from
        // producing negative sizes.
        var localSize = Vector3.zero;
        if (collider is BoxCollider boxCollider)
        {
            localSize = boxCollider.size;
        }
        else if (collider is MeshCollider meshCollider && meshCollider.sharedMesh != null)
        {
            localSize = meshCollider.sharedMesh.bounds.size;
        }
        _scaledColliderSize = Vector3.Scale(localSize, Abs(colliderTransform.lossyScale));
        // When the size looks like a plate, its thin axis becomes the facing and a broad axis the
        // long side. The facing is flipped to agree with the holdable's forward, so a shield
        // authored back to front still faces outward.
        if (ShieldGeometryMath.TryGetPlateAxes(
            _scaledColliderSize,
            out var facingAxis,
            out var broadAxis,
            out _))
        {
            var worldFacing = colliderTransform.TransformDirection(facingAxis).normalized;
            var worldBroad = colliderTransform.TransformDirection(broadAxis).normalized;
            var actorForward = holdable.transform.forward;
            if (actorForward.sqrMagnitude > 0.001f
                && Vector3.Dot(worldFacing, actorForward) < 0f)
            {
                worldFacing = -worldFacing;
            }
            _localFaceNormal = body.transform.InverseTransformDirection(worldFacing).normalized;
            _localBroadAxis = body.transform.InverseTransformDirection(worldBroad).normalized;
        }
        else
        {
            _localFaceNormal = body.transform.InverseTransformDirection(
                colliderTransform.forward).normalized;
            _localBroadAxis = body.transform.InverseTransformDirection(
                colliderTransform.up).normalized;
        }
        // Hoplite only: a pivot that passes FindHopliteShieldPlatePivot replaces the
        // collider-derived axes with the pivot's authored forward and up, again flipped to agree
        // with the holdable's forward.
        _hopliteShieldPlatePivot = isHoplite
            ? FindHopliteShieldPlatePivot(holdable, body, _shieldPlateColliders)
            : null;
        if (_hopliteShieldPlatePivot != null)
        {
            _hopliteShieldPlateBaseLocalRotation = _hopliteShieldPlatePivot.localRotation;
            var authoredNormal = _hopliteShieldPlatePivot.forward;
            var actorForward = holdable.transform.forward;
            if (actorForward.sqrMagnitude > 0.001f
                && Vector3.Dot(authoredNormal, actorForward) < 0f)
            {
                authoredNormal = -authoredNormal;
            }
            var localNormal = body.transform.InverseTransformDirection(authoredNormal);
            var localUp = body.transform.InverseTransformDirection(_hopliteShieldPlatePivot.up);
            if (ShieldGeometryMath.TryGetAuthoredPlateBasis(
                localNormal,
                localUp,
                out var authoredFacing,
                out var authoredBroad))
            {
                _localFaceNormal = authoredFacing;
                _localBroadAxis = authoredBroad;
            }
            // The pivot's right axis in body space is kept for the notch roll.
            _localHopliteNotchRight = body.transform.InverseTransformDirection(
                _hopliteShieldPlatePivot.right).normalized;
            // Keep a stable plate normal in the parent frame so rotations written
            // directly onto the pivot cannot feed back through its own local space.
            var worldNormal = body.transform.TransformDirection(_localFaceNormal).normalized;
            var pivotParent = _hopliteShieldPlatePivot.parent;
            _hopliteShieldPlateLocalNormal = pivotParent == null
                ? worldNormal
                : pivotParent.InverseTransformDirection(worldNormal).normalized;
            // Offset from the pivot to the array centre in pivot space, so the centre can be
            // rebuilt after the pivot is moved or rotated.
            var worldCenter = body.transform.TransformPoint(_localShieldArrayCenter);
            _hopliteShieldPlateCenterOffsetLocal = _hopliteShieldPlatePivot.InverseTransformPoint(
                worldCenter);
        }
        else
        {
            _hopliteShieldPlateBaseLocalRotation = Quaternion.identity;
            _localHopliteNotchRight = Vector3.zero;
            _hopliteShieldPlateLocalNormal = Vector3.zero;
            _hopliteShieldPlateCenterOffsetLocal = Vector3.zero;
            if (IsVikingBrawler(unit))
            {
                // Unlike the Hoplite and the imported Roman tower, this blueprint's
                // live one-handed grip does not expose a separate plate child. Preserve
                // the native face, but keep the actual collider's square broad axis
                // mutually perpendicular when projecting the slab into a vertical wall.
                var localUp = body.transform.InverseTransformDirection(body.transform.up);
                if (ShieldGeometryMath.TryGetAuthoredPlateBasis(
                    _localFaceNormal,
                    localUp,
                    out var authoredFacing,
                    out var authoredBroad))
                {
                    _localFaceNormal = authoredFacing;
                    _localBroadAxis = authoredBroad;
                }
            }
        }
        // Overrides any earlier choice for the stock knight shield: the holdable's back becomes
        // the face and its up becomes the broad axis.
        if (IsStockMedievalKnightShield(weapon))
        {
            // This stock shield's face is derived from the holdable transform's
            // back and up axes rather than from its collider.
            var authoredTransform = holdable.transform;
            _localFaceNormal = body.transform.InverseTransformDirection(
                authoredTransform.TransformDirection(Vector3.back)).normalized;
            _localBroadAxis = body.transform.InverseTransformDirection(
                authoredTransform.TransformDirection(Vector3.up)).normalized;
        }
        _headColliders = _data != null && _data.head != null
            ? _data.head.GetComponentsInChildren<Collider>(true)
            : Array.Empty<Collider>();
        _headRenderers = _data != null && _data.head != null
            ? _data.head.GetComponentsInChildren<Renderer>(true)
            : Array.Empty<Renderer>();
        // Head-top estimate. It starts at the head pivot height and rises to the highest enabled,
        // visible renderer bound. For a pivot at 1.60 and a helmet renderer topping out at 1.82
        // the offset is 0.22; the result is clamped to 0–0.9.
        var fallbackHeadTop = _data == null || _data.head == null ? 0f : _data.head.position.y;
        for (var index = 0; index < _headRenderers.Length; index++)
        {
            var renderer = _headRenderers[index];
            if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy)
            {
                fallbackHeadTop = Mathf.Max(fallbackHeadTop, renderer.bounds.max.y);
            }
        }
        _headVisualTopOffset = _data == null || _data.head == null
            ? 0f
            : Mathf.Clamp(fallbackHeadTop - _data.head.position.y, 0f, 0.9f);
        // The torso is stored before binding, so the shoulder lookup has a frame even if binding
        // fails now and succeeds on a later retry.
        _nativeSupportTorso = _data == null ? null : _data.torso;
        TryBindNativeSupportAnchors();
        _headBody = _data == null || _data.head == null
            ? null
            : _data.head.GetComponent<Rigidbody>();
        _torsoBody = _data == null || _data.torso == null
            ? null
            : _data.torso.GetComponent<Rigidbody>();
        _headNeckJoint = _data == null || _data.head == null
            ? null
            : _data.head.GetComponent<ConfigurableJoint>();
        // Neck settings are managed only when the head joint hangs from this torso body.
        if (_headNeckJoint != null && _headNeckJoint.connectedBody == _torsoBody)
        {
            _hasNativeNeckJointSettings = true;
        }
        // Starts the damage tracker from current health, so a unit that is already wounded does
        // not count as freshly hit.
        _lastHeadHealth = _data == null ? -1f : _data.health;
        _desiredPose = ShieldPose.Native;
        _transitionFromPose = ShieldPose.Native;
        _transitionProgress = 1f;

        // Order matters: the canonical entry and the ActiveRigs registration come before the rig
        // joins LiveRigs, and the roster stamps are reset so this tick's passes include the new
        // rig.
        CanonicalRigs.Add(pid, this);
        Register();
        LiveRigs.Add(this);
        _lastNotchRosterFixedTime = float.NegativeInfinity;
        _lastPoseAssistRosterFixedTime = float.NegativeInfinity;
    }

    public Unit Unit => _unit;
    internal Weapon EquippedWeapon => _weapon;
    public Rigidbody Body => _body;
    public Collider ShieldCollider => _shieldCollider;
    public Transform LeftHandMarker => _leftHandMarker;
    public Transform RightHandMarker => _rightHandMarker;
    /// <summary>
    /// Head pivot raised by the measured head-top clearance; zero when the head is gone.
    /// </summary>
    public Vector3 HeadCrownPosition => _data == null || _data.head == null
        ? Vector3.zero
        : _data.head.position + Vector3.up * GetHeadTopClearance();
    public Bounds Bounds => _shieldCollider == null ? default : _shieldCollider.bounds;
    /// <summary>
    /// Falls back from the main rig to the hip and then to the unit's transform.
    /// </summary>
    public Vector3 Position
    {
        get
        {
            if (_data != null && _data.mainRig != null)
            {
                return _data.mainRig.position;
            }
            if (_data != null && _data.hip != null)
            {
                return _data.hip.position;
            }
            return _unit == null ? Vector3.zero : _unit.transform.position;
        }
    }
    public Vector3 ShieldPosition => _shieldCollider == null
        ? Vector3.zero
        : _shieldCollider.bounds.center;
    public Vector3 FaceNormal => _body == null
        ? Vector3.zero
        : _body.transform.TransformDirection(_localFaceNormal).normalized;
    public Vector3 BroadAxis => _body == null
        ? Vector3.zero
        : _body.transform.TransformDirection(_localBroadAxis).normalized;
    /// <summary>
    /// With a plate pivot the centre follows the pivot's current pose; otherwise it follows the
    /// body.
    /// </summary>
    internal Vector3 ShieldPlateCenterPosition => _hopliteShieldPlatePivot != null
        ? _hopliteShieldPlatePivot.TransformPoint(_hopliteShieldPlateCenterOffsetLocal)
        : _body == null ? Vector3.zero : _body.transform.TransformPoint(_localShieldArrayCenter);
    public Vector3 Facing => CharacterFacing;
    public float HeadHeight => _data == null || _data.head == null ? 0f : _data.head.position.y;
    public float ShieldHeight => _shieldCollider == null ? 0f : _shieldCollider.bounds.size.y;
    public bool IsAlive =>
        _unit != null && !_unit.dead && _data != null && !_data.Dead;
    /// <summary>
    /// A missing unit or API counts as possessed, so the rig stays native whenever the controller
    /// state cannot be read.
    /// </summary>
    public bool IsPossessed => _unit == null || _unit.api == null || _unit.api.IsPossessed;
    internal bool IsAncientTowerShield =>
        !_disposed && _isAncientTowerShield;

    /// <summary>
    /// True only for the exact tower item with both holding slots of the handler on this holdable.
    /// </summary>
    internal bool IsTwoHandedGrip =>
        _isAncientTowerShield
        && IsNativeTwoHandedGrip(_unit, _weapon, _holdable);

    /// <summary>
    /// Every link must agree: the holdable is held by this unit, the weapon sits in a weapon slot,
    /// the holdable sits in a holding slot, and for the tower rig the exact tower item is still
    /// equipped.
    /// </summary>
    internal bool IsCurrentWeaponEquipped =>
        _unit != null
        && _unit.WeaponHandler != null
        && _holdable != null
        && _holdable.held
        && _holdable.holderData == _data
        && (_unit.WeaponHandler.leftWeapon == _weapon
            || _unit.WeaponHandler.rightWeapon == _weapon)
        && _unit.holdingHandler != null
        && (_unit.holdingHandler.leftObject == _holdable
            || _unit.holdingHandler.rightObject == _holdable)
        && (!_isAncientTowerShield || IsExactAncientTowerShieldItem(_weapon));
    public bool IsGrounded => _data != null && _data.isGrounded;
    public float FallTime => _data == null ? float.PositiveInfinity : _data.fallTime;
    /// <summary>
    /// Example: with the grounded flag false and the last grounded time 0.5 s ago, the unit is not
    /// recovering, so IsFalling is true. A fall timer above 0.75 s makes IsFalling true even while
    /// grounded.
    /// </summary>
    public bool IsRecoveringFromUngrounded =>
        !IsGrounded && Time.time - _lastGroundedTime <= UngroundedRecoverySeconds;
    public bool IsFalling => (!IsGrounded && !IsRecoveringFromUngrounded)
        || FallTime > MaximumFallingTime;
    /// <summary>
    /// The holdable must be held, held by this unit's data, and sit in either holding slot of this
    /// unit's handler.
    /// </summary>
    public bool IsHeld
    {
        get
        {
            if (_holdable == null || !_holdable.held || _data == null
                || _holdable.holderData != _data)
            {
                return false;
            }
            var holdingHandler = _unit == null ? null : _unit.holdingHandler;
            return holdingHandler != null
                && (holdingHandler.rightObject == _holdable
                    || holdingHandler.leftObject == _holdable);
        }
    }
    /// <summary>
    /// Structural check only; the validity flag comes from the last Sample.
    /// </summary>
    public bool HasShield =>
        !_disposed && _hasValidRig && _weapon != null && _holdable != null
        && _body != null && _shieldCollider != null;
    /// <summary>
    /// Everything a pose request needs: a valid rig, a live AI-controlled unit holding the shield,
    /// ragdoll control above 0.5, standing or within the ungrounded grace, and a fall timer no
    /// higher than 0.75 s.
    /// </summary>
    public bool IsEligible =>
        HasShield && IsAlive && !IsPossessed && IsHeld
        && _data!.ragdollControl > RagdollEngagedThreshold
        && (IsGrounded || IsRecoveringFromUngrounded)
        && FallTime <= MaximumFallingTime;
    /// <summary>
    /// True when the target is Native and fully blended in, so no target is being rewritten.
    /// </summary>
    internal bool IsNativePoseSettled => _desiredPose == ShieldPose.Native && _transitionProgress >= 1f;
    internal bool IsPoseTransitionActive => !_disposed && _transitionProgress < 1f;
    // Detect the vanilla one-handed shield grip directly, including Roman/Testudo
    // variants that may not expose the specific Hoplite blueprint.
    internal bool IsOneHandedGrip =>
        HasShield
        && _unit != null
        && _unit.WeaponHandler != null
        && _unit.holdingHandler != null
        && (_unit.WeaponHandler.leftWeapon == _weapon
            || _unit.WeaponHandler.rightWeapon == _weapon)
        && IsOneHandedEquippedGrip(_unit, _weapon, _holdable);
    /// <summary>
    /// The ranked, non-testudo Upright wall of a left-handed Hoplite. This pose gets lower hand
    /// targets, a smaller contact trim and a deeper head drop.
    /// </summary>
    private bool IsDefaultHopliteWallPose(ShieldPose pose) =>
        _isHoplite && IsHumanLeftShield && !_shieldWallTestudo && _formationRow >= 0
        && pose == ShieldPose.Upright && _shieldWallPoseActive;
    /// <summary>
    /// Hoplite, or Viking Brawler when this is not the tower rig, holding this shield one-handed in
    /// the left holding slot and not also in the right.
    /// </summary>
    internal bool IsHumanLeftShield =>
        (_isHoplite || (!_isAncientTowerShield && IsVikingBrawler(_unit)))
        && IsOneHandedGrip
        && _unit!.holdingHandler != null
        && _unit.holdingHandler.leftObject == _holdable
        && _unit.holdingHandler.rightObject != _holdable;
    /// <summary>
    /// True while a Hoplite has projectile cover requested.
    /// </summary>
    internal bool IsProjectileGuardActive =>
        !_disposed && _isHoplite && _projectileCoverActive && _desiredPose == ShieldPose.Aimed;
    internal Vector3 LastPoseTargetPosition => _lastPoseTargetPosition;
    internal float LastPosePositionError => _lastPosePositionError;
    internal float LastPoseRotationErrorDegrees => _lastPoseRotationErrorDegrees;

    /// <summary>
    /// Threshold examples: the face normal must be within about 17 degrees of horizontal (|dot with
    /// up| at most 0.30), its horizontal part within about 57 degrees of the facing (dot at least
    /// 0.55), and the world bounds taller than 85% of their x width.
    /// </summary>
    public bool IsUpright
    {
        get
        {
            if (_shieldCollider == null)
            {
                return false;
            }

            var normal = FaceNormal;
            var facing = Facing;
            var horizontalNormal = Vector3.ProjectOnPlane(normal, Vector3.up);
            if (Mathf.Abs(Vector3.Dot(normal, Vector3.up)) > 0.30f
                || facing.sqrMagnitude <= 0.001f
                || horizontalNormal.sqrMagnitude <= 0.001f
                || Vector3.Dot(horizontalNormal.normalized, facing) < 0.55f)
            {
                return false;
            }

            var bounds = _shieldCollider.bounds.size;
            return bounds.y > bounds.x * 0.85f;
        }
    }
    /// <summary>
    /// Combines the last measured coverage with the current crown height and time through
    /// IsMeasuredOverhead.
    /// </summary>
    public bool IsOverhead =>
        HasShield && _data != null && _data.head != null
        && IsMeasuredOverhead(
            _overheadOrientationValid,
            _overheadRayHit,
            _overheadCoverage,
            _overheadHitHeight,
            HeadCrownHeight,
            _lastOverheadCoverageTime,
            Time.time);
    public static bool HooksInstalled => _hooksInstalled;

    /// <summary>Native hand activity inputs which write exactly one shield grip state.</summary>
    internal static bool HasOneHandedGrip(
        HoldingHandler.HandActivity rightActivity,
        bool rightObjectIsShield,
        HoldingHandler.HandActivity leftActivity,
        bool leftObjectIsShield)
    {
        var states = 0;
        if (rightActivity == HoldingHandler.HandActivity.HoldingRightObject && rightObjectIsShield)
        {
            states++;
        }
        if (leftActivity == HoldingHandler.HandActivity.HoldingRightObject && rightObjectIsShield)
        {
            states++;
        }
        if (leftActivity == HoldingHandler.HandActivity.HoldingLeftObject && leftObjectIsShield)
        {
            states++;
        }
        return states == 1;
    }

    /// <summary>
    /// Needs the Roman two-handed blueprint whose right weapon starts with the tower prefix;
    /// TryCreateForWeapon then demands the same prefix on the live right weapon.
    /// </summary>
    public static bool TryCreate(Unit unit, out ShieldRig? rig)
    {
        rig = null;
        if (!_hooksInstalled || !IsShieldRoman(unit) || unit.data == null
            || unit.data.head == null || unit.data.characterForwardObject == null
            || unit.WeaponHandler == null || unit.holdingHandler == null)
        {
            return false;
        }

        var blueprint = unit.unitBlueprint;
        if (blueprint.RightWeapon == null
            || !blueprint.RightWeapon.name.StartsWith("Shield_Tower_1 Weapons_VB", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var weapon = unit.WeaponHandler.rightWeapon;
        return TryCreateForWeapon(unit, weapon, "Shield_Tower_1 Weapons_VB", out rig);
    }

    /// <summary>
    /// Accepts only the exact imported Roman tower item. The transient grip may be
    /// held by either hand and may change at any instant, so final equality with
    /// unit.holdingHandler decides whether the prefixes see and hold this rig.
    /// </summary>
    internal static bool TryCreateAncientTowerShield(Unit unit, out ShieldRig? rig)
    {
        rig = null;
        if (!_hooksInstalled || unit == null || unit.data == null || unit.data.head == null
            || unit.data.characterForwardObject == null || unit.WeaponHandler == null
            || unit.holdingHandler == null)
        {
            return false;
        }

        // Tries the left slot first; the first exact tower item that is currently held and builds
        // a rig wins.
        foreach (var candidate in new[] { unit.WeaponHandler.leftWeapon, unit.WeaponHandler.rightWeapon })
        {
            if (!IsExactAncientTowerShieldItem(candidate)
                || !IsWeaponCurrentlyHeld(unit, candidate)
                || !TryCreateForWeapon(unit, candidate, null, out rig))
            {
                continue;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// True when either slot holds the exact tower item in hand, with both results passed through
    /// the admission rule helpers.
    /// </summary>
    internal static bool HasAncientTowerShield(Unit unit)
    {
        if (unit == null || unit.WeaponHandler == null || unit.holdingHandler == null)
        {
            return false;
        }
        var leftHeldTower = TestudoAdmissionRules.IsHeldExactTowerItem(
            IsExactAncientTowerShieldItem(unit.WeaponHandler.leftWeapon),
            IsWeaponCurrentlyHeld(unit, unit.WeaponHandler.leftWeapon),
            unit.WeaponHandler.leftWeapon != null);
        var rightHeldTower = TestudoAdmissionRules.IsHeldExactTowerItem(
            IsExactAncientTowerShieldItem(unit.WeaponHandler.rightWeapon),
            IsWeaponCurrentlyHeld(unit, unit.WeaponHandler.rightWeapon),
            unit.WeaponHandler.rightWeapon != null);
        return TestudoAdmissionRules.UsesTowerTestudo(leftHeldTower || rightHeldTower);
    }

    /// <summary>
    /// Matches the item entity's GUID, searching inactive children too.
    /// </summary>
    private static bool IsExactAncientTowerShieldItem(Weapon? weapon)
    {
        if (weapon == null)
        {
            return false;
        }
        var item = weapon.GetComponentInChildren<WeaponItem>(true);
        return item != null && item.Entity is not null
            && item.Entity.GUID == AncientTowerShieldItemGuid;
    }

    /// <summary>
    /// Held means all of the following: the weapon is in a slot, its Holdable is held by this
    /// unit's data, the weapon's private holdable field points at that same component, and the
    /// holding handler has it in either hand.
    /// </summary>
    private static bool IsWeaponCurrentlyHeld(Unit unit, Weapon weapon)
    {
        if (unit == null || unit.data == null || unit.WeaponHandler == null
            || unit.holdingHandler == null || weapon == null
            || (unit.WeaponHandler.leftWeapon != weapon
                && unit.WeaponHandler.rightWeapon != weapon))
        {
            return false;
        }

        var heldWeapon = weapon.GetComponent<Holdable>();
        if (heldWeapon == null || !heldWeapon.held || heldWeapon.holderData != unit.data)
        {
            return false;
        }
        // The reflective comparison catches a weapon whose component and private holdable
        // reference have drifted apart.
        if ((WeaponHoldableRef is not null
                ? WeaponHoldableRef(weapon)
                : WeaponHoldableField is not null
                    ? WeaponHoldableField.GetValue(weapon) as Holdable
                    : null)
            != heldWeapon)
        {
            return false;
        }
        return unit.holdingHandler.leftObject == heldWeapon
            || unit.holdingHandler.rightObject == heldWeapon;
    }

    /// <summary>
    /// Two-handed means the same holdable fills both holding slots.
    /// </summary>
    private static bool IsNativeTwoHandedGrip(Unit unit, Weapon weapon, Holdable holdable)
    {
        if (unit == null || holdable == null || !IsWeaponCurrentlyHeld(unit, weapon))
        {
            return false;
        }
        var holdingHandler = unit.holdingHandler!;
        return TestudoAdmissionRules.IsNativeTwoHandGrip(
            holdingHandler.leftObject == holdable && holdingHandler.rightObject == holdable);
    }

    /// <summary>
    /// Stock Hoplite only; mod and custom blueprints are rejected before the identifier test.
    /// </summary>
    internal static bool IsHoplite(Unit unit)
    {
        return unit != null
            && unit.unitBlueprint != null
            && !unit.unitBlueprint.IsModUnit
            && !unit.unitBlueprint.IsCustomUnit
            && unit.unitBlueprint.Entity is not null
            && unit.unitBlueprint.Entity.GUID == HopliteGuid;
    }

    /// <summary>
    /// Same rule for the stock knight blueprint.
    /// </summary>
    internal static bool IsStockMedievalKnight(Unit unit)
    {
        var blueprint = unit == null ? null : unit.unitBlueprint;
        return blueprint != null
            && !blueprint.IsModUnit
            && !blueprint.IsCustomUnit
            && blueprint.Entity is not null
            && blueprint.Entity.GUID == MedievalKnightGuid;
    }

    /// <summary>
    /// Matches the stock knight shield item by its entity identifier.
    /// </summary>
    internal static bool IsStockMedievalKnightShield(Weapon? weapon)
    {
        if (weapon == null)
        {
            return false;
        }
        var item = weapon.GetComponentInChildren<WeaponItem>(true);
        return item != null && item.Entity is not null
            && item.Entity.GUID == MedievalKnightShieldItemGuid;
    }

    /// <summary>
    /// Hoplite shields sit in the left slot, so both the blueprint and the live left weapon must
    /// carry the Hoplite shield prefix.
    /// </summary>
    public static bool TryCreateHoplite(Unit unit, out ShieldRig? rig)
    {
        rig = null;
        if (!_hooksInstalled || !IsHoplite(unit) || unit == null || unit.data == null
            || unit.data.head == null || unit.data.characterForwardObject == null
            || unit.WeaponHandler == null || unit.holdingHandler == null)
        {
            return false;
        }
        var blueprint = unit.unitBlueprint;
        if (blueprint.LeftWeapon == null
            || !blueprint.LeftWeapon.name.StartsWith(
                "HopliteShield_1 Weapons_VB",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return TryCreateForWeapon(
            unit,
            unit.WeaponHandler.leftWeapon,
            "HopliteShield_1 Weapons_VB",
            out rig);
    }

    /// <summary>
    /// Takes any slot whose weapon looks like a shield, left first, with no prefix and no grip
    /// test, so units without a dedicated blueprint rule are covered too.
    /// </summary>
    public static bool TryCreateReactiveShield(Unit unit, out ShieldRig? rig)
    {
        rig = null;
        if (!_hooksInstalled || unit == null || unit.data == null || unit.WeaponHandler == null
            || unit.holdingHandler == null)
        {
            return false;
        }

        foreach (var candidate in new[] { unit.WeaponHandler.leftWeapon, unit.WeaponHandler.rightWeapon })
        {
            if (IsShieldCandidate(candidate)
                && TryCreateForWeapon(unit, candidate, null, out rig))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Creates a non-exclusive rig for the weapon slot actually held as a one-handed grip.
    /// The caller owns this lease alongside any two-handed shield already attached to the
    /// actor.
    /// </summary>
    internal static bool TryCreateOneHandedReactiveShield(
        Unit unit, Weapon? excludeWeapon, out ShieldRig? rig)
    {
        rig = null;
        if (!_hooksInstalled || unit == null || unit.WeaponHandler == null
            || unit.holdingHandler == null)
        {
            return false;
        }
        foreach (var candidate in new[] { unit.WeaponHandler.leftWeapon,
            unit.WeaponHandler.rightWeapon })
        {
            // Skips the excluded weapon and demands a one-handed grip on the shield.
            if (candidate != excludeWeapon && IsOneHandedShieldWeaponEquipped(unit, candidate)
                && TryCreateForWeapon(unit, candidate, null, out rig))
            {
                return true;
            }
        }
        return false;
    }

    internal static bool HasPotentialShield(Unit unit)
    {
        if (unit == null || unit.WeaponHandler == null)
        {
            return false;
        }

        return IsShieldCandidate(unit.WeaponHandler.leftWeapon)
            || IsShieldCandidate(unit.WeaponHandler.rightWeapon);
    }

    /// <summary>
    /// A weapon counts as a shield when its name, with underscores and hyphens turned into spaces,
    /// or its item entity name contains a shield word. For example, "Tower-Shield_01" qualifies on
    /// its name alone.
    /// </summary>
    internal static bool IsShieldCandidate(Weapon? weapon)
    {
        if (weapon == null)
        {
            return false;
        }

        var name = weapon.name.Replace('_', ' ').Replace('-', ' ');
        if (ContainsShieldWord(name))
        {
            return true;
        }

        var item = weapon.GetComponentInChildren<WeaponItem>(true);
        return item != null
            && item.Entity is not null
            && ContainsShieldWord(item.Entity.Name);
    }

    private static bool IsOneHandedShieldWeaponEquipped(Unit unit, Weapon? weapon)
    {
        return IsShieldCandidate(weapon)
            && IsOneHandedEquippedGrip(
                unit, weapon, weapon == null ? null : weapon.GetComponent<Holdable>());
    }

    /// <summary>
    /// Runs the same ownership checks as IsWeaponCurrentlyHeld, then passes the handler's hand
    /// activities to HasOneHandedGrip.
    /// </summary>
    private static bool IsOneHandedEquippedGrip(Unit unit, Weapon? weapon, Holdable? holdable)
    {
        if (unit == null || unit.data == null || unit.WeaponHandler == null
            || unit.holdingHandler == null || weapon == null
            || (unit.WeaponHandler.leftWeapon != weapon && unit.WeaponHandler.rightWeapon != weapon)
            || holdable == null || !holdable.held || holdable.holderData != unit.data
            || ((WeaponHoldableRef is not null
                    ? WeaponHoldableRef(weapon)
                    : WeaponHoldableField == null ? null
                        : WeaponHoldableField.GetValue(weapon) as Holdable) != holdable))
        {
            return false;
        }

        var handler = unit.holdingHandler;
        return HasOneHandedGrip(
            handler.rightHandActivity,
            handler.rightObject == holdable,
            handler.leftHandActivity,
            handler.leftObject == holdable);
    }

    /// <summary>
    /// Case-insensitive substring test; null or empty never matches.
    /// </summary>
    private static bool ContainsShieldWord(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        value = value.ToLowerInvariant();
        return value.Contains("shield")
               || value.Contains("buckler")
               || value.Contains("targe")
               || value.Contains("aegis")
               || value.Contains("scutum");
    }

    /// <summary>
    /// Validates the chain from weapon to holdable to rig body, PID and holdable data with both
    /// hand markers, then picks the shield collider. It either leases an existing rig or constructs
    /// a new one and samples it at once, so the validity flag is set before first use.
    /// </summary>
    private static bool TryCreateForWeapon(
        Unit unit,
        Weapon weapon,
        string? weaponPrefix,
        out ShieldRig? rig)
    {
        rig = null;
        if (weapon == null || (weaponPrefix is not null
            && !weapon.name.StartsWith(weaponPrefix, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var holdable = weapon.GetComponent<Holdable>();
        if (holdable == null || holdable.holdableData is null
            || (WeaponHoldableRef is not null
                ? WeaponHoldableRef(weapon)
                : WeaponHoldableField is null
                    ? null
                    : WeaponHoldableField.GetValue(weapon) as Holdable) != holdable)
        {
            return false;
        }

        var body = HoldableRigField is null ? null : HoldableRigField.GetValue(holdable) as Rigidbody;
        var pid = HoldablePidField is null ? null : HoldablePidField.GetValue(holdable) as PidDataInstance;
        var data = holdable.holdableData;
        if (body == null || pid is null || data is null || data.leftHand == null || data.rightHand == null)
        {
            return false;
        }

        var collider = FindShieldCollider(holdable, body);
        if (collider == null)
        {
            return false;
        }

        // An undisposed rig on the same PID but for another unit or holdable is retired first,
        // which frees the canonical key for the new constructor.
        if (CanonicalRigs.TryGetValue(pid, out var existing) && existing is not null && !existing._disposed)
        {
            // The exact equipped shield keeps one physical rig; repeated requests
            // for the same unit and holdable acquire a lease on it.
            if (existing._unit == unit && existing._holdable == holdable)
            {
                rig = existing.AcquireLease();
                return true;
            }
            existing.Retire();
        }

        // The tower rig boosts holding strength only for a two-handed grip, and other rigs only
        // for the Roman two-handed blueprint. The Hoplite flag is never set for the tower item.
        var isAncientTowerShield = IsExactAncientTowerShieldItem(weapon);
        var ancientIsTwoHanded = isAncientTowerShield
            && IsNativeTwoHandedGrip(unit, weapon, holdable);
        rig = new ShieldRig(
            unit,
            weapon,
            holdable,
            body,
            pid,
            data,
            collider,
            isAncientTowerShield ? ancientIsTwoHanded : IsShieldRoman(unit),
            isHoplite: !isAncientTowerShield && IsHoplite(unit),
            isAncientTowerShield);
        rig.Sample();
        return true;
    }

    /// <summary>
    /// Stock Roman blueprint whose private two-handed flag reads true; a missing field means false.
    /// </summary>
    private static bool IsShieldRoman(Unit unit)
    {
        if (unit == null || unit.unitBlueprint == null || unit.unitBlueprint.IsModUnit
            || unit.unitBlueprint.IsCustomUnit || unit.unitBlueprint.Entity is null
            || unit.unitBlueprint.Entity.GUID != ShieldRomanGuid || TwoHandedField is null)
        {
            return false;
        }

        return (bool)TwoHandedField.GetValue(unit.unitBlueprint);
    }

    /// <summary>
    /// Picks the enabled, non-trigger collider on the rig body with the largest face area in world
    /// bounds. Example: bounds of 0.8 × 1.0 × 0.05 score max(0.8, 0.04, 0.05) = 0.8. Returns null
    /// when no collider qualifies.
    /// </summary>
    private static Collider? FindShieldCollider(Holdable holdable, Rigidbody body)
    {
        if (holdable == null || body == null)
        {
            return null;
        }

        var colliders = holdable.GetComponentsInChildren<Collider>(true);
        Collider? best = null;
        var bestScore = 0f;
        for (var index = 0; index < colliders.Length; index++)
        {
            var collider = colliders[index];
            if (collider == null || !collider.enabled || collider.isTrigger
                || collider.attachedRigidbody != body)
            {
                continue;
            }

            var size = collider.bounds.size;
            var score = Mathf.Max(size.x * size.y, Mathf.Max(size.x * size.z, size.y * size.z));
            if (score > bestScore)
            {
                best = collider;
                bestScore = score;
            }
        }

        return best != null ? best : null;
    }

    /// <summary>
    /// Collects every enabled, non-trigger collider on the rig body whose world bounds look like a
    /// plate. The main collider is always included, even when its bounds fail that test.
    /// </summary>
    private static Collider[] FindHopliteShieldPlateColliders(
        Holdable holdable, Rigidbody body, Collider preferred)
    {
        var colliders = holdable == null
            ? Array.Empty<Collider>()
            : holdable.GetComponentsInChildren<Collider>(true);
        var result = new List<Collider>(colliders.Length);
        for (var index = 0; index < colliders.Length; index++)
        {
            var collider = colliders[index];
            if (collider == null || !collider.enabled || collider.isTrigger
                || collider.attachedRigidbody != body)
            {
                continue;
            }
            if (ShieldGeometryMath.TryGetPlateAxes(
                collider.bounds.size,
                out _,
                out _,
                out _))
            {
                result.Add(collider);
            }
        }
        if (preferred != null && !result.Contains(preferred))
        {
            result.Add(preferred);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Accepts the named pivot only when it sits under the rig body without its own Rigidbody,
    /// contains every plate collider and has at least one rendered mesh. Any failure returns null
    /// and the rig keeps its collider-derived axes.
    /// </summary>
    private static Transform? FindHopliteShieldPlatePivot(
        Holdable holdable, Rigidbody body, Collider[] plates)
    {
        if (holdable == null || body == null || plates is null || plates.Length == 0)
        {
            return null;
        }
        var transforms = holdable.GetComponentsInChildren<Transform>(true);
        Transform? pivot = null;
        for (var index = 0; index < transforms.Length; index++)
        {
            var candidate = transforms[index];
            if (candidate != null
                && string.Equals(candidate.name, "CP_Ancient_Shield001",
                    StringComparison.OrdinalIgnoreCase))
            {
                pivot = candidate;
                break;
            }
        }
        if (pivot == null || pivot == body.transform || !pivot.IsChildOf(body.transform)
            || pivot.GetComponent<Rigidbody>() != null)
        {
            return null;
        }
        for (var index = 0; index < plates.Length; index++)
        {
            if (plates[index] == null
                || (plates[index].transform != pivot && !plates[index].transform.IsChildOf(pivot)))
            {
                return null;
            }
        }
        var renderers = pivot.GetComponentsInChildren<Renderer>(true);
        var hasMeshSurface = false;
        for (var index = 0; index < renderers.Length; index++)
        {
            if (renderers[index] != null
                && renderers[index].GetComponent<MeshFilter>() != null)
            {
                hasMeshSurface = true;
                break;
            }
        }
        return hasMeshSurface ? pivot : null;
    }

    /// <summary>
    /// Averages the plate centres in body space, using each box or mesh collider's authored centre
    /// rather than its world bounds. With no usable plate it uses the fallback collider's bounds
    /// centre.
    /// </summary>
    private static Vector3 GetLocalShieldArrayCenter(
        Collider[] plates, Rigidbody body, Collider fallback)
    {
        if (body == null || body.transform == null || plates is null || plates.Length == 0)
        {
            return fallback == null ? Vector3.zero : body.transform.InverseTransformPoint(fallback.bounds.center);
        }
        var center = Vector3.zero;
        var count = 0;
        for (var index = 0; index < plates.Length; index++)
        {
            var collider = plates[index];
            if (collider == null)
            {
                continue;
            }
            var worldCenter = collider.bounds.center;
            if (collider is BoxCollider boxCollider)
            {
                worldCenter = boxCollider.transform.TransformPoint(boxCollider.center);
            }
            else if (collider is MeshCollider meshCollider && meshCollider.sharedMesh != null)
            {
                worldCenter = meshCollider.transform.TransformPoint(meshCollider.sharedMesh.bounds.center);
            }
            center += body.transform.InverseTransformPoint(worldCenter);
            count++;
        }
        if (count > 0)
        {
            return center / count;
        }
        return fallback == null ? Vector3.zero : body.transform.InverseTransformPoint(fallback.bounds.center);
    }

    /// <summary>
    /// Runs at most once per fixed time. It re-validates the rig, applies or restores holding
    /// strength, advances the transition, clears Aimed and roof leftovers once a transition ends,
    /// records grounding and measures overhead coverage. Finally it registers or unregisters
    /// depending on whether a non-native pose or a transition is pending.
    /// </summary>
    public void Sample()
    {
        if (_disposed)
        {
            return;
        }
        if (Mathf.Approximately(_lastSampleFixedTime, Time.fixedTime))
        {
            return;
        }
        _lastSampleFixedTime = Time.fixedTime;
        // Every captured link must still hold, and the collider must still be enabled on the same
        // body; any break restores strength and forces native.
        _hasValidRig = _unit != null && _weapon != null && _holdable != null
            && _body != null && _pid is not null && _nativeData is not null
            && _leftHandMarker != null && _rightHandMarker != null
            && _shieldCollider != null && _shieldCollider.enabled
            && _shieldCollider.attachedRigidbody == _body
            && _holdable.holdableData == _nativeData && _holdable.pidData == _pid
            && (WeaponHoldableRef is not null
                ? WeaponHoldableRef(_weapon) == _holdable
                : WeaponHoldableField is not null
                    && WeaponHoldableField.GetValue(_weapon) == _holdable);
        if (!_hasValidRig)
        {
            RestoreHoldingStrength();
            ForceNativeAndUnregister();
            return;
        }
        ApplyHoldingStrength();

        if (_transitionProgress < 1f)
        {
            _transitionProgress = HopliteReactiveShieldRules.AdvanceTransition(
                _transitionProgress,
                Time.fixedDeltaTime,
                _transitionDuration);
        }
        // Once a transition away from Aimed completes, the from-pose is updated and the aim
        // direction dropped, so a later transition does not blend from a stale aim.
        if (_transitionProgress >= 1f
            && _transitionFromPose == ShieldPose.Aimed
            && _desiredPose != ShieldPose.Aimed)
        {
            _transitionFromPose = _desiredPose;
            _hasAimDirection = false;
        }
        // Leaving a Hoplite roof also clears the formation frame and row once fully blended, so
        // rank logic does not carry into the next pose.
        if (_transitionProgress >= 1f && _transitionFromHopliteTestudoRoof
            && !_hopliteTestudoRoof)
        {
            _transitionFromHopliteTestudoRoof = false;
            _hasFormationFrame = false;
            _formationRow = -1;
        }
        if (IsGrounded)
        {
            _lastGroundedTime = Time.time;
        }

        // Coverage is measured before the eligibility exit, so IsOverhead stays current even for a
        // rig about to go native.
        SampleOverheadCoverage();

        // A dead, possessed, dropped or falling unit goes native immediately instead of blending.
        if (!IsAlive || IsPossessed || !IsHeld || IsFalling)
        {
            ForceNativeAndUnregister();
            return;
        }

        // The rig stays registered while a pose is requested or a transition is still running,
        // including a transition back to Native.
        if (IsHeld && !IsFalling && _hasValidRig)
        {
            if (_desiredPose != ShieldPose.Native || _transitionProgress < 1f)
            {
                Register();
            }
            else
            {
                Unregister();
            }
            return;
        }

        Unregister();
    }

    /// <summary>
    /// For rigs that never boost, puts back any multiplier left over; boosting rigs return without
    /// touching the PID.
    /// </summary>
    internal void MaintainHoldingStrength()
    {
        if (_disposed || _boostHoldingStrength)
        {
            return;
        }

        RestoreHoldingStrength();
    }

    public void SetDesiredPose(ShieldPose pose, float blend)
    {
        SetDesiredPose(pose, blend, 0);
    }

    /// <summary>
    /// A plain pose request drops any Hoplite ranked row, so the wall and rank logic stop applying.
    /// </summary>
    public void SetDesiredPose(ShieldPose pose, float blend, int poseVariant)
    {
        SetDesiredPose(
            pose,
            blend,
            poseVariant,
            hopliteTestudoRoof: false);
        if (_isHoplite)
        {
            _formationRow = -1;
        }
    }

    /// <summary>
    /// Marks a Hoplite Overhead testudo request as a roof; the formation row set by the caller is
    /// kept.
    /// </summary>
    internal void SetDesiredTestudoPose(ShieldPose pose, float blend, int poseVariant)
    {
        SetDesiredPose(
            pose,
            blend,
            poseVariant,
            _isHoplite && pose == ShieldPose.Overhead);
    }

    /// <summary>
    /// Requests the calibrated human left-arm Carry pose. Both Hoplite and
    /// Viking rigs share this grip convention; the request is only accepted
    /// when a calibrated target is available.
    /// </summary>
    internal bool TrySetHumanCarryPose(float blend)
    {
        // Binding is retried first because the eligibility test and the carry targets need the
        // live arm anchors.
        TryBindNativeSupportAnchors();
        if (!IsHumanLeftShield || !IsEligible || !HasHumanPoseTarget(ShieldPose.Carry))
        {
            return false;
        }
        SetDesiredPose(ShieldPose.Carry, blend, 0);
        // Eligibility checks can turn the request into Native, so success is read back from the
        // desired pose.
        return _desiredPose == ShieldPose.Carry;
    }

    /// <summary>
    /// A calibration entry must exist for this unit type and pose, and the torso must be present.
    /// </summary>
    private bool HasHumanPoseTarget(ShieldPose pose) =>
        _data != null && _data.torso != null
        && HumanShieldPoseCalibration.TryGet(
            _isHoplite, pose, out _, out _, out _, out _);

    /// <summary>
    /// Stores the wall slot before requesting the pose, because the pose targets read it. Row and
    /// column are floored at zero, lateral pitch is clamped so 3 becomes 2, and stagger and seam
    /// apply only outside testudo. The pose variant is derived from row and column.
    /// </summary>
    internal void SetDesiredShieldWallPose(
        ShieldPose pose,
        float blend,
        int row,
        int column,
        bool testudo,
        float lateralPitch = 1f,
        float bodyStaggerBlend = 0f,
        Vector3 seamTarget = default,
        bool hasSeamTarget = false)
    {
        _shieldWallPoseActive = pose == ShieldPose.Upright;
        _shieldWallTestudo = testudo;
        _shieldWallRow = Mathf.Max(0, row);
        _shieldWallColumn = Mathf.Max(0, column);
        _shieldWallLateralPitch = Mathf.Clamp(lateralPitch, 0.5f, 2f);
        _shieldWallBodyStaggerBlend = testudo ? 0f : Mathf.Clamp01(bodyStaggerBlend);
        _shieldWallSeamTarget = seamTarget;
        _shieldWallSeamTargetValid = !testudo && hasSeamTarget;
        var variant = ShieldWallPose.GetPoseVariant(_shieldWallRow, _shieldWallColumn);
        if (testudo)
        {
            SetDesiredTestudoPose(pose, blend, variant);
        }
        else
        {
            SetDesiredPose(pose, blend, variant, false);
            // The ranked row is kept only while the Upright wall is active.
            _formationRow = _shieldWallPoseActive ? _shieldWallRow : -1;
        }
    }

    /// <summary>
    /// Leaving Aimed drops projectile cover, and the aim direction survives only while Aimed is the
    /// target or the pose being left. An undefined pose or an ineligible unit blends back to native
    /// if the unit is alive, AI-controlled, holding and not falling, and snaps to native otherwise.
    /// </summary>
    private void SetDesiredPose(ShieldPose pose, float blend, int poseVariant, bool hopliteTestudoRoof)
    {
        if (_disposed)
        {
            return;
        }
        if (pose != ShieldPose.Aimed)
        {
            _projectileCoverActive = false;
            _projectileRaisedCover = false;
        }
        if (pose != ShieldPose.Aimed && _desiredPose != ShieldPose.Aimed
            && _transitionFromPose != ShieldPose.Aimed)
        {
            _hasAimDirection = false;
        }
        // Only the low two bits of the variant matter; see NormalizePoseVariant.
        poseVariant = NormalizePoseVariant(poseVariant);

        if (!Enum.IsDefined(typeof(ShieldPose), pose) || !IsEligible)
        {
            if (IsAlive && !IsPossessed && IsHeld && !IsFalling)
            {
                BeginTransition(ShieldPose.Native, blend, poseVariant, false);
            }
            else
            {
                ForceNativeAndUnregister();
            }
            return;
        }
        BeginTransition(pose, blend, poseVariant, hopliteTestudoRoof);
    }

    /// <summary>
    /// Turns the shield face toward the given world direction.
    /// </summary>
    public void SetAimDirection(Vector3 worldDirection, float blend)
    {
        // Ignored for near-zero directions and ineligible units, which leaves the previous request
        // in place.
        if (_disposed || worldDirection.sqrMagnitude < 0.001f || !IsEligible)
        {
            return;
        }
        _aimDirection = worldDirection.normalized;
        _hasAimDirection = true;
        _projectileCoverActive = false;
        _projectileRaisedCover = false;
        BeginTransition(ShieldPose.Aimed, blend, 0, false);
    }

    /// <summary>
    /// Turns the shield into protective cover facing an incoming projectile.
    /// </summary>
    public void SetProjectileCoverDirection(Vector3 worldDirection, float blend)
    {
        SetProjectileCoverDirection(worldDirection, blend, raisedCover: false);
    }

    /// <summary>Raised reactive cover may be selected for a high incoming line.</summary>
    public void SetProjectileCoverDirection(
        Vector3 worldDirection,
        float blend,
        bool raisedCover)
    {
        if (_disposed || worldDirection.sqrMagnitude < 0.001f || !IsEligible)
        {
            return;
        }
        _aimDirection = worldDirection.normalized;
        _hasAimDirection = true;
        _projectileCoverActive = true;
        // Switching between raised and plain cover invalidates the cached projectile target,
        // because each kind aims at a different height.
        if (_projectileRaisedCover != raisedCover)
        {
            _hasCachedProjectileRootTarget = false;
        }
        _projectileRaisedCover = raisedCover;
        BeginTransition(ShieldPose.Aimed, blend, 0, false);
    }

    public void SetFormationFrame(Vector3 heading, Vector3 slotPosition)
    {
        SetFormationFrame(heading, slotPosition, -1);
    }

    /// <summary>
    /// The heading is flattened to the horizontal; a vertical or zero heading clears the frame and
    /// the row.
    /// </summary>
    public void SetFormationFrame(Vector3 heading, Vector3 slotPosition, int row)
    {
        if (_disposed)
        {
            return;
        }
        heading = Vector3.ProjectOnPlane(heading, Vector3.up);
        if (heading.sqrMagnitude < 0.001f)
        {
            _hasFormationFrame = false;
            _formationRow = -1;
            return;
        }
        _formationHeading = heading.normalized;
        _formationSlotPosition = slotPosition;
        _formationRow = row;
        _hasFormationFrame = true;
    }

    /// <summary>
    /// Restarts the blend only when the pose, variant or roof flag changes, saving the old state as
    /// the from side. An identical repeat request keeps the running progress but still updates the
    /// roof flag and the duration, which is floored at 0.05 s. An unfinished transition registers
    /// the rig.
    /// </summary>
    private void BeginTransition(ShieldPose pose, float duration, int poseVariant, bool hopliteTestudoRoof)
    {
        if (pose != _desiredPose || poseVariant != _poseVariant
            || hopliteTestudoRoof != _hopliteTestudoRoof)
        {
            _transitionFromPose = _desiredPose;
            _transitionFromVariant = _poseVariant;
            _transitionFromHopliteTestudoRoof = _hopliteTestudoRoof;
            _desiredPose = pose;
            _poseVariant = poseVariant;
            _transitionProgress = 0f;
        }
        _hopliteTestudoRoof = hopliteTestudoRoof;
        _transitionDuration = Mathf.Max(0.05f, duration);
        if (_transitionProgress < 1f)
        {
            Register();
        }
    }

    /// <summary>
    /// Hard reset. Every joint and collision override is restored first, then all pose, aim,
    /// formation and overhead state is cleared with progress set to 1, and the rig leaves
    /// ActiveRigs. The plate pivot and holding strength have their own restore paths.
    /// </summary>
    private void ForceNativeAndUnregister()
    {
        SetRaisedNeckJointOverride(false);
        SetNeckRollLimitOverride(false);
        SetRaisedShoulderLimitOverride(false);
        SetRaisedHeldGripJointOverride(false);
        SetOwnHeadShieldCollisionSuppression(false);
        _hasFormationFrame = false;
        _hopliteTestudoRoof = false;
        _transitionFromHopliteTestudoRoof = false;
        _formationRow = -1;
        _aimDirection = Vector3.zero;
        _hasAimDirection = false;
        _transitionFromPose = ShieldPose.Native;
        _desiredPose = ShieldPose.Native;
        _poseVariant = 0;
        _transitionFromVariant = 0;
        _transitionProgress = 1f;
        _transitionDuration = 0.05f;
        _overheadOrientationValid = false;
        _overheadRayHit = false;
        _overheadCoverage = false;
        _overheadHitHeight = float.NegativeInfinity;
        _lastOverheadCoverageTime = float.NegativeInfinity;
        Unregister();
    }

    /// <summary>
    /// Does nothing after disposal.
    /// </summary>
    internal void RestoreNativeImmediately()
    {
        if (_disposed)
        {
            return;
        }

        ForceNativeAndUnregister();
    }

    /// <summary>
    /// Passes the live multiplier, the saved original and the last applied value to
    /// ApplyHoldingGain, which also returns the original to keep. The has-original flags then stay
    /// set until RestoreHoldingStrength clears them.
    /// </summary>
    private void ApplyHoldingStrength()
    {
        if (!_boostHoldingStrength || _pid is null)
        {
            return;
        }

        _appliedHoldingForceMultiplier =
            ShieldCohesionMath.ApplyHoldingGain(
                _pid.holdingForceMultiplier,
                _originalHoldingForceMultiplier,
                _appliedHoldingForceMultiplier,
                _hasOriginalHoldingForceMultiplier,
                HoldingStrengthGain,
                out _originalHoldingForceMultiplier);
        _hasOriginalHoldingForceMultiplier = true;
        _pid.holdingForceMultiplier = _appliedHoldingForceMultiplier;

        _appliedHoldingTorqueMultiplier =
            ShieldCohesionMath.ApplyHoldingGain(
                _pid.holdingTorqueMultiplier,
                _originalHoldingTorqueMultiplier,
                _appliedHoldingTorqueMultiplier,
                _hasOriginalHoldingTorqueMultiplier,
                HoldingStrengthGain,
                out _originalHoldingTorqueMultiplier);
        _hasOriginalHoldingTorqueMultiplier = true;
        _pid.holdingTorqueMultiplier = _appliedHoldingTorqueMultiplier;
    }

    /// <summary>
    /// Any exception while building the field reference leaves the reflective fallback in use.
    /// </summary>
    private static AccessTools.FieldRef<Weapon, Holdable?>? CreateWeaponHoldableRef()
    {
        try
        {
            return WeaponHoldableField is null
                ? null
                : AccessTools.FieldRefAccess<Weapon, Holdable?>(WeaponHoldableField);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes back each saved original only when ShouldRestoreHoldingMultiplier accepts the current
    /// value against what this rig applied. The saved state is dropped either way.
    /// </summary>
    private void RestoreHoldingStrength()
    {
        if (_pid is null)
        {
            return;
        }

        if (_hasOriginalHoldingForceMultiplier
            && ShieldCohesionMath.ShouldRestoreHoldingMultiplier(
                _pid.holdingForceMultiplier,
                _appliedHoldingForceMultiplier))
        {
            _pid.holdingForceMultiplier = _originalHoldingForceMultiplier;
        }
        if (_hasOriginalHoldingTorqueMultiplier
            && ShieldCohesionMath.ShouldRestoreHoldingMultiplier(
                _pid.holdingTorqueMultiplier,
                _appliedHoldingTorqueMultiplier))
        {
            _pid.holdingTorqueMultiplier = _originalHoldingTorqueMultiplier;
        }

        _hasOriginalHoldingForceMultiplier = false;
        _hasOriginalHoldingTorqueMultiplier = false;
    }

    /// <summary>
    /// Measures whether the shield covers the head from above. The face must be within about 35
    /// degrees of vertical (|dot with up| at least 0.82). An upward ray from 0.75 below the head,
    /// 2.5 long, is then cast against the main collider, or against every plate for a Hoplite roof.
    /// Coverage needs the highest hit at least OverheadHeadClearance above the crown.
    /// </summary>
    private void SampleOverheadCoverage()
    {
        _overheadCoverage = false;
        _overheadRayHit = false;
        _overheadHitHeight = float.NegativeInfinity;
        if (_shieldCollider == null || _data == null || _data.head == null)
        {
            _overheadOrientationValid = false;
            _lastOverheadCoverageTime = float.NegativeInfinity;
            return;
        }
        _overheadOrientationValid = Mathf.Abs(Vector3.Dot(FaceNormal, Vector3.up)) >= 0.82f;
        if (!_overheadOrientationValid)
        {
            _lastOverheadCoverageTime = float.NegativeInfinity;
            return;
        }

        var headPosition = _data.head.position;
        // Starting below the head lets the ray reach plates that sit low around it; the ray covers
        // up to 1.75 above the head pivot.
        var ray = new Ray(headPosition - Vector3.up * 0.75f, Vector3.up);
        // Only ray-intersected plates contribute; their elevated centre or bounds
        // alone cannot induce overhead coverage.
        for (var index = 0;
            index < ((_isHoplite && _hopliteTestudoRoof) ? _shieldPlateColliders.Length : 1);
            index++)
        {
            var collider = _isHoplite && _hopliteTestudoRoof
                ? _shieldPlateColliders[index]
                : _shieldCollider;
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy
                || !collider.Raycast(ray, out var hit, 2.5f))
            {
                continue;
            }
            if (!_overheadRayHit || hit.point.y > _overheadHitHeight)
            {
                _overheadHitHeight = hit.point.y;
            }
            _overheadRayHit = true;
        }
        if (!_overheadRayHit)
        {
            return;
        }

        _overheadCoverage = _overheadHitHeight >= HeadCrownHeight + OverheadHeadClearance;
        if (_overheadCoverage)
        {
            _lastOverheadCoverageTime = Time.time;
        }
    }

    /// <summary>
    /// Example: a crown at 1.80 needs a hit at 1.845. A hit at 1.76 passes the relaxed 1.745 test
    /// and counts as overhead if coverage last held within 0.25 s. No valid orientation or no hit
    /// always returns false.
    /// </summary>
    internal static bool IsMeasuredOverhead(
        bool orientationValid,
        bool rayHit,
        bool currentCoverage,
        float hitHeight,
        float headHeight,
        float lastCoverageTime,
        float now)
    {
        if (!orientationValid || !rayHit)
        {
            return false;
        }
        return currentCoverage
            || (hitHeight >= headHeight + OverheadHeadClearance - OverheadWobbleTolerance
                && now - lastCoverageTime <= OverheadWobbleGraceSeconds);
    }

    /// <summary>
    /// Leaves the rig unregistered when another live rig already owns the PID key. An
    /// ArgumentException from Add means the key appeared in the meantime; the rig counts as
    /// registered only if that entry is this rig.
    /// </summary>
    private void Register()
    {
        if (_registered || _disposed || _pid is null || !_hooksInstalled)
        {
            return;
        }

        try
        {
            if (ActiveRigs.TryGetValue(_pid, out var existing))
            {
                if (!ReferenceEquals(existing, this))
                {
                    return;
                }
            }
            else
            {
                ActiveRigs.Add(_pid, this);
            }
            _registered = true;
        }
        catch (ArgumentException)
        {
            if (ActiveRigs.TryGetValue(_pid, out var raced) && ReferenceEquals(raced, this))
            {
                _registered = true;
            }
        }
    }

    /// <summary>
    /// Restores every joint and collision override even when not registered, and removes the
    /// ActiveRigs entry only if this rig owns it.
    /// </summary>
    private void Unregister()
    {
        SetRaisedNeckJointOverride(false);
        SetNeckRollLimitOverride(false);
        SetRaisedShoulderLimitOverride(false);
        SetRaisedHeldGripJointOverride(false);
        SetOwnHeadShieldCollisionSuppression(false);
        if (_registered && _pid is not null)
        {
            ActiveRigs.Remove(_pid);
        }
        _registered = false;
    }

    /// <summary>
    /// Adds a lease unless the rig is disposed; the same instance is returned either way.
    /// </summary>
    private ShieldRig AcquireLease()
    {
        if (!_disposed)
        {
            _leaseCount++;
        }
        return this;
    }

    /// <summary>
    /// Drops one lease; the physical rig is retired only with the last one.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        if (_leaseCount > 1)
        {
            _leaseCount--;
            return;
        }

        Retire();
    }

    /// <summary>
    /// Runs once. It restores holding strength and native state, puts the plate pivot back, leaves
    /// LiveRigs and frees the canonical key so a new rig can be built on this PID.
    /// </summary>
    private void Retire()
    {
        if (_disposed) return;
        _disposed = true;
        _leaseCount = 0;
        RestoreHoldingStrength();
        ForceNativeAndUnregister();
        RestoreHoplitePlatePivot();
        LiveRigs.Remove(this);
        _lastHopliteWallPivotWriteFixedTime = float.NegativeInfinity;

        if (_pid is not null)
        {
            CanonicalRigs.Remove(_pid);
        }
    }

    /// <summary>
    /// Retires from the end so that removals made by Retire do not skip entries, then clears
    /// whatever remains and resets the roster stamps.
    /// </summary>
    public static void DisposeAll()
    {
        for (var index = LiveRigs.Count - 1; index >= 0; index--)
        {
            var rig = LiveRigs[index];
            if (rig is not null)
            {
                rig.Retire();
            }
        }
        LiveRigs.Clear();
        _lastNotchRosterFixedTime = float.NegativeInfinity;
        _lastPoseAssistRosterFixedTime = float.NegativeInfinity;
    }

    /// <summary>
    /// Static roster pass that runs at most once per fixed time, however many callers invoke it.
    /// </summary>
    internal static void FixedUpdateHopliteNotchRolls()
    {
        if (Mathf.Approximately(_lastNotchRosterFixedTime, Time.fixedTime))
        {
            return;
        }
        _lastNotchRosterFixedTime = Time.fixedTime;
        for (var index = 0; index < LiveRigs.Count; index++)
        {
            var rig = LiveRigs[index];
            if (rig is not null)
            {
                rig.FixedUpdateHopliteNotchRoll();
            }
        }
    }

    // Runs each live rig's pose assist at most once per fixed tick.
    internal static void FixedUpdatePoseAssists()
    {
        if (Mathf.Approximately(_lastPoseAssistRosterFixedTime, Time.fixedTime))
        {
            return;
        }
        _lastPoseAssistRosterFixedTime = Time.fixedTime;
        for (var index = 0; index < LiveRigs.Count; index++)
        {
            var rig = LiveRigs[index];
            if (rig is not null)
            {
                rig.FixedUpdatePoseAssist();
            }
        }
    }

    /// <summary>
    /// Per-rig guard against a second run in the same tick. It runs for every live rig, registered
    /// or not, so overrides left on a rig that went native still get switched off. Anchors are
    /// bound before the shield correction and the elbow assist, which both need them.
    /// </summary>
    private void FixedUpdatePoseAssist()
    {
        if (Mathf.Approximately(_lastPoseAssistFixedTime, Time.fixedTime))
        {
            return;
        }
        _lastPoseAssistFixedTime = Time.fixedTime;
        TryBindNativeSupportAnchors();
        ApplyOverheadCorrection();
        ApplyHumanElbowAssist();
    }

    /// <summary>
    /// Rotates or re-poses the Hoplite plate pivot. An active guard (projectile cover, human carry,
    /// wall or testudo overhead) computes a notch roll around the plate normal, and for the human
    /// wall a full world rotation about the hand grip. Leaving a guard rolls the plate back toward
    /// native before it goes idle, and every write goes through the throttled
    /// SetHoplitePlatePivotPose.
    /// </summary>
    private void FixedUpdateHopliteNotchRoll()
    {
        if (_hopliteShieldPlatePivot == null || _body == null
            || Mathf.Approximately(_lastNotchPivotFixedTime, Time.fixedTime))
        {
            return;
        }

        // An active guard needs a Hoplite one-handed grip, eligibility and one of the guard poses.
        var activeGuard = _isHoplite && IsOneHandedGrip && IsEligible && !IsPossessed
            && (((_projectileCoverActive && _desiredPose == ShieldPose.Aimed))
                || (_desiredPose == ShieldPose.Carry && IsHumanLeftShield)
                || ((_shieldWallPoseActive && _desiredPose == ShieldPose.Upright)
                || (_shieldWallTestudo && _desiredPose == ShieldPose.Overhead)));
        // A guard that just turned off leaves a restore pending until the roll and the wall
        // alignment settle back near zero.
        var restoringGuard = _notchUpdateStateInitialized && _lastNotchActiveGuard
            && !activeGuard;
        if (restoringGuard) _notchRestorePending = true;
        // Nothing to do when there is no guard, no wall alignment and no pending restore, and the
        // roll already sits within 0.01 degrees of zero.
        if (!activeGuard && !_hopliteWallAlignInitialized && !_notchRestorePending
            && Mathf.Abs(_currentHopliteNotchRollDegrees) <= 0.01f)
        {
            return;
        }
        var activationChanged = !_notchUpdateStateInitialized
            || _lastNotchDesiredPose != _desiredPose
            || _lastNotchActiveGuard != activeGuard
            || _lastNotchProjectileCover != _projectileCoverActive
            || _lastNotchWallPoseActive != _shieldWallPoseActive
            || _lastNotchWallTestudo != _shieldWallTestudo;
        // Idle updates are spread over phase buckets; active guards and changes run every tick.
        if (!(activeGuard && _desiredPose != ShieldPose.Carry) && !activationChanged)
        {
            // Multiplies the unit's instance id by a fixed constant and keeps the top two bits
            // through the unsigned shift, giving a phase offset of 0, 1/60, 2/60 or 3/60 s, so
            // idle units do not all land in the same 1/15 s bucket.
            var idleOffset = ((_unit == null ? 0 : _unit.GetInstanceID()) * unchecked((int)0x9E3779B1) >>> 30) * 0.0166666675f;
            var phaseBucket = Mathf.FloorToInt((Time.fixedTime + idleOffset) / HopliteNotchIdleUpdateInterval);
            if (_lastNotchPhaseBucket == phaseBucket)
            {
                return;
            }
            _lastNotchPhaseBucket = phaseBucket;
        }
        // The time since the last pivot update scales the maximum rotation step. A changed input
        // or a first run uses one fixed step, so the first move is not oversized.
        var elapsedSeconds = activationChanged || float.IsNegativeInfinity(_lastNotchPivotFixedTime)
            ? Time.fixedDeltaTime
            : Mathf.Max(Time.fixedDeltaTime, Time.fixedTime - _lastNotchPivotFixedTime);
        _lastNotchPivotFixedTime = Time.fixedTime;
        _notchUpdateStateInitialized = true;
        _lastNotchDesiredPose = _desiredPose;
        _lastNotchActiveGuard = activeGuard;
        _lastNotchProjectileCover = _projectileCoverActive;
        _lastNotchWallPoseActive = _shieldWallPoseActive;
        _lastNotchWallTestudo = _shieldWallTestudo;

        // Normal and base right axis of the plate, rebuilt in world space from the parent frame.
        var parent = _hopliteShieldPlatePivot.parent;
        var notchNormal = (parent == null
            ? _hopliteShieldPlateLocalNormal
            : parent.TransformDirection(_hopliteShieldPlateLocalNormal)).normalized;
        var baseRight = (parent == null
            ? _hopliteShieldPlateBaseLocalRotation * Vector3.right
            : parent.TransformDirection(_hopliteShieldPlateBaseLocalRotation * Vector3.right));
        var referenceCenter = _body.transform.TransformPoint(_localShieldArrayCenter);
        var humanWall = _isHoplite && IsHumanLeftShield && _shieldWallPoseActive
            && !_shieldWallTestudo && _desiredPose == ShieldPose.Upright;
        // Right reference: the character's right for the human wall, the direction from the plate
        // centre to the right hand for other active guards, and the native plate right otherwise.
        var rightReference = humanWall
            ? (_data == null || _data.characterForwardObject == null
                ? (_unit == null ? baseRight : _unit.transform.right)
                : _data.characterForwardObject.right)
            : activeGuard && _data != null && _data.rightHand != null
                ? _data.rightHand.position - referenceCenter
                : baseRight;
        var headingReference = _data == null || _data.characterForwardObject == null
            ? (_unit == null ? Vector3.right : _unit.transform.right)
            : _data.characterForwardObject.right;
        var headingRight = Vector3.ProjectOnPlane(headingReference, notchNormal);
        // When the character's right lies along the plate normal, the forward axis is used instead
        // so the helper still gets a usable heading.
        if (headingRight.sqrMagnitude < 0.001f)
        {
            headingReference = _data == null || _data.characterForwardObject == null
                ? (_unit == null ? Vector3.forward : _unit.transform.forward)
                : _data.characterForwardObject.forward;
        }
        if (!ShieldGeometryMath.TryCalculateNotchRollDegrees(
            baseRight,
            notchNormal,
            rightReference,
            headingReference,
            0f,
            false,
            out var requestedRoll))
        {
            return;
        }

        // The roll moves at most 540 degrees per second, which is 10.8 degrees at a 0.02 s step,
        // and the total is kept within ±179.
        var maximumStep = 540f * elapsedSeconds;
        var rollStep = Mathf.Clamp(
            Mathf.DeltaAngle(_currentHopliteNotchRollDegrees, requestedRoll),
            -maximumStep,
            maximumStep);
        _currentHopliteNotchRollDegrees = Mathf.Clamp(
            _currentHopliteNotchRollDegrees + rollStep,
            -179f,
            179f);
        // The roll is applied in the pivot's own frame, about the stored normal mapped back
        // through the base rotation.
        var localNormal = Quaternion.Inverse(_hopliteShieldPlateBaseLocalRotation)
            * _hopliteShieldPlateLocalNormal;
        var localRotation = _hopliteShieldPlateBaseLocalRotation
            * Quaternion.AngleAxis(_currentHopliteNotchRollDegrees, localNormal);
        var humanWallBasisReady = false;
        var nativeParentRotation = parent == null
            ? _hopliteShieldPlateBaseLocalRotation
            : parent.rotation * _hopliteShieldPlateBaseLocalRotation;
        var targetWorldRotation = nativeParentRotation;
        // For the human wall the plate is aligned to the calibrated wall rotation. The target
        // keeps the plate's native offset from its parent frame, but turns the array normal to the
        // wall normal, with the character's right projected into the face.
        if (humanWall && _hasFormationFrame && TryGetHumanPoseRootRotation(
            ShieldPose.Upright,
            out var humanWallRoot))
        {
            var worldArrayNormal = humanWallRoot * _localFaceNormal;
            var worldNormal = parent == null
                ? _hopliteShieldPlateLocalNormal
                : parent.TransformDirection(_hopliteShieldPlateLocalNormal);
            var characterReference = _data == null || _data.characterForwardObject == null
                ? (_unit == null ? Vector3.right : _unit.transform.right)
                : _data.characterForwardObject.right;
            var characterRight = Vector3.ProjectOnPlane(characterReference, worldArrayNormal);
            characterRight = characterRight.normalized;
            // Falls back to a horizontal right across the face when the character's right runs
            // along the normal.
            if (characterRight.sqrMagnitude < 0.001f)
            {
                characterRight = Vector3.ProjectOnPlane(
                    Vector3.Cross(Vector3.up, worldArrayNormal), worldArrayNormal).normalized;
            }
            var characterDown = Vector3.Cross(worldArrayNormal, characterRight).normalized;
            var nativePlateUp = parent == null
                ? _hopliteShieldPlateBaseLocalRotation * Vector3.up
                : parent.TransformDirection(_hopliteShieldPlateBaseLocalRotation * Vector3.up);
            if (worldNormal.sqrMagnitude > 0.001f && nativePlateUp.sqrMagnitude > 0.001f
                && worldArrayNormal.sqrMagnitude > 0.001f
                && characterDown.sqrMagnitude > 0.001f)
            {
                var nativePlateRotation = Quaternion.LookRotation(
                    worldNormal.normalized,
                    nativePlateUp.normalized);
                targetWorldRotation = Quaternion.LookRotation(
                    worldArrayNormal.normalized,
                    characterDown)
                    * Quaternion.Inverse(nativePlateRotation)
                    * nativeParentRotation;
                humanWallBasisReady = true;
            }
        }
        // Seed the wall alignment from the current pivot, then rotate toward the target.
        if (humanWallBasisReady)
        {
            // The smoothed rotation is seeded from the pivot's current rotation with the notch
            // roll removed, so the alignment starts where the plate actually is.
            if (!_hopliteWallAlignInitialized)
            {
                _currentHopliteWallPivotWorldRotation =
                    _hopliteShieldPlatePivot.rotation * Quaternion.Inverse(
                        Quaternion.AngleAxis(
                            _currentHopliteNotchRollDegrees,
                            localNormal));
                _hopliteWallAlignInitialized = true;
            }
            _currentHopliteWallPivotWorldRotation = Quaternion.RotateTowards(
                _currentHopliteWallPivotWorldRotation,
                targetWorldRotation,
                540f * elapsedSeconds);
        }
        else if (_hopliteWallAlignInitialized)
        {
            // Leaving the wall, rotate back toward the native frame before releasing it.
            _currentHopliteWallPivotWorldRotation = Quaternion.RotateTowards(
                _currentHopliteWallPivotWorldRotation,
                nativeParentRotation,
                540f * elapsedSeconds);
            // Wall alignment stays on until the rotation is within 0.1 degrees of native, so the
            // plate never snaps back.
            if (Quaternion.Angle(_currentHopliteWallPivotWorldRotation, nativeParentRotation)
                < 0.1f)
            {
                _hopliteWallAlignInitialized = false;
            }
        }
        var notchCenterWorld = referenceCenter;
        if (humanWallBasisReady || _hopliteWallAlignInitialized)
        {
            var desiredParentDelta = _currentHopliteWallPivotWorldRotation
                * Quaternion.Inverse(nativeParentRotation);
            localRotation = parent == null
                ? _currentHopliteWallPivotWorldRotation
                : Quaternion.Inverse(parent.rotation) * _currentHopliteWallPivotWorldRotation;
            // The swing pivot is the live left hand, or the stored grip point on the body when the
            // hand is not bound.
            var pivotPosition = _nativeSupportHand != null
                ? _nativeSupportHand.position
                : _body.transform.TransformPoint(Vector3.Scale(
                    _nativeSupportGripLocal, _body.transform.lossyScale));
            // Rotate the plate centre about the grip so the hand stays the shared pivot.
            notchCenterWorld = pivotPosition + desiredParentDelta * (referenceCenter - pivotPosition);
        }
        // Front-row human wall: the plate centre is shifted sideways toward the formation slot by
        // at most 0.15. A 0.30 lateral error, for example, moves it 0.15. The lateral axis is the
        // cross product of world up and the heading, which is the heading's right.
        if (humanWall && _formationRow == 0 && _hasFormationFrame)
        {
            var lateralAxis = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(
                _formationHeading, Vector3.up)).normalized;
            if (lateralAxis.sqrMagnitude > 0.5f)
            {
                var desiredLateral = Vector3.Dot(_formationSlotPosition - _body.position, lateralAxis);
                var actualLateral = Vector3.Dot(notchCenterWorld - _body.position, lateralAxis);
                var wallLateralError = Mathf.Clamp(
                    desiredLateral - actualLateral,
                    -0.15f,
                    0.15f);
                notchCenterWorld += lateralAxis * wallLateralError;
            }
        }
        // The pivot-to-centre offset, multiplied by the pivot's local scale and rotated by the new
        // local rotation, gives the world offset to subtract from the centre.
        var localCenterOffset = Vector3.Scale(
            _hopliteShieldPlateCenterOffsetLocal, _hopliteShieldPlatePivot.localScale);
        var worldOffset = parent == null
            ? localRotation * localCenterOffset
            : parent.TransformVector(localRotation * localCenterOffset);
        // A pending restore is settled once both the requested and the current roll are under 0.05
        // degrees and the wall alignment has ended; that write is forced and clears the pending
        // flag.
        var restoreSettled = _notchRestorePending
            && Mathf.Abs(requestedRoll) < 0.05f
            && Mathf.Abs(_currentHopliteNotchRollDegrees) < 0.05f
            && !_hopliteWallAlignInitialized;
        // The write is forced on input changes and on settling; coalescing applies only to a
        // steady human wall without projectile cover.
        SetHoplitePlatePivotPose(
            localRotation,
            notchCenterWorld,
            worldOffset,
            parent,
            activationChanged || restoreSettled,
            humanWall && !_projectileCoverActive
                && !activationChanged && !restoreSettled);
        if (restoreSettled)
        {
            _notchRestorePending = false;
        }
    }

    /// <summary>
    /// Turns a desired world centre and world offset into the pivot's world pose and writes it.
    /// Unless forced, it skips writes under 0.5 degrees and 2 mm, and for a steady wall it also
    /// skips writes under 1.75 degrees and 8 mm within 1/30 s of the last write.
    /// </summary>
    private void SetHoplitePlatePivotPose(
        Quaternion localRotation,
        Vector3 centerWorld,
        Vector3 offsetWorld,
        Transform? parent,
        bool force = false,
        bool coalesceSteadyWall = false)
    {
        // This value is the pivot's world position that puts the plate centre at centerWorld. It
        // is converted to parent space only to compare against the pivot's current local position.
        var worldPosition = centerWorld - offsetWorld;
        var desiredPosition = parent == null ? worldPosition : parent.InverseTransformPoint(worldPosition);
        var pivot = _hopliteShieldPlatePivot!;
        if (!force)
        {
            var rotationError = Quaternion.Angle(pivot.localRotation, localRotation);
            var positionError = (pivot.localPosition - desiredPosition).sqrMagnitude;
            if (rotationError <= HopliteNotchRotationWriteThreshold
                && positionError <= HopliteNotchPositionWriteThresholdSquared)
            {
                return;
            }
            if (coalesceSteadyWall
                && rotationError <= HopliteWallPivotCoalesceRotationDegrees
                && positionError <= HopliteWallPivotCoalescePositionThresholdSquared
                && Time.fixedTime - _lastHopliteWallPivotWriteFixedTime
                    < HopliteWallPivotCoalesceInterval)
            {
                return;
            }
        }
        var worldRotation = parent == null
            ? localRotation
            : parent.rotation * localRotation;
        pivot.SetPositionAndRotation(worldPosition, worldRotation);
        _lastHopliteWallPivotWriteFixedTime = Time.fixedTime;
    }

    /// <summary>
    /// Returns the plate pivot to its captured prefab-local rotation around the
    /// native array centre.
    /// </summary>
    private void RestoreHoplitePlatePivot()
    {
        if (_hopliteShieldPlatePivot == null || _body == null)
        {
            return;
        }
        var parent = _hopliteShieldPlatePivot.parent;
        var nativeCenter = _body.transform.TransformPoint(_localShieldArrayCenter);
        var centerOffset = Vector3.Scale(
            _hopliteShieldPlateCenterOffsetLocal, _hopliteShieldPlatePivot.localScale);
        var worldOffset = parent == null
            ? _hopliteShieldPlateBaseLocalRotation * centerOffset
            : parent.TransformVector(_hopliteShieldPlateBaseLocalRotation * centerOffset);
        // Forced so the restore always lands; the roll and the pending restore are cleared
        // afterwards.
        SetHoplitePlatePivotPose(
            _hopliteShieldPlateBaseLocalRotation,
            nativeCenter,
            worldOffset,
            parent,
            force: true);
        _currentHopliteNotchRollDegrees = 0f;
        _notchRestorePending = false;
    }

    /// <summary>
    /// The prefixes rewrite targets only while the rig is live, registered, valid and eligible and
    /// has a non-native pose or a running transition.
    /// </summary>
    private bool CanApplyPose => !_disposed && _registered && _hasValidRig
        && (_desiredPose != ShieldPose.Native || _transitionProgress < 1f) && IsEligible;

    /// <summary>
    /// Per-tick shield correction. It updates damage timing and switches each joint and collision
    /// override on or off for the current state. For projectile cover, overhead or the ranked
    /// Hoplite wall it then pushes the shield body toward the pose rotation and position with
    /// spring accelerations relative to the main body, and finally braces the Hoplite head.
    /// </summary>
    private void ApplyOverheadCorrection()
    {
        var aimedCover = _projectileCoverActive && _desiredPose == ShieldPose.Aimed;
        // Damage is noted here too, so a hit this tick pauses the overrides switched just below.
        if (_data != null && _data.health < _lastHeadHealth - 0.001f)
        {
            _lastHeadDamageTime = Time.time;
            _lastHeadHealth = _data.health;
        }
        // Ranked, non-testudo Upright wall of a left-handed Hoplite while not in projectile cover.
        var humanWallCollisionActive = _isHoplite && IsHumanLeftShield
            && !_shieldWallTestudo && _formationRow >= 0
            && !aimedCover
            && _desiredPose == ShieldPose.Upright && _shieldWallPoseActive;
        // Raising above the torso is allowed only when grounded, alive and AI-controlled, at least
        // 0.3 s after damage, and in raised cover or overhead.
        var torsoRaiseSafe = IsHumanLeftShield && IsGrounded && IsAlive && !IsPossessed
            && (Time.time - _lastHeadDamageTime >= 0.3f)
            && ((aimedCover && _projectileRaisedCover)
                || _desiredPose == ShieldPose.Overhead);
        SetRaisedNeckJointOverride(
            torsoRaiseSafe || humanWallCollisionActive);
        SetNeckRollLimitOverride(humanWallCollisionActive && _formationRow == 0);
        SetRaisedShoulderLimitOverride(torsoRaiseSafe);
        SetRaisedHeldGripJointOverride(torsoRaiseSafe || humanWallCollisionActive);
        // Head and shield collisions are suppressed for a raised pose only until the transition is
        // 97% done, but for the whole duration of the human wall.
        var raisedCollisionSafe = torsoRaiseSafe && _transitionProgress < 0.97f;
        SetOwnHeadShieldCollisionSuppression(raisedCollisionSafe || humanWallCollisionActive);
        // Only these three states are driven here; Carry and plain Upright rely on the hooked
        // target rewriting alone.
        if (!CanApplyPose
            || (!aimedCover && _desiredPose != ShieldPose.Overhead && !humanWallCollisionActive)
            || _body.isKinematic || _data.head == null)
        {
            return;
        }

        var blend = SmoothTransition;
        if (blend <= 0f)
        {
            return;
        }

        // Overhead and wall corrections both take the Overhead facing; the wall swaps in the
        // Upright rotation and position below.
        var renderedPose = aimedCover ? ShieldPose.Aimed : ShieldPose.Overhead;
        var facing = PoseFacingFor(renderedPose);
        Quaternion poseRotation;
        bool rotationReady;
        if (aimedCover)
        {
            rotationReady = TryGetAimedRootRotation(facing, out poseRotation);
        }
        else if (humanWallCollisionActive)
        {
            rotationReady = TryGetHumanPoseRootRotation(ShieldPose.Upright, out poseRotation);
        }
        else
        {
            // Tries the calibrated human overhead rotation first, then the generic overhead
            // rotation for the current roof flag.
            rotationReady = TryGetHumanPoseRootRotation(ShieldPose.Overhead, out poseRotation)
                || TryGetOverheadRootRotation(facing, _hopliteTestudoRoof, out poseRotation);
        }
        if (!rotationReady)
        {
            return;
        }

        // The rotation error is measured against the pose rotation and damped against the main
        // body's angular velocity, so the shield follows a turning unit instead of resisting it.
        var rotationError = RotationErrorRadians(_body.rotation, poseRotation);
        _lastPoseRotationErrorDegrees = rotationError.magnitude * Mathf.Rad2Deg;
        var bodyAngular = _body.angularVelocity;
        var targetBody = GetTargetFrameBody();
        var targetAngular = targetBody == null ? Vector3.zero : targetBody.angularVelocity;
        // Raised gains apply to human raised cover, human overhead and the wall.
        var raisedState = (IsHumanLeftShield && ((aimedCover && _projectileRaisedCover)
            || _desiredPose == ShieldPose.Overhead)) || humanWallCollisionActive;
        var acceleration = ComputeSpringAcceleration(
            rotationError,
            bodyAngular - targetAngular,
            raisedState ? RaisedHumanRotationSpring : OverheadRotationSpring,
            raisedState ? RaisedHumanRotationDamping : OverheadRotationDamping,
            raisedState ? RaisedHumanRotationMaximum : MaximumRotationAcceleration) * blend;
        _body.AddTorque(acceleration, ForceMode.Acceleration);

        var positionPose = humanWallCollisionActive ? ShieldPose.Upright : renderedPose;
        // The position target comes from the same routine the AddForce hook uses, with the current
        // body position as the native value.
        var positionTarget = PositionTargetForPose(
            positionPose,
            _body.position,
            facing,
            _poseVariant,
            _hopliteTestudoRoof);
        _lastPoseTargetPosition = positionTarget;
        _lastPosePositionError = Vector3.Distance(positionTarget, _body.position);
        // The main body's velocity at the target point is subtracted, so damping acts only on
        // motion relative to the unit.
        var targetVelocity = targetBody == null
            ? Vector3.zero
            : targetBody.GetPointVelocity(positionTarget);
        var positionAcceleration = ComputeSpringAcceleration(
            positionTarget - _body.position,
            _body.GetPointVelocity(positionTarget) - targetVelocity,
            raisedState ? RaisedHumanPositionSpring : OverheadPositionSpring,
            raisedState ? RaisedHumanPositionDamping : OverheadPositionDamping,
            raisedState ? RaisedHumanPositionMaximum : MaximumPositionAcceleration) * blend;
        _body.AddForce(positionAcceleration, ForceMode.Acceleration);
        // The head brace runs only for a Hoplite one-handed grip in projectile cover or the wall;
        // roll bracing is added for the wall alone.
        if ((aimedCover || humanWallCollisionActive) && _isHoplite && IsOneHandedGrip)
        {
            ApplyHopliteHeadPitchCorrection(blend);
            if (humanWallCollisionActive)
            {
                ApplyHopliteHeadRollCorrection(blend);
            }
        }
    }

    /// <summary>
    /// Strengthens the neck drive and narrows its x limits while raising or holding the wall. On
    /// top of the caller's test it requires a left-hand human grip, grounding, ragdoll control, a
    /// living AI-controlled unit, a non-kinematic head, 0.3 s since damage, head spin under 25
    /// rad/s and shield speed under 15 m/s. It acts only on state changes, saving native settings
    /// on entry and restoring them on exit.
    /// </summary>
    private void SetRaisedNeckJointOverride(bool active)
    {
        if (!_hasNativeNeckJointSettings || _headNeckJoint == null
            || _headNeckJoint.connectedBody != _torsoBody)
        {
            return;
        }
        active = active && IsHumanLeftShield && _data != null && _data.isGrounded
            && _data.ragdollControl > RagdollEngagedThreshold && _unit != null
            && !_unit.dead && !IsPossessed && _headBody != null && !_headBody.isKinematic
            && _torsoBody != null && Time.time - _lastHeadDamageTime >= 0.3f
            && _headBody.angularVelocity.sqrMagnitude <= 25f * 25f
            && _body.velocity.sqrMagnitude <= 15f * 15f;
        if (active == _raisedNeckJointOverride)
        {
            return;
        }
        if (!active)
        {
            _headNeckJoint.rotationDriveMode = _nativeNeckDriveMode;
            if (_nativeNeckDriveMode == RotationDriveMode.Slerp)
            {
                _headNeckJoint.slerpDrive = _nativeNeckSlerpDrive;
            }
            else
            {
                _headNeckJoint.angularXDrive = _nativeNeckXDrive;
            }
            _headNeckJoint.lowAngularXLimit = _nativeNeckLowXLimit;
            _headNeckJoint.highAngularXLimit = _nativeNeckHighXLimit;
            _headNeckJoint.targetRotation = _nativeNeckTargetRotation;
            _raisedNeckJointOverride = false;
            return;
        }
        // Native drive, limits and target are saved fresh on each entry, so later native changes
        // are picked up.
        _nativeNeckDriveMode = _headNeckJoint.rotationDriveMode;
        _nativeNeckXDrive = _headNeckJoint.angularXDrive;
        _nativeNeckSlerpDrive = _headNeckJoint.slerpDrive;
        _nativeNeckLowXLimit = _headNeckJoint.lowAngularXLimit;
        _nativeNeckHighXLimit = _headNeckJoint.highAngularXLimit;
        _nativeNeckTargetRotation = _headNeckJoint.targetRotation;
        var spring = _nativeNeckDriveMode == RotationDriveMode.Slerp
            ? _nativeNeckSlerpDrive
            : _nativeNeckXDrive;
        // Each drive parameter is raised to at least its minimum, and stronger native values are
        // kept.
        spring.positionSpring = Mathf.Max(spring.positionSpring, RaisedNeckDriveSpring);
        spring.positionDamper = Mathf.Max(spring.positionDamper, RaisedNeckDriveDamping);
        spring.maximumForce = Mathf.Max(spring.maximumForce, RaisedNeckDriveMaximum);
        if (_nativeNeckDriveMode == RotationDriveMode.Slerp)
        {
            _headNeckJoint.slerpDrive = spring;
        }
        else
        {
            _headNeckJoint.angularXDrive = spring;
        }
        // Narrow the native x limits to at most the raised range on each side.
        var low = _nativeNeckLowXLimit;
        var high = _nativeNeckHighXLimit;
        low.limit = Mathf.Max(low.limit, -RaisedNeckLimitDegrees);
        high.limit = Mathf.Min(high.limit, RaisedNeckLimitDegrees);
        _headNeckJoint.lowAngularXLimit = low;
        _headNeckJoint.highAngularXLimit = high;
        _raisedNeckJointOverride = true;
    }

    /// <summary>
    /// Caps the neck's z limit for the front-row wall through ShieldWallPose.ScopedRollLimit,
    /// saving the native limit on entry and restoring it on exit.
    /// </summary>
    private void SetNeckRollLimitOverride(bool active)
    {
        if (_headNeckJoint == null || _headNeckJoint.connectedBody != _torsoBody)
        {
            return;
        }
        active = active && _isHoplite && IsHumanLeftShield && IsGrounded && IsHeld && IsAlive
            && !IsPossessed && _data != null
            && _data.ragdollControl > RagdollEngagedThreshold
            && Time.time - _lastHeadDamageTime >= 0.3f;
        if (active == _neckRollLimitOverride)
        {
            return;
        }
        if (!active)
        {
            _headNeckJoint.angularZLimit = _nativeNeckAngularZLimit;
            _neckRollLimitOverride = false;
            return;
        }
        _nativeNeckAngularZLimit = _headNeckJoint.angularZLimit;
        const float wallNeckRollLimitDegrees = 18f;
        var narrowed = _nativeNeckAngularZLimit;
        narrowed.limit = ShieldWallPose.ScopedRollLimit(
            narrowed.limit,
            true,
            wallNeckRollLimitDegrees);
        _headNeckJoint.angularZLimit = narrowed;
        _neckRollLimitOverride = true;
    }

    /// <summary>
    /// Lets the shield shoulder lift: while active, the high x limit is raised to at least 80
    /// degrees, and the native value is put back afterwards.
    /// </summary>
    private void SetRaisedShoulderLimitOverride(bool active)
    {
        TryBindNativeSupportAnchors();
        if (_nativeSupportShoulderJoint == null)
        {
            return;
        }
        active = active && IsHumanLeftShield && IsGrounded && IsHeld && IsAlive
            && !IsPossessed && _data != null && _data.ragdollControl > RagdollEngagedThreshold
            && Time.time - _lastHeadDamageTime >= 0.3f;
        if (active == _raisedShoulderLimitOverride)
        {
            return;
        }
        if (!active)
        {
            _nativeSupportShoulderJoint.highAngularXLimit = _nativeSupportShoulderHighLimit;
            _raisedShoulderLimitOverride = false;
            return;
        }
        _nativeSupportShoulderHighLimit = _nativeSupportShoulderJoint.highAngularXLimit;
        var high = _nativeSupportShoulderHighLimit;
        high.limit = Mathf.Max(high.limit, 80f);
        _nativeSupportShoulderJoint.highAngularXLimit = high;
        _raisedShoulderLimitOverride = true;
    }

    /// <summary>
    /// While raised, lets the native left-hand grip joint swing. Its three angular motions become
    /// Limited, each limit is widened toward 100 degrees, and every angular drive spring and damper
    /// is set to zero. Native settings are copied once on entry and written back when the state
    /// ends or the joint changes.
    /// </summary>
    private void SetRaisedHeldGripJointOverride(bool active)
    {
        active = active && IsHumanLeftShield && IsGrounded && IsHeld && IsAlive
            && !IsPossessed && _unit != null && _unit.holdingHandler != null
            // The native grip joint links the shield to the hand body; suppress the
            // override when that hand body is gone.
            && _nativeSupportHandBody != null
            && _data != null && _data.ragdollControl > RagdollEngagedThreshold
            && Time.time - _lastHeadDamageTime >= 0.3f;
        if (!active)
        {
            RestoreRaisedHeldGripJoint();
            return;
        }

        var joint = _nativeHeldGripJoint;
        // The joint is looked up again when none is cached or it no longer links to the hand body;
        // an override still active on the old joint is restored first.
        if (joint == null || joint.connectedBody != _nativeSupportHandBody)
        {
            if (_raisedHeldGripJointOverride)
            {
                RestoreRaisedHeldGripJoint();
            }
            joint = HoldingLeftHandJointField is not null
                ? HoldingLeftHandJointField.GetValue(_unit!.holdingHandler) as ConfigurableJoint
                : null;
            if (joint == null || joint.connectedBody != _nativeSupportHandBody)
            {
                return;
            }
            _nativeHeldGripJoint = joint;
        }
        // Already overridden on this joint, so the saved native values must not be overwritten
        // with the modified ones.
        if (_raisedHeldGripJointOverride)
        {
            return;
        }

        _nativeHeldGripAngularXMotion = joint.angularXMotion;
        _nativeHeldGripAngularYMotion = joint.angularYMotion;
        _nativeHeldGripAngularZMotion = joint.angularZMotion;
        _nativeHeldGripLowAngularXLimit = joint.lowAngularXLimit;
        _nativeHeldGripHighAngularXLimit = joint.highAngularXLimit;
        _nativeHeldGripAngularYLimit = joint.angularYLimit;
        _nativeHeldGripAngularZLimit = joint.angularZLimit;
        _nativeHeldGripAngularXDrive = joint.angularXDrive;
        _nativeHeldGripAngularYZDrive = joint.angularYZDrive;
        _nativeHeldGripSlerpDrive = joint.slerpDrive;
        _nativeHeldGripRotationDriveMode = joint.rotationDriveMode;

        // Limit the grip's rotation to a widened range instead of the native setup.
        joint.angularXMotion = ConfigurableJointMotion.Limited;
        joint.angularYMotion = ConfigurableJointMotion.Limited;
        joint.angularZMotion = ConfigurableJointMotion.Limited;
        var low = joint.lowAngularXLimit;
        low.limit = -ShieldGeometryMath.ExpandAngularLimit(low.limit, RaisedGripJointLimitDegrees);
        joint.lowAngularXLimit = low;
        var high = joint.highAngularXLimit;
        high.limit = ShieldGeometryMath.ExpandAngularLimit(high.limit, RaisedGripJointLimitDegrees);
        joint.highAngularXLimit = high;
        var angularY = joint.angularYLimit;
        angularY.limit = ShieldGeometryMath.ExpandAngularLimit(angularY.limit, RaisedGripJointLimitDegrees);
        joint.angularYLimit = angularY;
        var angularZ = joint.angularZLimit;
        angularZ.limit = ShieldGeometryMath.ExpandAngularLimit(angularZ.limit, RaisedGripJointLimitDegrees);
        joint.angularZLimit = angularZ;

        // Release the angular drives while the shield is raised.
        var xDrive = joint.angularXDrive;
        xDrive.positionSpring = 0f;
        xDrive.positionDamper = 0f;
        joint.angularXDrive = xDrive;
        var yzDrive = joint.angularYZDrive;
        yzDrive.positionSpring = 0f;
        yzDrive.positionDamper = 0f;
        joint.angularYZDrive = yzDrive;
        var slerpDrive = joint.slerpDrive;
        slerpDrive.positionSpring = 0f;
        slerpDrive.positionDamper = 0f;
        joint.slerpDrive = slerpDrive;
        _raisedHeldGripJointOverride = true;
    }

    /// <summary>
    /// Also drops the cached joint when no override was active, which forces a fresh lookup next
    /// time.
    /// </summary>
    private void RestoreRaisedHeldGripJoint()
    {
        if (!_raisedHeldGripJointOverride)
        {
            _nativeHeldGripJoint = null;
            return;
        }

        var joint = _nativeHeldGripJoint;
        if (joint != null)
        {
            joint.angularXMotion = _nativeHeldGripAngularXMotion;
            joint.angularYMotion = _nativeHeldGripAngularYMotion;
            joint.angularZMotion = _nativeHeldGripAngularZMotion;
            joint.lowAngularXLimit = _nativeHeldGripLowAngularXLimit;
            joint.highAngularXLimit = _nativeHeldGripHighAngularXLimit;
            joint.angularYLimit = _nativeHeldGripAngularYLimit;
            joint.angularZLimit = _nativeHeldGripAngularZLimit;
            joint.angularXDrive = _nativeHeldGripAngularXDrive;
            joint.angularYZDrive = _nativeHeldGripAngularYZDrive;
            joint.slerpDrive = _nativeHeldGripSlerpDrive;
            joint.rotationDriveMode = _nativeHeldGripRotationDriveMode;
        }
        _raisedHeldGripJointOverride = false;
        _nativeHeldGripJoint = null;
    }

    /// <summary>
    /// Switches off collisions between each enabled head collider and each enabled shield plate,
    /// recording each pair's previous ignore state. Switching suppression off sets every pair back
    /// to its recorded state rather than simply re-enabling collision. It uses the same safety
    /// gates as the neck override.
    /// </summary>
    private void SetOwnHeadShieldCollisionSuppression(bool active)
    {
        active = active && IsHumanLeftShield && IsGrounded && IsHeld && IsAlive
            && !IsPossessed && _data != null && _data.ragdollControl > RagdollEngagedThreshold
            && Time.time - _lastHeadDamageTime >= 0.3f
            && _headBody != null
            && _headBody.angularVelocity.sqrMagnitude <= 25f * 25f
            && _body.velocity.sqrMagnitude <= 15f * 15f
            && _headColliders != null && _shieldPlateColliders != null;
        if (active == _headShieldCollisionSuppressed)
        {
            return;
        }
        if (!active)
        {
            for (var index = 0; index < _headShieldCollisionPairs.Count; index++)
            {
                var pair = _headShieldCollisionPairs[index];
                if (pair.Head != null && pair.Shield != null)
                {
                    Physics.IgnoreCollision(pair.Head, pair.Shield, pair.WasIgnored);
                }
            }
            _headShieldCollisionPairs.Clear();
            _headShieldCollisionSuppressed = false;
            return;
        }

        // The pair list is rebuilt on each activation, so colliders added or toggled since the
        // last time are included.
        _headShieldCollisionPairs.Clear();
        for (var headIndex = 0; headIndex < _headColliders.Length; headIndex++)
        {
            var head = _headColliders[headIndex];
            if (head == null || !head.enabled || head.isTrigger)
            {
                continue;
            }
            for (var plateIndex = 0; plateIndex < _shieldPlateColliders.Length; plateIndex++)
            {
                var shield = _shieldPlateColliders[plateIndex];
                if (shield == null || !shield.enabled || shield.isTrigger)
                {
                    continue;
                }
                var wasIgnored = Physics.GetIgnoreCollision(head, shield);
                _headShieldCollisionPairs.Add(new HeadShieldCollisionPair
                {
                    Head = head,
                    Shield = shield,
                    WasIgnored = wasIgnored
                });
                if (!wasIgnored)
                {
                    Physics.IgnoreCollision(head, shield, true);
                }
            }
        }
        _headShieldCollisionSuppressed = true;
    }

    /// <summary>
    /// Pulls the head about the neck joint axis toward the torso's up tilted 5 degrees. The error
    /// is clamped to ±0.75 rad and the acceleration to ±80, then scaled by blend. Example: a 10
    /// degree error (0.175 rad) at rest gives 0.175 × 44 ≈ 7.7.
    /// </summary>
    private void ApplyHopliteHeadPitchCorrection(float blend)
    {
        if (_data == null || !_data.isGrounded || _data.ragdollControl <= RagdollEngagedThreshold
            || _headBody == null || _headBody.isKinematic || _torsoBody == null
            || _headNeckJoint == null || _headNeckJoint.connectedBody != _torsoBody
            || _unit == null || _unit.dead || (_unit.api != null && _unit.api.IsPossessed))
        {
            return;
        }

        // This method also updates the damage timer, so damage noticed here pauses the other
        // assists too.
        if (_data.health < _lastHeadHealth - 0.001f)
        {
            _lastHeadDamageTime = Time.time;
        }
        _lastHeadHealth = _data.health;
        if (Time.time - _lastHeadDamageTime < 0.3f
            || _headBody.angularVelocity.sqrMagnitude > 25f * 25f
            || _body.velocity.sqrMagnitude > 15f * 15f)
        {
            return;
        }

        var axis = _headBody.transform.TransformDirection(
            _headNeckJoint.axis).normalized;
        // A zero joint axis falls back to the torso's right.
        if (axis.sqrMagnitude < 0.5f)
        {
            axis = _torsoBody.transform.right.normalized;
        }
        const float desiredPitchDegrees = 5f;
        var desiredUp = Quaternion.AngleAxis(
            desiredPitchDegrees,
            axis) * _torsoBody.transform.up;
        var error = ShieldGeometryMath.CalculateSignedSwingAngleDegrees(
            _headBody.rotation * Vector3.up,
            desiredUp,
            axis) * Mathf.Deg2Rad;
        error = Mathf.Clamp(error, -0.75f, 0.75f);
        var relativeVelocity = Vector3.Dot(
            _headBody.angularVelocity - _torsoBody.angularVelocity,
            axis);
        var acceleration = Mathf.Clamp(
            error * HeadBraceSpring - relativeVelocity * HeadBraceDamping,
            -HeadBraceMaximum,
            HeadBraceMaximum) * blend;
        _headBody.AddTorque(axis * acceleration, ForceMode.Acceleration);
    }

    /// <summary>
    /// Front-row wall only: removes the sideways tilt of the head with a softer spring, 65% of
    /// HeadBraceSpring, capped at ±52.
    /// </summary>
    private void ApplyHopliteHeadRollCorrection(float blend)
    {
        if (!_isHoplite || !_shieldWallPoseActive || _formationRow != 0
            || _data == null || !_data.isGrounded
            || _data.ragdollControl <= RagdollEngagedThreshold || _headBody == null
            || _headBody.isKinematic || _torsoBody == null || _headNeckJoint == null
            || _headNeckJoint.connectedBody != _torsoBody || _unit == null || _unit.dead
            || (_unit.api != null && _unit.api.IsPossessed)
            || Time.time - _lastHeadDamageTime < 0.3f
            || _headBody.angularVelocity.sqrMagnitude > 25f * 25f
            || _body.velocity.sqrMagnitude > 15f * 15f)
        {
            return;
        }

        // Roll, not pitch: remove only the side component of the head's tilt.
        var torsoUp = _torsoBody.transform.up.normalized;
        var bodyForward = Vector3.ProjectOnPlane(_torsoBody.transform.forward, torsoUp).normalized;
        if (torsoUp.sqrMagnitude < 0.5f || bodyForward.sqrMagnitude < 0.5f)
        {
            return;
        }
        // The cross product of torso up and forward is the torso's side axis. Projecting the
        // head's up onto the plane normal to it keeps forward tilt and removes side tilt.
        var bodyRight = Vector3.Cross(torsoUp, bodyForward).normalized;
        var desiredUp = Vector3.ProjectOnPlane(_headBody.rotation * Vector3.up, bodyRight);
        if (desiredUp.sqrMagnitude < 0.001f)
        {
            desiredUp = torsoUp;
        }
        desiredUp.Normalize();
        var errorAxis = Vector3.Cross(_headBody.rotation * Vector3.up, desiredUp);
        var errorMagnitude = errorAxis.magnitude;
        if (errorMagnitude < 0.0001f)
        {
            return;
        }
        errorAxis /= errorMagnitude;
        // Angle from atan2 of the cross and dot products, which stays accurate for small errors.
        var angle = Mathf.Atan2(
            errorMagnitude,
            Mathf.Clamp(Vector3.Dot(_headBody.rotation * Vector3.up, desiredUp), -1f, 1f));
        var relativeVelocity = Vector3.Dot(
            _headBody.angularVelocity - _torsoBody.angularVelocity,
            errorAxis);
        var acceleration = Mathf.Clamp(
            angle * HeadBraceSpring * 0.65f - relativeVelocity * HeadBraceDamping,
            -52f,
            52f) * blend;
        _headBody.AddTorque(errorAxis * acceleration, ForceMode.Acceleration);
    }

    private Rigidbody? GetTargetFrameBody()
    {
        // Use the Human mainRig, falling back to the hip body.
        if (_data == null)
        {
            return null;
        }
        if (_data.mainRig != null)
        {
            return _data.mainRig;
        }
        return _data.hip == null ? null : _data.hip.GetComponent<Rigidbody>();
    }

    /// <summary>
    /// Live shoulder point from the torso and the stored anchor; zero until the anchors are bound.
    /// </summary>
    private Vector3 GetNativeShoulderPosition()
    {
        return _nativeSupportTorso == null || !_nativeSupportAnchorsBound
            ? Vector3.zero
            : _nativeSupportTorso.TransformPoint(_nativeSupportShoulderLocal);
    }

    /// <summary>
    /// Binds the left-arm anchors once for Hoplite or Viking Brawler left-hand one-handed grips. It
    /// needs the hand, arm, torso, elbow and wrist bones, the shoulder joint and a torso body, and
    /// it stores the grip point, shoulder anchor and arm reach. Binding succeeds only with an arm
    /// body and a positive reach, and once bound it is never redone.
    /// </summary>
    private bool TryBindNativeSupportAnchors()
    {
        if (_nativeSupportAnchorsBound)
        {
            return true;
        }
        if (!_isHoplite && !IsVikingBrawler(_unit))
        {
            return false;
        }
        if (_unit == null || _data == null || _unit.holdingHandler == null
            || _unit.WeaponHandler == null
            || !IsOneHandedEquippedGrip(_unit, _weapon, _holdable)
            || _unit.holdingHandler.leftObject != _holdable
            || _unit.holdingHandler.rightObject == _holdable)
        {
            return false;
        }
        var hand = _data.leftHand;
        var arm = _data.leftArm;
        var torso = _data.torso;
        if (hand == null || arm == null || torso == null || _nativeData is null
            || _nativeData.leftHand == null)
        {
            return false;
        }

        FindNativeArmBones(_unit, left: true, out var elbow, out var wrist);
        var shoulderJoint = arm.GetComponent<ConfigurableJoint>();
        var torsoBody = torso.GetComponent<Rigidbody>();
        if (shoulderJoint == null || elbow == null || wrist == null || torsoBody == null)
        {
            return false;
        }

        _nativeSupportHand = hand;
        _nativeSupportArm = arm;
        _nativeSupportArmBody = arm.GetComponent<Rigidbody>();
        _nativeSupportHandBody = hand.GetComponentInParent<Rigidbody>();
        _nativeSupportTorso = torso;
        _nativeSupportElbow = elbow;
        _nativeSupportWrist = wrist;
        _nativeSupportShoulderJoint = shoulderJoint;
        // The elbow joint is taken from the hand's parent body, so it links the forearm to the
        // upper arm.
        _nativeSupportElbowJoint = _nativeSupportHandBody == null
            ? null
            : _nativeSupportHandBody.GetComponent<ConfigurableJoint>();
        _nativeSupportLeft = true;
        // Hoplite and Viking one-handed rigs share the same authored left-hand grip.
        _nativeSupportGripLocal = _body.transform.InverseTransformPoint(_nativeData.leftHand.position);
        // The shoulder anchor is the joint's connected anchor in world space, or the connected
        // anchor taken as a world point when there is no connected body.
        var shoulderAnchor = shoulderJoint.connectedBody != null
            ? shoulderJoint.connectedBody.transform.TransformPoint(shoulderJoint.connectedAnchor)
            : shoulderJoint.connectedAnchor;
        _nativeSupportShoulderLocal = torso.InverseTransformPoint(shoulderAnchor);
        _nativeSupportArmReach = CalculateNativeArmReach(
            shoulderAnchor, arm, elbow, wrist, hand);
        _nativeSupportAnchorsBound = _nativeSupportArmBody != null && _nativeSupportArmReach > 0f;
        return _nativeSupportAnchorsBound;
    }

    private static bool IsVikingBrawler(Unit unit)
    {
        return unit != null
            && unit.unitBlueprint != null
            && !unit.unitBlueprint.IsModUnit
            && !unit.unitBlueprint.IsCustomUnit
            && unit.unitBlueprint.Entity is not null
            && unit.unitBlueprint.Entity.GUID == VikingBrawlerGuid;
    }

    /// <summary>
    /// Per-tick arm assist for left-hand human grips. It picks the pose to follow, gets calibrated
    /// hand and elbow targets, swings the upper arm toward the target shoulder-to-elbow direction
    /// and twists it to match the elbow bend. In raised states it also drives the elbow hinge, and
    /// it finally passes the hand target to ApplyHumanHandAssist.
    /// </summary>
    private void ApplyHumanElbowAssist()
    {
        if (!IsHumanLeftShield || !IsEligible || IsPossessed || _nativeSupportArmBody == null
            || _nativeSupportElbow == null || _nativeSupportTorso == null || _data == null
            || !_data.isGrounded || _nativeSupportArmBody.angularVelocity.sqrMagnitude > 25f * 25f
            || _body == null || _body.velocity.sqrMagnitude > 15f * 15f)
        {
            return;
        }

        var pose = _desiredPose;
        var blend = SmoothTransition;
        var aimedCover = pose == ShieldPose.Aimed && _projectileCoverActive;
        // Projectile cover always assists at full strength.
        if (aimedCover)
        {
            blend = 1f;
        }
        else if (pose != ShieldPose.Carry && pose != ShieldPose.Upright
            && pose != ShieldPose.Overhead)
        {
            // For a Native or plain Aimed target, the assist fades out the pose being left with
            // weight 1 minus SmoothTransition.
            pose = _transitionFromPose;
            blend = 1f - SmoothTransition;
        }
        if (blend <= 0.001f)
        {
            return;
        }

        if (!TryGetHumanPoseWorldTargets(
            aimedCover ? ShieldPose.Aimed : pose,
            out var targetHand,
            out var targetElbow,
            out var targetNormal,
            out var targetUp))
        {
            return;
        }
        // For the ranked wall, the hand target follows the wall root target plus the rotated grip
        // offset, and the elbow target moves by the same shift.
        if (_isHoplite && IsHumanLeftShield && !_shieldWallTestudo && _formationRow >= 0
            && pose == ShieldPose.Upright && _shieldWallPoseActive
            && TryGetHumanPoseRootRotation(ShieldPose.Upright, out var wallTargetRotation))
        {
            var rootTarget = targetHand;
            var wallRootTarget = PositionTargetForPose(
                ShieldPose.Upright, _body.position, PoseFacingFor(ShieldPose.Upright),
                _poseVariant, false);
            var gripLocalScaled = Vector3.Scale(_nativeSupportGripLocal, _body.transform.lossyScale);
            targetHand = wallRootTarget
                + RotateVector(wallTargetRotation, gripLocalScaled);
            targetElbow += targetHand - rootTarget;
        }

        // Uses the hand target cached by this tick's projectile root target, so the arm and the
        // shield aim at the same grip.
        if (aimedCover && Mathf.Approximately(_cachedProjectileTargetFixedTime, Time.fixedTime))
        {
            // Match the cached projectile root target's hand position.
            targetHand = _cachedProjectileHandTarget;
        }
        var shoulder = GetNativeShoulderPosition();
        // Same raised test that selects the stiffer gain sets.
        var requestRaisedExtension = (aimedCover && _projectileRaisedCover)
            || (pose == ShieldPose.Overhead
                && (_shieldWallTestudo || _hopliteTestudoRoof))
            || (_isHoplite && IsHumanLeftShield && !_shieldWallTestudo
                && _formationRow >= 0 && pose == ShieldPose.Upright
                && _shieldWallPoseActive);
        var assistSpring = requestRaisedExtension
            ? RaisedElbowAssistSpring : HumanElbowAssistSpring;
        var assistDamping = requestRaisedExtension
            ? RaisedElbowAssistDamping : HumanElbowAssistDamping;
        var assistMaximum = requestRaisedExtension
            ? RaisedElbowAssistMaximum : HumanElbowAssistMaximum;
        var armBody = _nativeSupportArmBody;
        var elbow = GetNativeSupportElbowJointPosition();
        var currentShoulderElbow = elbow - shoulder;
        var targetShoulderElbow = targetElbow - shoulder;
        var currentElbowHand = _nativeSupportHand!.position - elbow;
        var targetElbowHand = targetHand - targetElbow;
        if (currentShoulderElbow.sqrMagnitude > 0.0001f
            && targetShoulderElbow.sqrMagnitude > 0.0001f)
        {
            currentShoulderElbow.Normalize();
            targetShoulderElbow.Normalize();
            var rotationAxis = Vector3.Cross(currentShoulderElbow, targetShoulderElbow);
            var rotationSine = rotationAxis.magnitude;
            var acceleration = Vector3.zero;
            var torsoAngularVelocity = _torsoBody == null
                ? Vector3.zero
                : _torsoBody.angularVelocity;
            // Swing: the angle between the current and target upper-arm directions, from atan2 of
            // sine and cosine, damped by the arm's spin relative to the torso.
            if (rotationSine > 0.0001f)
            {
                rotationAxis /= rotationSine;
                var angle = Mathf.Atan2(
                    rotationSine,
                    Mathf.Clamp(Vector3.Dot(currentShoulderElbow, targetShoulderElbow), -1f, 1f));
                var relativeVelocity = Vector3.Dot(
                    armBody.angularVelocity - torsoAngularVelocity, rotationAxis);
                acceleration += rotationAxis * Mathf.Clamp(
                    angle * assistSpring - relativeVelocity * assistDamping,
                    -assistMaximum,
                    assistMaximum);
            }
            // Twist: the normals of the current and target elbow bend planes are compared about
            // the target upper-arm direction, at 55% of the spring and a 65% cap. A straight arm
            // falls back to the torso's forward to define that plane.
            var currentElbowDirection = Vector3.Cross(currentShoulderElbow, currentElbowHand);
            var targetElbowDirection = Vector3.Cross(targetShoulderElbow, targetElbowHand);
            if (currentElbowDirection.sqrMagnitude < 0.0001f)
            {
                currentElbowDirection = Vector3.ProjectOnPlane(
                    _torsoBody!.transform.forward, currentShoulderElbow);
            }
            if (targetElbowDirection.sqrMagnitude < 0.0001f)
            {
                targetElbowDirection = Vector3.ProjectOnPlane(
                    _torsoBody!.transform.forward, targetShoulderElbow);
            }
            if (currentElbowDirection.sqrMagnitude > 0.0001f
                && targetElbowDirection.sqrMagnitude > 0.0001f)
            {
                currentElbowDirection.Normalize();
                targetElbowDirection.Normalize();
                var twistError = Vector3.SignedAngle(
                    currentElbowDirection, targetElbowDirection, targetShoulderElbow) * Mathf.Deg2Rad;
                var relativeTwistVelocity = Vector3.Dot(
                    armBody.angularVelocity - torsoAngularVelocity,
                    targetShoulderElbow);
                acceleration += targetShoulderElbow * Mathf.Clamp(
                    twistError * assistSpring * 0.55f - relativeTwistVelocity * assistDamping,
                    -assistMaximum * 0.65f,
                    assistMaximum * 0.65f);
            }
            // The total is capped at the assist maximum before blending.
            armBody.AddTorque(Vector3.ClampMagnitude(acceleration, assistMaximum) * blend,
                ForceMode.Acceleration);
        }

        // Raised states also drive the elbow hinge, with an equal and opposite
        // reaction torque on the upper arm.
        if (requestRaisedExtension && _nativeSupportElbowJoint != null
            && _nativeSupportElbowJoint.connectedBody == _nativeSupportArmBody
            && _nativeSupportHandBody != null && !_nativeSupportHandBody.isKinematic)
        {
            // Hinge assist: the torque is the helper's angular acceleration times the hand body's
            // inertia about the hinge. It is applied to the hand with the opposite torque on the
            // upper arm, so the pair adds no net spin.
            var hingeAxis = _nativeSupportHandBody.transform.TransformDirection(
                _nativeSupportElbowJoint.axis).normalized;
            var hingeVelocity = Vector3.Dot(
                _nativeSupportHandBody.angularVelocity - armBody.angularVelocity,
                hingeAxis);
            var hingeAcceleration = ShieldGeometryMath.CalculateHingeAssistAcceleration(
                currentElbowHand,
                targetElbowHand,
                hingeAxis,
                hingeVelocity,
                RaisedElbowAssistSpring,
                RaisedElbowAssistDamping,
                RaisedElbowAssistMaximum);
            if (Mathf.Abs(hingeAcceleration) > 0.001f)
            {
                var inertia = InertiaAroundWorldAxis(_nativeSupportHandBody, hingeAxis);
                var hingeTorque = hingeAxis * (hingeAcceleration * inertia * blend);
                _nativeSupportHandBody.AddTorque(hingeTorque, ForceMode.Force);
                armBody.AddTorque(-hingeTorque, ForceMode.Force);
            }
        }
        ApplyHumanHandAssist(targetHand, blend, requestRaisedExtension);
    }

    /// <summary>
    /// Inertia about a world axis from the principal tensor. The axis is rotated into the principal
    /// frame and I = x²·Ix + y²·Iy + z²·Iz, floored at 0.001; an axis along the second principal
    /// axis returns Iy.
    /// </summary>
    private static float InertiaAroundWorldAxis(Rigidbody body, Vector3 worldAxis)
    {
        if (body == null)
        {
            return 0f;
        }
        var principalAxis = Quaternion.Inverse(body.rotation * body.inertiaTensorRotation)
            * worldAxis.normalized;
        var inertia = body.inertiaTensor;
        var value = principalAxis.x * principalAxis.x * inertia.x
            + principalAxis.y * principalAxis.y * inertia.y
            + principalAxis.z * principalAxis.z * inertia.z;
        return Mathf.Max(0.001f, value);
    }

    /// <summary>
    /// Returns the native elbow pivot, preferring the elbow joint's own anchor,
    /// then its connected anchor, then the elbow bone, as long as it lies at a
    /// valid distance from the shoulder.
    /// </summary>
    private Vector3 GetNativeSupportElbowJointPosition()
    {
        if (_nativeSupportElbowJoint != null)
        {
            var ownerPivot = _nativeSupportHandBody!.transform.TransformPoint(
                _nativeSupportElbowJoint.anchor);
            if (ShieldGeometryMath.HasValidElbowShoulderDistance(
                GetNativeShoulderPosition(),
                ownerPivot,
                0.25f))
            {
                return ownerPivot;
            }

            var connected = _nativeSupportElbowJoint.connectedBody;
            if (connected != null)
            {
                var connectedPivot = connected.transform.TransformPoint(
                    _nativeSupportElbowJoint.connectedAnchor);
                if (ShieldGeometryMath.HasValidElbowShoulderDistance(
                    GetNativeShoulderPosition(),
                    connectedPivot,
                    0.25f))
                {
                    return connectedPivot;
                }
            }
        }

        var nativeElbow = _nativeSupportElbow == null
            ? Vector3.zero
            : _nativeSupportElbow.position;
        if (!ShieldGeometryMath.HasValidElbowShoulderDistance(
            GetNativeShoulderPosition(),
            nativeElbow,
            0.25f))
        {
            return Vector3.zero;
        }
        return nativeElbow;
    }

    /// <summary>
    /// Pulls the hand toward the target grip point with a clamped spring, applying
    /// the reaction at the shoulder. Recent damage suppresses the assist.
    /// </summary>
    private void ApplyHumanHandAssist(
        Vector3 targetHand,
        float blend,
        bool raisedState)
    {
        if (_nativeSupportHandBody == null || _nativeSupportHand == null
            || _nativeSupportHandBody == _torsoBody
            || _nativeSupportHandBody.isKinematic
            || _nativeSupportHandBody.angularVelocity.sqrMagnitude > 25f * 25f
            || _torsoBody == null || _torsoBody.isKinematic
            || _torsoBody.mass <= 0.001f)
        {
            return;
        }
        // Updates the damage timer like the head brace does.
        if (_data.health < _lastHeadHealth - 0.001f)
        {
            _lastHeadDamageTime = Time.time;
        }
        _lastHeadHealth = _data.health;
        if (Time.time - _lastHeadDamageTime < 0.3f)
        {
            return;
        }
        var currentHand = _nativeSupportHand.position;
        var handVelocity = _nativeSupportHandBody.GetPointVelocity(currentHand);
        var torsoVelocity = _torsoBody.GetPointVelocity(currentHand);
        var positionError = targetHand - currentHand;
        var spring = raisedState ? RaisedHandAssistSpring : HumanHandAssistSpring;
        var damping = raisedState ? RaisedHandAssistDamping : HumanHandAssistDamping;
        var maximum = raisedState ? RaisedHandAssistMaximum : HumanHandAssistMaximum;
        // Spring on the position error, damped by the hand's velocity relative to the torso at the
        // same point.
        var acceleration = positionError * spring - (handVelocity - torsoVelocity) * damping;
        if (raisedState)
        {
            // Counter gravity for the hand and its share of the shield mass.
            var shieldMass = _body == null ? 0f : _body.mass;
            // Example: a 2 kg shield and a 0.5 kg hand give a lift factor of 5, so with gravity at
            // 9.81 the target acceleration gains about 49 upward before the 80 cap.
            var lift = 1f + Mathf.Max(0f, shieldMass / _nativeSupportHandBody.mass);
            acceleration -= Physics.gravity * lift;
        }
        acceleration = Vector3.ClampMagnitude(acceleration, maximum);
        var force = acceleration * (_nativeSupportHandBody.mass * blend);
        _nativeSupportHandBody.AddForceAtPosition(
            force, currentHand, ForceMode.Force);
        // The reaction goes on the torso at the shoulder, so the assist pushes hand and body
        // against each other instead of adding momentum to the unit.
        var torsoPoint = GetNativeShoulderPosition();
        _torsoBody.AddForceAtPosition(-force, torsoPoint, ForceMode.Force);
    }

    /// <summary>
    /// Finds the first transforms named for the chosen side's elbow and wrist anywhere under the
    /// unit, ignoring case; either may remain null.
    /// </summary>
    private static void FindNativeArmBones(
        Unit unit,
        bool left,
        out Transform? elbow,
        out Transform? wrist)
    {
        elbow = null;
        wrist = null;
        if (unit == null)
        {
            return;
        }
        var elbowName = left ? "M_Elbow_Left" : "M_Elbow_Right";
        var wristName = left ? "M_Wrist_Left" : "M_Wrist_Right";
        foreach (var transform in unit.GetComponentsInChildren<Transform>(true))
        {
            if (transform == null)
            {
                continue;
            }
            if (elbow == null && string.Equals(transform.name, elbowName, StringComparison.OrdinalIgnoreCase))
            {
                elbow = transform;
            }
            else if (wrist == null
                && string.Equals(transform.name, wristName, StringComparison.OrdinalIgnoreCase))
            {
                wrist = transform;
            }
        }
    }

    /// <summary>
    /// Example: shoulder to elbow 0.30, elbow to wrist 0.28 and wrist to hand 0.10 add up to 0.68,
    /// which scales to 0.619. The result always lies in 0.25–1.25.
    /// </summary>
    private static float CalculateNativeArmReach(
        Vector3 shoulder,
        Transform arm,
        Transform? elbow,
        Transform? wrist,
        Transform hand)
    {
        if (hand == null)
        {
            return 0f;
        }
        float totalLength;
        // Some profiles omit wrist bones; fall back to coarser estimates then.
        if (elbow != null && wrist != null)
        {
            totalLength = Vector3.Distance(shoulder, elbow.position)
                + Vector3.Distance(elbow.position, wrist.position)
                + Vector3.Distance(wrist.position, hand.position);
        }
        else if (arm != null)
        {
            totalLength = Vector3.Distance(shoulder, arm.position)
                + Vector3.Distance(arm.position, hand.position) * 1.1f;
        }
        else
        {
            totalLength = Vector3.Distance(shoulder, hand.position) * 1.18f;
        }

        // Real reach is somewhat smaller than the straight-line limb length;
        // results are clamped to a plausible arm length.
        return Mathf.Clamp(totalLength * 0.91f, 0.25f, 1.25f);
    }

    /// <summary>
    /// Returns the root position adjusted so the grip lands within arm reach of the shoulder.
    /// Example: with a reach of 0.6 and the grip 0.8 from the shoulder, the root moves 0.2 back
    /// toward the shoulder. The ranked Hoplite wall uses ShieldWallPose.ConstrainGripOffset with
    /// the formation's lateral axis instead.
    /// </summary>
    private Vector3 ConstrainNativeSupportGripTarget(
        Vector3 targetRoot,
        Quaternion targetRotation)
    {
        // Retry binding in case the grip was not yet equipped.
        TryBindNativeSupportAnchors();
        if (!_nativeSupportAnchorsBound || !_nativeSupportLeft
            || _nativeSupportHand == null || _nativeSupportTorso == null
            || _nativeSupportArm == null || _nativeSupportArmReach <= 0f
            || _body == null)
        {
            return targetRoot;
        }

        // Keep the grip point within the arm's reach from the shoulder.
        var gripLocal = Vector3.Scale(_nativeSupportGripLocal, _body.transform.lossyScale);
        var targetGrip = targetRoot + RotateVector(targetRotation, gripLocal);

        var shoulder = GetNativeShoulderPosition();
        var offset = targetGrip - shoulder;
        var reach = _nativeSupportArmReach;
        if (offset.sqrMagnitude <= reach * reach)
        {
            return targetRoot;
        }

        if (_isHoplite && IsHumanLeftShield && !_shieldWallTestudo
            && _shieldWallPoseActive && _desiredPose == ShieldPose.Upright
            && _formationRow >= 0 && _formationHeading.sqrMagnitude > 0.5f)
        {
            var lateral = Vector3.Cross(
                Vector3.up,
                Vector3.ProjectOnPlane(_formationHeading, Vector3.up)).normalized;
            var constrainedGrip = shoulder
                + ShieldWallPose.ConstrainGripOffset(offset, lateral, reach, true);
            return targetRoot + constrainedGrip - targetGrip;
        }

        var reachable = shoulder + offset.normalized * reach;
        return targetRoot + (reachable - targetGrip);
    }

    /// <summary>
    /// Shortest-arc rotation error as axis times angle in radians. The conjugate serves as the
    /// inverse for unit quaternions, and a negative w is flipped to keep the angle under 180
    /// degrees. Example: 90 degrees about y gives w = 0.707 and y = 0.707, angle 2·atan2(0.707,
    /// 0.707) = π/2, result (0, 1.571, 0).
    /// </summary>
    internal static Vector3 RotationErrorRadians(Quaternion current, Quaternion target)
    {
        var inverse = new Quaternion(-current.x, -current.y, -current.z, current.w);
        var error = Multiply(target, inverse);
        if (error.w < 0f)
        {
            error = new Quaternion(-error.x, -error.y, -error.z, -error.w);
        }
        var vectorLength = Mathf.Sqrt(error.x * error.x + error.y * error.y + error.z * error.z);
        if (vectorLength < 0.00001f)
        {
            return Vector3.zero;
        }
        var angle = 2f * Mathf.Atan2(vectorLength, Mathf.Clamp(error.w, -1f, 1f));
        return new Vector3(error.x, error.y, error.z) * (angle / vectorLength);
    }

    /// <summary>
    /// PD acceleration clamped in length. Example: error 0.2, velocity 1, spring 84 and damping 26
    /// give 16.8 − 26 = −9.2 along that axis, inside the 100 cap. A negative maximum clamps the
    /// result to zero.
    /// </summary>
    internal static Vector3 ComputeSpringAcceleration(
        Vector3 positionError,
        Vector3 velocity,
        float spring,
        float damping,
        float maximum)
    {
        return Vector3.ClampMagnitude(positionError * spring - velocity * damping, Mathf.Max(0f, maximum));
    }

    private static Quaternion Multiply(Quaternion a, Quaternion b) => ShieldGeometryMath.Multiply(a, b);

    /// <summary>
    /// AddForce hook body. It replaces the native position target with this pose's target, or
    /// during a transition lerps between the from and to targets, both built from the same native
    /// target.
    /// </summary>
    private void OverridePosition(ref Vector3 target)
    {
        if (_data.head == null)
        {
            return;
        }

        if (_transitionProgress >= 1f)
        {
            var facing = PoseFacingFor(_desiredPose);
            // A settled pose with no facing returns only when the pose being left has none either.
            if (facing.sqrMagnitude < 0.001f)
            {
                // Without any facing for either pose, keep the native target.
                if (PoseFacingFor(_transitionFromPose).sqrMagnitude < 0.001f)
                {
                    return;
                }
            }
            target = PositionTargetForPose(_desiredPose, target, facing, _poseVariant, _hopliteTestudoRoof);
            return;
        }

        // During a transition, each endpoint is evaluated against the same current
        // target and the two results are blended.
        var fromFacing = PoseFacingFor(_transitionFromPose);
        var toFacing = PoseFacingFor(_desiredPose);
        if (toFacing.sqrMagnitude < 0.001f && fromFacing.sqrMagnitude < 0.001f)
        {
            return;
        }
        var fromTarget = PositionTargetForPose(
            _transitionFromPose,
            target,
            fromFacing,
            _transitionFromVariant,
            _transitionFromHopliteTestudoRoof);
        var toTarget = PositionTargetForPose(
            _desiredPose,
            target,
            toFacing,
            _poseVariant,
            _hopliteTestudoRoof);
        target = Vector3.Lerp(fromTarget, toTarget, SmoothTransition);
    }

    /// <summary>
    /// AddTorque hook body. It replaces the forward direction while keeping the native vector's
    /// length, and during a transition slerps between the two poses' forwards.
    /// </summary>
    private void OverrideForward(ref Vector3 target)
    {
        if (_transitionProgress >= 1f)
        {
            BlendToDirection(
                ref target,
                ForwardTargetForPose(
                    _desiredPose,
                    target,
                    PoseFacingFor(_desiredPose),
                    _hopliteTestudoRoof));
            return;
        }

        var fromFacing = PoseFacingFor(_transitionFromPose);
        var toFacing = PoseFacingFor(_desiredPose);
        var fromTarget = ForwardTargetForPose(
            _transitionFromPose,
            target,
            fromFacing,
            _transitionFromHopliteTestudoRoof);
        var toTarget = ForwardTargetForPose(
            _desiredPose,
            target,
            toFacing,
            _hopliteTestudoRoof);
        BlendBetweenDirections(ref target, fromTarget, toTarget, SmoothTransition);
    }

    /// <summary>
    /// AddTorqueUp hook body, using the same scheme for the up direction.
    /// </summary>
    private void OverrideUp(ref Vector3 target)
    {
        if (_transitionProgress >= 1f)
        {
            BlendToDirection(
                ref target,
                UpTargetForPose(
                    _desiredPose,
                    target,
                    PoseFacingFor(_desiredPose),
                    _hopliteTestudoRoof));
            return;
        }

        var fromFacing = PoseFacingFor(_transitionFromPose);
        var toFacing = PoseFacingFor(_desiredPose);
        var fromTarget = UpTargetForPose(
            _transitionFromPose,
            target,
            fromFacing,
            _transitionFromHopliteTestudoRoof);
        var toTarget = UpTargetForPose(
            _desiredPose,
            target,
            toFacing,
            _hopliteTestudoRoof);
        BlendBetweenDirections(ref target, fromTarget, toTarget, SmoothTransition);
    }

    /// <summary>
    /// Horizontal character forward, or zero when the object is missing or the forward is vertical.
    /// </summary>
    private Vector3 CharacterFacing
    {
        get
        {
            var facing = _data == null || _data.characterForwardObject == null
                ? Vector3.zero
                : Vector3.ProjectOnPlane(_data.characterForwardObject.forward, Vector3.up);
            return facing.sqrMagnitude < 0.001f ? Vector3.zero : facing.normalized;
        }
    }

    /// <summary>
    /// The aim direction for Aimed when one is set, else the formation heading, else the
    /// character's facing; zero when none exists.
    /// </summary>
    private Vector3 PoseFacingFor(ShieldPose pose)
    {
        if (pose == ShieldPose.Aimed && _hasAimDirection && _aimDirection.sqrMagnitude > 0.001f)
        {
            return _aimDirection.normalized;
        }
        var frame = Vector3.ProjectOnPlane(_formationHeading, Vector3.up);
        return _hasFormationFrame && frame.sqrMagnitude > 0.001f
            ? frame.normalized
            : ResolvePoseFacing(false, Vector3.zero, CharacterFacing);
    }

    /// <summary>
    /// Static form of the same choice with every input passed in.
    /// </summary>
    internal static Vector3 ResolvePoseFacingForPose(
        ShieldPose pose,
        bool hasAimDirection,
        Vector3 aimDirection,
        bool hasFrame,
        Vector3 formationHeading,
        Vector3 characterFacing)
    {
        return pose == ShieldPose.Aimed && hasAimDirection && aimDirection.sqrMagnitude > 0.001f
            ? aimDirection.normalized
            : ResolvePoseFacing(hasFrame, formationHeading, characterFacing);
    }

    internal static Vector3 ResolvePoseFacing(
        bool hasFrame,
        Vector3 formationHeading,
        Vector3 characterFacing)
    {
        var frame = Vector3.ProjectOnPlane(formationHeading, Vector3.up);
        if (hasFrame && frame.sqrMagnitude > 0.001f)
        {
            return frame.normalized;
        }

        var facing = Vector3.ProjectOnPlane(characterFacing, Vector3.up);
        return facing.sqrMagnitude < 0.001f ? Vector3.zero : facing.normalized;
    }

    /// <summary>
    /// Smoothstep of the progress: 0.5 maps to 0.5 and 0.25 to about 0.156, so blends start and
    /// finish gently.
    /// </summary>
    private float SmoothTransition => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_transitionProgress));

    /// <summary>
    /// Front-row two-handed rotation that faces the horizontal facing with world up; never used by
    /// Hoplites or one-handed grips.
    /// </summary>
    private bool TryGetTestudoFrontRootRotation(Vector3 facing, out Quaternion rotation)
    {
        rotation = Quaternion.identity;
        if (_formationRow != 0 || _isHoplite || IsOneHandedGrip
            || _body == null || _shieldCollider == null)
        {
            return false;
        }
        var target = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
        if (target.sqrMagnitude < 0.001f)
        {
            return false;
        }
        return ShieldGeometryMath.TryGetFaceTargetRootRotation(
            target, Vector3.up, _localFaceNormal, _localBroadAxis, out rotation);
    }

    /// <summary>
    /// Forward target in priority order: calibrated human rotation, wall rotation, front-row
    /// rotation, then the pose-specific Aimed and Overhead rotations, then the simple pose axes,
    /// and otherwise the native vector.
    /// </summary>
    private Vector3 ForwardTargetForPose(
        ShieldPose pose,
        Vector3 native,
        Vector3 facing,
        bool hopliteTestudoRoof)
    {
        if (TryGetHumanPoseRootRotation(pose, out var humanRotation))
        {
            return RotateVector(humanRotation, Vector3.forward);
        }
        if (pose == ShieldPose.Upright
            && _shieldWallPoseActive
            && TryGetShieldWallRootRotation(facing, out var wallRotation))
        {
            return RotateVector(wallRotation, Vector3.forward);
        }
        if (pose == ShieldPose.Upright
            && TryGetTestudoFrontRootRotation(facing, out var frontRotation))
        {
            return RotateVector(frontRotation, Vector3.forward);
        }

        if (pose == ShieldPose.Aimed)
        {
            return TryGetAimedRootRotation(facing, out var aimedRotation)
                ? RotateVector(aimedRotation, Vector3.forward)
                : native;
        }

        if (pose == ShieldPose.Overhead)
        {
            return TryGetHumanPoseRootRotation(pose, out var overheadRotation)
                || TryGetOverheadRootRotation(
                    facing,
                    hopliteTestudoRoof,
                    out overheadRotation)
                ? RotateVector(overheadRotation, Vector3.forward)
                : native;
        }
        return TryGetPoseAxes(pose, facing, out var forward, out _)
            ? forward
            : native;
    }

    /// <summary>
    /// Same priority order as ForwardTargetForPose, for the up vector.
    /// </summary>
    private Vector3 UpTargetForPose(
        ShieldPose pose,
        Vector3 native,
        Vector3 facing,
        bool hopliteTestudoRoof)
    {
        if (TryGetHumanPoseRootRotation(pose, out var humanRotation))
        {
            return RotateVector(humanRotation, Vector3.up);
        }
        if (pose == ShieldPose.Upright
            && _shieldWallPoseActive
            && TryGetShieldWallRootRotation(facing, out var wallRotation))
        {
            return RotateVector(wallRotation, Vector3.up);
        }
        if (pose == ShieldPose.Upright
            && TryGetTestudoFrontRootRotation(facing, out var frontRotation))
        {
            return RotateVector(frontRotation, Vector3.up);
        }

        if (pose == ShieldPose.Aimed)
        {
            return TryGetAimedRootRotation(facing, out var aimedRotation)
                ? RotateVector(aimedRotation, Vector3.up)
                : native;
        }

        if (pose == ShieldPose.Overhead)
        {
            return TryGetHumanPoseRootRotation(pose, out var overheadRotation)
                || TryGetOverheadRootRotation(
                    facing,
                    hopliteTestudoRoof,
                    out overheadRotation)
                ? RotateVector(overheadRotation, Vector3.up)
                : native;
        }

        return TryGetPoseAxes(pose, facing, out _, out var up)
            ? up
            : native;
    }

    /// <summary>
    /// Position target for a pose. Calibrated human poses place the root from the hand or the
    /// raised plate centre, add wall or testudo seam offsets, and constrain to reach. Otherwise
    /// Carry keeps native, Aimed projectile cover blends between head height and a raised spot
    /// (cached per tick), Upright uses the wall slot or a fixed offset, Overhead lifts the collider
    /// above the crown, and any other pose keeps native.
    /// </summary>
    private Vector3 PositionTargetForPose(
        ShieldPose pose,
        Vector3 native,
        Vector3 facing,
        int poseVariant,
        bool hopliteTestudoRoof)
    {
        if (TryGetHumanPoseRootTarget(
            pose, out var humanRotation, out var humanCenter))
        {
            var humanOffset = Vector3.zero;
            if (pose == ShieldPose.Upright && _shieldWallPoseActive)
            {
                var frontNormal = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
                const float wallColumnClearance = 0.12f;
                // The default Hoplite wall uses a smaller contact trim, and its stagger pitch
                // shrinks as the body stagger blend grows.
                var wallContactTrim = IsDefaultHopliteWallPose(pose)
                    ? 0.14f
                    : 0.32f;
                var visualStaggerPitch = IsDefaultHopliteWallPose(pose)
                    ? _shieldWallLateralPitch * (1f - _shieldWallBodyStaggerBlend)
                    : _shieldWallLateralPitch;
                humanOffset = ShieldWallPose.CalculateWallOffset(
                    _shieldWallRow,
                    _shieldWallColumn,
                    frontNormal,
                    wallColumnClearance,
                    OverheadHeadClearance,
                    wallContactTrim,
                    visualStaggerPitch);
                // Second-row default wall: nudges the plate sideways toward the seam target
                // through CalculateSeamTrackingCorrection, using both the predicted error and the
                // room left from the plate's present centre.
                if (IsDefaultHopliteWallPose(pose) && _shieldWallRow == 1
                    && _shieldWallSeamTargetValid)
                {
                    var lateral = Vector3.Cross(Vector3.up, frontNormal).normalized;
                    var localScaled = Vector3.Scale(
                        _localShieldArrayCenter, _body!.transform.lossyScale);
                    var currentCenter = humanCenter + RotateVector(humanRotation, localScaled)
                        + humanOffset;
                    var error = Vector3.Dot(
                        _shieldWallSeamTarget - currentCenter, lateral);
                    var available = Vector3.Dot(
                        _shieldWallSeamTarget - ShieldPlateCenterPosition, lateral);
                    var correction = ShieldWallPose.CalculateSeamTrackingCorrection(
                        error,
                        available,
                        0.5f,
                        0.22f);
                    humanOffset += lateral * correction;
                }
            }
            else if (pose == ShieldPose.Overhead && _shieldWallTestudo && _shieldWallRow > 0)
            {
                var lateralAxis = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
                humanOffset = ShieldWallPose.CalculateLateralSeamOffset(
                    _shieldWallRow, lateralAxis, _shieldWallLateralPitch);
            }
            return ConstrainNativeSupportGripTarget(
                humanCenter + humanOffset, humanRotation);
        }
        if (pose == ShieldPose.Carry)
        {
            // Carry keeps the native target when no human pose target is available.
            return native;
        }
        if (pose == ShieldPose.Aimed)
        {
            if (!_projectileCoverActive || _data.head == null || _body == null)
            {
                return native;
            }
            // A cache hit needs the same tick and a facing within about 0.001.
            if (_hasCachedProjectileRootTarget
                && Mathf.Approximately(_cachedProjectileTargetFixedTime, Time.fixedTime)
                && (_cachedProjectileTargetDirection - facing).sqrMagnitude < 0.000001f)
            {
                return _cachedProjectileRootTarget;
            }
            if (IsHumanLeftShield)
            {
                TryBindNativeSupportAnchors();
                if (TryGetHumanProjectileRootTarget(
                    facing,
                    out var humanProjectileRotation,
                    out var humanProjectileRoot,
                    out var humanProjectileHand))
                {
                    _cachedProjectileRootTarget = humanProjectileRoot;
                    _cachedProjectileHandTarget = humanProjectileHand;
                    _cachedProjectileTargetDirection = facing;
                    _cachedProjectileTargetFixedTime = Time.fixedTime;
                    _hasCachedProjectileRootTarget = true;
                    return _cachedProjectileRootTarget;
                }
            }
            if (!TryGetAimedRootRotation(facing, out var rotation))
            {
                return native;
            }
            var local = Vector3.Scale(_localShieldArrayCenter, _body.transform.lossyScale);

            // Low incoming directions hold the plate near head height; rising
            // directions blend toward a raised cover above the crown.
            const float aimedFaceAltitudeReserve = 0.27f;
            var head = GetHeadTopClearance();
            var headTarget = _data.head.position + Vector3.up * (head * 0.45f)
                           + facing.normalized * 0.24f;
            var headTopReserve = Mathf.Max(head, _headVisualTopOffset) + OverheadHeadClearance;
            var raisedVerticalExtent = GetShieldPlateHalfExtentAlong(rotation, Vector3.up);
            var raisedTarget = _data.head.position
                + Vector3.up * (headTopReserve + raisedVerticalExtent)
                + facing.normalized * aimedFaceAltitudeReserve;
            // Example: a flat facing (dot 0) keeps the head-height target; a dot of 0.37 gives
            // InverseLerp 0.5 and SmoothStep 0.5, halfway; a dot of 0.62 or more uses the raised
            // target.
            var aboveHorizon = Mathf.SmoothStep(
                0f,
                1f,
                Mathf.InverseLerp(
                    0.12f,
                    0.62f,
                    Mathf.Clamp01(Vector3.Dot(facing.normalized, Vector3.up))));
            var blendedTarget = Vector3.Lerp(
                headTarget,
                raisedTarget,
                aboveHorizon);
            // The blended centre is turned into a root by subtracting the rotated array centre,
            // then kept within arm reach.
            _cachedProjectileRootTarget = ConstrainNativeSupportGripTarget(
                blendedTarget - RotateVector(rotation, local),
                rotation);
            _cachedProjectileTargetDirection = facing;
            _cachedProjectileTargetFixedTime = Time.fixedTime;
            _hasCachedProjectileRootTarget = true;
            return _cachedProjectileRootTarget;
        }
        // Overhead for the front row or the Hoplite roof ignores the formation centre offset;
        // every other pose uses it.
        var rankedRow = _formationRow >= 1;
        var hopliteRoof = _isHoplite && hopliteTestudoRoof;
        var formationCenterOffset = pose == ShieldPose.Overhead && (!rankedRow || hopliteRoof)
            ? Vector3.zero
            : GetFormationCenterOffset();
        if (pose == ShieldPose.Upright)
        {
            if (_shieldWallPoseActive && _data.head != null && _body != null)
            {
                if (!TryGetShieldWallRootRotation(facing, out var rotation))
                {
                    return native;
                }
                var front = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
                var trim = IsDefaultHopliteWallPose(pose)
                    ? 0.14f
                    : 0.32f;
                var stagger = ShieldWallPose.CalculateWallOffset(
                    _shieldWallRow,
                    _shieldWallColumn,
                    front,
                    0.12f,
                    OverheadHeadClearance,
                    trim,
                    _shieldWallLateralPitch);
                // The default Hoplite wall sits 0.30 below the head pivot and other walls 0.10, in
                // both cases 0.28 forward plus the row and column stagger.
                var wallHeadDrop = IsDefaultHopliteWallPose(pose) ? 0.30f : 0.10f;
                var targetCenter = _data.head.position - Vector3.up * wallHeadDrop + front * 0.28f + stagger;
                var local = Vector3.Scale(_localShieldArrayCenter, _body.transform.lossyScale);
                var nativeSlotTarget = targetCenter - RotateVector(rotation, local);
                // Only Hoplite one-handed grips are kept within reach; other wall shields go
                // straight to the slot.
                if (!_isHoplite || !IsOneHandedGrip)
                {
                    return nativeSlotTarget;
                }

                return ConstrainNativeSupportGripTarget(nativeSlotTarget, rotation);
            }
            // A non-wall Upright adds the variant offset and the formation centre offset to the
            // native target.
            var uprightOffset = CalculatePosePositionOffset(pose, facing, poseVariant)
                + formationCenterOffset;
            return native + uprightOffset;
        }
        if (pose == ShieldPose.Overhead && _data.head != null)
        {
            if (!TryGetOverheadRootRotation(
                facing,
                hopliteTestudoRoof,
                out var rotation))
            {
                return native;
            }
            // The Hoplite plate pivot is spatially offset from its full array, so
            // the roof uses the array centre; otherwise the collider centre is used.
            var scaledCenter = Vector3.Scale(
                hopliteRoof
                    ? _localShieldArrayCenter
                    : _body.transform.InverseTransformPoint(_shieldCollider.bounds.center),
                _body.transform.lossyScale);
            var headHeight = GetHeadTopClearance();
            var verticalHalfExtent = CalculateBoxVerticalHalfExtent(
                rotation, _localColliderRight, _localColliderUp, _localColliderForward,
                _scaledColliderSize);
            var headTop = _data.head.position + formationCenterOffset + Vector3.up * headHeight;
            // Ranked rear rows outside the Hoplite roof use the variant-staggered roof, with
            // rank-two overhang for row 1. Others use the individual target, with extra reserve
            // for the Hoplite roof.
            var usesRankedRowPosition = rankedRow && !hopliteRoof;
            var individualLift = usesRankedRowPosition
                ? CalculateOverheadRootPosition(
                    headTop,
                    facing,
                    scaledCenter,
                    verticalHalfExtent,
                    poseVariant,
                    formationCenterOffset,
                    _formationRow == 1,
                    rotation)
                : CalculateIndividualOverheadRootPosition(
                headTop,
                    scaledCenter,
                    verticalHalfExtent,
                    rotation,
                    hopliteRoof
                        ? HopliteTestudoAdditionalOverheadReserve
                        : 0f);
            if (IsHumanLeftShield)
            {
                // Lift the whole target by the face's own measured head gap.
                individualLift += GetActualShieldFaceNormal()
                    * GetActualHeadPlaneClearanceOffset();
            }
            if (_shieldWallTestudo && _shieldWallRow > 0)
            {
                var seamOffset = ShieldWallPose.CalculateLateralSeamOffset(
                    _shieldWallRow, facing, _shieldWallLateralPitch);
                // The seam shift is capped at 65% of the shield's half width along it.
                var halfWidth = GetShieldHalfWidthAlong(seamOffset);
                individualLift += Vector3.ClampMagnitude(seamOffset, halfWidth * 0.65f);
            }
            if (_isHoplite && hopliteTestudoRoof && IsOneHandedGrip)
            {
                // Keep the roof target within reach of the native hand grip.
                individualLift = ConstrainNativeSupportGripTarget(individualLift, rotation);
            }
            return individualLift;
        }
        return native;
    }

    /// <summary>
    /// Rotation for calibrated human poses: the wall uses the shield wall rotation, while carry and
    /// overhead use the calibrated normal and up.
    /// </summary>
    private bool TryGetHumanPoseRootRotation(ShieldPose pose, out Quaternion rotation)
    {
        rotation = Quaternion.identity;
        if (!IsHumanLeftShield || _body == null || _data == null || _data.torso == null
            || (pose != ShieldPose.Carry && pose != ShieldPose.Upright
                && pose != ShieldPose.Overhead))
        {
            return false;
        }
        if (pose == ShieldPose.Upright && _shieldWallPoseActive)
        {
            var wallFacing = _hasFormationFrame ? _formationHeading : CharacterFacing;
            return TryGetShieldWallRootRotation(wallFacing, out rotation);
        }
        TryBindNativeSupportAnchors();
        if (!TryGetHumanPoseWorldTargets(
            pose, out _, out _, out var normalWorld, out var upWorld))
        {
            return false;
        }
        return normalWorld.sqrMagnitude > 0.5f && upWorld.sqrMagnitude > 0.5f
            && ShieldGeometryMath.TryGetFaceTargetRootRotation(
                normalWorld,
                upWorld,
                _localFaceNormal,
                _localBroadAxis,
                out rotation);
    }

    /// <summary>
    /// Root position. Overhead centres the array over the head and lifts it by the measured head
    /// gap; other poses place the root so the grip lands on the calibrated hand.
    /// </summary>
    private bool TryGetHumanPoseRootTarget(
        ShieldPose pose,
        out Quaternion rotation,
        out Vector3 center)
    {
        center = Vector3.zero;
        if (!TryGetHumanPoseRootRotation(pose, out rotation))
        {
            return false;
        }
        if (pose == ShieldPose.Overhead)
        {
            var localScaled = Vector3.Scale(
                _localShieldArrayCenter, _body!.transform.lossyScale);
            var nativeArrayCenter = GetRaisedHumanPlateCenter(CharacterFacing);
            center = nativeArrayCenter - RotateVector(rotation, localScaled);
            center += GetActualShieldFaceNormal() * GetActualHeadPlaneClearanceOffset();
            return true;
        }
        if (!TryGetHumanPoseWorldTargets(
            pose, out var handWorld, out _, out _, out _))
        {
            return false;
        }
        var gripLocal = Vector3.Scale(_nativeSupportGripLocal, _body!.transform.lossyScale);
        center = handWorld - RotateVector(rotation, gripLocal);
        return true;
    }

    /// <summary>
    /// Projectile cover for human grips. Raised cover centres the plate over the head and plain
    /// cover hangs the shield from the calibrated carry hand. Both are kept within reach, and the
    /// hand target is recomputed from the final root.
    /// </summary>
    private bool TryGetHumanProjectileRootTarget(
        Vector3 towardSource,
        out Quaternion rotation,
        out Vector3 rootTarget,
        out Vector3 handTarget)
    {
        rotation = Quaternion.identity;
        rootTarget = handTarget = Vector3.zero;
        if (!IsHumanLeftShield || !TryGetAimedRootRotation(towardSource, out rotation)
            || !TryGetHumanPoseWorldTargets(
                ShieldPose.Aimed,
                out handTarget,
                out _,
                out _,
                out _))
        {
            return false;
        }

        var gripLocal = Vector3.Scale(_nativeSupportGripLocal, _body!.transform.lossyScale);
        if (_projectileRaisedCover)
        {
            // Translate the source-directed shield so its plate centre sits over the head.
            var localScaled = Vector3.Scale(
                _localShieldArrayCenter, _body.transform.lossyScale);
            rootTarget = GetRaisedHumanPlateCenter(towardSource)
                - RotateVector(rotation, localScaled);
            rootTarget += GetActualShieldFaceNormal()
                * GetActualHeadPlaneClearanceOffset();
        }
        else
        {
            rootTarget = handTarget - RotateVector(rotation, gripLocal);
        }
        rootTarget = ConstrainNativeSupportGripTarget(rootTarget, rotation);
        handTarget = rootTarget + RotateVector(rotation, gripLocal);
        return true;
    }

    /// <summary>
    /// Plate centre 0.1 above the higher of the measured crown and the visual head top, set 0.08
    /// back toward the source horizontally. Example: a head pivot at 1.60 with a visual top of 1.82
    /// gives a height of 1.92.
    /// </summary>
    private Vector3 GetRaisedHumanPlateCenter(Vector3 towardSource)
    {
        if (_data == null || _data.head == null)
        {
            return Vector3.zero;
        }
        var horizontal = Vector3.ProjectOnPlane(towardSource, Vector3.up);
        if (horizontal.sqrMagnitude < 0.001f)
        {
            horizontal = Vector3.ProjectOnPlane(CharacterFacing, Vector3.up);
        }
        if (horizontal.sqrMagnitude < 0.001f)
        {
            horizontal = Vector3.forward;
        }
        horizontal.Normalize();
        var crownHeight = Mathf.Max(
            HeadCrownHeight,
            _data.head.position.y + _headVisualTopOffset);
        // Keep the plate centre above the head/helmet top.
        const float humanRaisedArrayCenterHeadAltitudeMargin = 0.1f;
        const float humanRaisedArrayCenterFaceSetback = 0.08f;
        return _data.head.position
            + Vector3.up
                * (crownHeight - _data.head.position.y
                    + humanRaisedArrayCenterHeadAltitudeMargin)
            + horizontal * humanRaisedArrayCenterFaceSetback;
    }

    /// <summary>
    /// Maps the calibrated hand, elbow, normal and up onto the live body. Raised cover reads the
    /// Overhead entry, plain cover the Carry entry, and other poses their own. Points move from the
    /// measured bind-pose shoulder to the live shoulder in the character's horizontal frame, scaled
    /// by reach; directions use x along the side axis, y up and z forward.
    /// </summary>
    private bool TryGetHumanPoseWorldTargets(
        ShieldPose pose,
        out Vector3 handWorld,
        out Vector3 elbowWorld,
        out Vector3 normalWorld,
        out Vector3 upWorld)
    {
        upWorld = normalWorld = elbowWorld = handWorld = Vector3.zero;
        if (_unit == null || _data == null || _data.characterForwardObject == null
            || !_nativeSupportAnchorsBound || _nativeSupportTorso == null)
        {
            return false;
        }
        if (pose == ShieldPose.Aimed && _projectileCoverActive && _projectileRaisedCover)
        {
            // Raised projectile cover uses the overhead calibration.
            if (!HumanShieldPoseCalibration.TryGet(
                _isHoplite,
                ShieldPose.Overhead,
                out handWorld,
                out elbowWorld,
                out normalWorld,
                out upWorld))
            {
                return false;
            }
        }
        else if (pose == ShieldPose.Aimed && _projectileCoverActive)
        {
            if (!HumanShieldPoseCalibration.TryGet(
                _isHoplite,
                ShieldPose.Carry,
                out handWorld,
                out elbowWorld,
                out normalWorld,
                out upWorld))
            {
                return false;
            }
        }
        else if (!HumanShieldPoseCalibration.TryGet(
            _isHoplite,
            pose,
            out handWorld,
            out elbowWorld,
            out normalWorld,
            out upWorld))
        {
            return false;
        }
        if (IsDefaultHopliteWallPose(pose))
        {
            // Lower the hand and elbow targets for the default Hoplite wall.
            const float defaultHopliteWallTargetDrop = 0.20f;
            handWorld -= Vector3.up * defaultHopliteWallTargetDrop;
            elbowWorld -= Vector3.up * defaultHopliteWallTargetDrop;
        }
        var horizontalFacing = Vector3.ProjectOnPlane(
            _data.characterForwardObject.forward, Vector3.up);
        if (horizontalFacing.sqrMagnitude < 0.001f)
        {
            horizontalFacing = Vector3.ProjectOnPlane(_unit.transform.forward, Vector3.up);
        }
        if (horizontalFacing.sqrMagnitude < 0.001f)
        {
            return false;
        }

        horizontalFacing.Normalize();
        var right = Vector3.Cross(Vector3.up, horizontalFacing).normalized;
        var scale = Mathf.Clamp(_nativeSupportArmReach / HumanReferenceArmReach, 0.85f, 1.15f);
        // Bind-pose shoulder the calibration points were measured relative to.
        var measuredShoulder = new Vector3(-0.148f, 1.615f, -0.02f);
        var shoulder = GetNativeShoulderPosition();
        // Map the bind-pose calibration onto the live shoulder in the character's
        // horizontal frame with world up, scaled by the measured arm reach.
        handWorld = ShieldGeometryMath.MapBindPosePointToLiveShoulder(
            handWorld, measuredShoulder, shoulder, right, Vector3.up, horizontalFacing, scale);
        elbowWorld = ShieldGeometryMath.MapBindPosePointToLiveShoulder(
            elbowWorld, measuredShoulder, shoulder, right, Vector3.up, horizontalFacing, scale);
        var worldNormal = right * normalWorld.x + Vector3.up * normalWorld.y
            + horizontalFacing * normalWorld.z;
        var worldUp = right * upWorld.x + Vector3.up * upWorld.y
            + horizontalFacing * upWorld.z;
        normalWorld = worldNormal.normalized;
        upWorld = worldUp.normalized;
        return normalWorld.sqrMagnitude > 0.5f && upWorld.sqrMagnitude > 0.5f;
    }

    /// <summary>
    /// Half width of the plate array along a horizontal direction. For each active plate it takes
    /// the centre offset from the array centre plus the bounds support 0.5·Σ|dᵢ|·sizeᵢ, with a
    /// floor of 0.1. Example along x for a plate 0.2 off centre and 0.6 wide: 0.2 + 0.3 = 0.5.
    /// </summary>
    private float GetShieldHalfWidthAlong(Vector3 worldDirection)
    {
        if (_body == null || _shieldPlateColliders == null || _shieldPlateColliders.Length == 0)
        {
            return _shieldCollider == null ? 0.1f : _shieldCollider.bounds.extents.magnitude;
        }

        var direction = Vector3.ProjectOnPlane(worldDirection, Vector3.up).normalized;
        if (direction.sqrMagnitude < 0.001f)
        {
            return 0.1f;
        }

        var arrayCenter = _body.transform.TransformPoint(_localShieldArrayCenter);
        var halfWidth = 0f;
        for (var index = 0; index < _shieldPlateColliders.Length; index++)
        {
            var plate = _shieldPlateColliders[index];
            if (plate == null || !plate.enabled || !plate.gameObject.activeInHierarchy)
            {
                continue;
            }
            var bounds = plate.bounds;
            var extent = 0.5f * (Mathf.Abs(direction.x) * bounds.size.x
                + Mathf.Abs(direction.y) * bounds.size.y
                + Mathf.Abs(direction.z) * bounds.size.z);
            halfWidth = Mathf.Max(halfWidth, Mathf.Abs(Vector3.Dot(bounds.center - arrayCenter, direction)) + extent);
        }
        return Mathf.Max(0.1f, halfWidth);
    }

    /// <summary>
    /// Predicts how far the array reaches along a world axis once rotated to targetRotation. Each
    /// plate contributes its rotated centre offset plus its oriented half size from its authored
    /// box or mesh size, with a floor of 0.02. Without plates it uses the main collider's box.
    /// </summary>
    private float GetShieldPlateHalfExtentAlong(
        Quaternion targetRotation,
        Vector3 worldAxis)
    {
        if (_body == null || _shieldPlateColliders == null
            || _shieldPlateColliders.Length == 0)
        {
            return CalculateBoxVerticalHalfExtent(
                targetRotation, _localColliderRight, _localColliderUp,
                _localColliderForward, _scaledColliderSize);
        }

        var axis = worldAxis.normalized;
        var halfExtent = 0f;
        for (var index = 0; index < _shieldPlateColliders.Length; index++)
        {
            var plate = _shieldPlateColliders[index];
            if (plate == null || !plate.enabled
                || !plate.gameObject.activeInHierarchy)
            {
                continue;
            }
            var plateTransform = plate.transform;
            var currentWorldCenter = plate.bounds.center;
            var currentWorldSize = plate.bounds.size;
            if (plate is BoxCollider box)
            {
                currentWorldCenter = plateTransform.TransformPoint(box.center);
                currentWorldSize = Vector3.Scale(
                    box.size, Abs(plateTransform.lossyScale));
            }
            else if (plate is MeshCollider mesh && mesh.sharedMesh != null)
            {
                currentWorldCenter = plateTransform.TransformPoint(
                    mesh.sharedMesh.bounds.center);
                currentWorldSize = Vector3.Scale(
                    mesh.sharedMesh.bounds.size, Abs(plateTransform.lossyScale));
            }

            var offset = Vector3.Scale(
                _body.transform.InverseTransformPoint(currentWorldCenter)
                    - _localShieldArrayCenter,
                _body.transform.lossyScale);
            var centerOffset = Mathf.Abs(Vector3.Dot(
                RotateVector(targetRotation, offset), axis));
            var localRight = _body.transform.InverseTransformDirection(
                plateTransform.right).normalized;
            var localUp = _body.transform.InverseTransformDirection(
                plateTransform.up).normalized;
            var localForward = _body.transform.InverseTransformDirection(
                plateTransform.forward).normalized;
            var plateSupport = 0.5f * (
                Mathf.Abs(Vector3.Dot(
                    RotateVector(targetRotation, localRight), axis))
                    * currentWorldSize.x
                + Mathf.Abs(Vector3.Dot(
                    RotateVector(targetRotation, localUp), axis))
                    * currentWorldSize.y
                + Mathf.Abs(Vector3.Dot(
                    RotateVector(targetRotation, localForward), axis))
                    * currentWorldSize.z);
            halfExtent = Mathf.Max(
                halfExtent, centerOffset + plateSupport);
        }
        return Mathf.Max(0.02f, halfExtent);
    }

    private float HeadCrownHeight
    {
        get
        {
            if (_data == null || _data.head == null)
            {
                return 0f;
            }
            return _data.head.position.y + GetHeadTopClearance();
        }
    }

    /// <summary>
    /// Clearance above the head pivot from the highest enabled head collider, never below the
    /// scale-based minimum.
    /// </summary>
    private float GetHeadTopClearance()
    {
        if (_data == null || _data.head == null)
        {
            return 0f;
        }

        var headPivot = _data.head.position.y;
        var headTop = headPivot;
        for (var index = 0; index < _headColliders.Length; index++)
        {
            var collider = _headColliders[index];
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy
                || collider.isTrigger)
            {
                continue;
            }
            headTop = Mathf.Max(headTop, collider.bounds.max.y);
        }
        return CalculateHopliteHeadTopClearance(
            headPivot,
            headTop,
            _data.head.lossyScale.y);
    }

    /// <summary>
    /// Once per fixed time, measures the tightest signed gap along the shield face normal between
    /// the head colliders and the plates whose bounds overlap them across the face.
    /// RequiredPlaneClearanceOffset turns that gap into a lift; no overlap or missing geometry
    /// gives 0.
    /// </summary>
    private float GetActualHeadPlaneClearanceOffset()
    {
        if (_headPlaneClearanceCacheStep == Time.fixedTime)
        {
            return _cachedHeadPlaneClearanceOffset;
        }
        _headPlaneClearanceCacheStep = Time.fixedTime;
        _cachedHeadPlaneClearanceOffset = 0f;

        if (_headColliders is null || _shieldPlateColliders is null
            || _headColliders.Length == 0 || _shieldPlateColliders.Length == 0
            || _body == null)
        {
            return 0f;
        }
        var normal = GetActualShieldFaceNormal();
        if (normal.sqrMagnitude < 0.5f)
        {
            return 0f;
        }
        // Measure the smallest gap between the head colliders and the overlapping
        // shield plates along the face normal.
        var right = Vector3.Cross(Vector3.up, normal);
        if (right.sqrMagnitude < 0.001f)
        {
            right = Vector3.ProjectOnPlane(_body.transform.right, normal);
        }
        if (right.sqrMagnitude < 0.001f)
        {
            return 0f;
        }
        right.Normalize();
        var up = Vector3.Cross(normal, right).normalized;
        var minimumSignedGap = float.PositiveInfinity;
        for (var headIndex = 0; headIndex < _headColliders.Length; headIndex++)
        {
            var headCollider = _headColliders[headIndex];
            if (headCollider == null || !headCollider.enabled || headCollider.isTrigger
                || !headCollider.gameObject.activeInHierarchy)
            {
                continue;
            }
            var headBounds = headCollider.bounds;
            var headSupport = ShieldGeometryMath.BoundsSupportRadius(
                headBounds.extents, normal);
            for (var plateIndex = 0; plateIndex < _shieldPlateColliders.Length; plateIndex++)
            {
                var plate = _shieldPlateColliders[plateIndex];
                if (plate == null || !plate.enabled || plate.isTrigger
                    || !plate.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var plateBounds = plate.bounds;
                if (!ShieldGeometryMath.ProjectedBoundsOverlap(
                    headBounds.center,
                    headBounds.extents,
                    plateBounds.center,
                    plateBounds.extents,
                    right,
                    up,
                    0.005f))
                {
                    continue;
                }
                var plateSupport = ShieldGeometryMath.BoundsSupportRadius(
                    plateBounds.extents, normal);
                var signedGap = ShieldGeometryMath.SignedPlaneSupportGap(
                    plateBounds.center,
                    plateSupport,
                    headBounds.center,
                    headSupport,
                    normal);
                minimumSignedGap = Mathf.Min(
                    minimumSignedGap, signedGap);
            }
        }
        if (!float.IsInfinity(minimumSignedGap))
        {
            _cachedHeadPlaneClearanceOffset = ShieldGeometryMath.RequiredPlaneClearanceOffset(
                minimumSignedGap,
                RaisedGuardHeadClearance,
                RaisedGuardMaxTrackingLift);
        }
        return _cachedHeadPlaneClearanceOffset;
    }

    /// <summary>
    /// Returns the current shield face normal, following the Hoplite plate pivot
    /// when present.
    /// </summary>
    private Vector3 GetActualShieldFaceNormal()
    {
        if (_body == null)
        {
            return Vector3.zero;
        }
        // With a plate pivot, the normal follows the pivot parent's current frame rather than the
        // body.
        if (_hopliteShieldPlatePivot != null)
        {
            var parent = _hopliteShieldPlatePivot.parent;
            return (parent == null
                ? _hopliteShieldPlateLocalNormal
                : parent.TransformDirection(_hopliteShieldPlateLocalNormal)).normalized;
        }
        return _body.transform.TransformDirection(_localFaceNormal).normalized;
    }

    /// <summary>
    /// Uses the rig's current roof flag.
    /// </summary>
    private bool TryGetOverheadRootRotation(Vector3 facing, out Quaternion rotation)
    {
        return TryGetOverheadRootRotation(
            facing,
            _hopliteTestudoRoof,
            out rotation);
    }

    /// <summary>
    /// Ranked rows other than the Hoplite roof ask the helper for the testudo roof rotation.
    /// </summary>
    private bool TryGetOverheadRootRotation(
        Vector3 facing,
        bool hopliteTestudoRoof,
        out Quaternion rotation)
    {
        if (_body == null || _shieldCollider == null)
        {
            rotation = Quaternion.identity;
            return false;
        }

        if (!TryGetOverheadRootRotationForPose(
            _formationRow >= 1 && !(_isHoplite && hopliteTestudoRoof),
            facing,
            _localFaceNormal,
            _localBroadAxis,
            out rotation))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Raised cover tilts the face to a source-directed direction between 55 and 70 degrees of
    /// elevation, plain cover faces the source, and plain Aimed faces horizontally with world up.
    /// </summary>
    private bool TryGetAimedRootRotation(Vector3 facing, out Quaternion rotation)
    {
        if (_projectileCoverActive)
        {
            if (_projectileRaisedCover)
            {
                var directedFace = ShieldGeometryMath
                    .SourceDirectedRaisedProjectileDirection(
                        facing,
                        CharacterFacing,
                        RaisedProjectileMinFaceElevation,
                        RaisedProjectileMaxFaceElevation);
                return ShieldGeometryMath.TryGetProjectileCoverRootRotation(
                    directedFace,
                    _localFaceNormal,
                    _localBroadAxis,
                    out rotation);
            }
            return ShieldGeometryMath.TryGetProjectileCoverRootRotation(
                facing,
                _localFaceNormal,
                _localBroadAxis,
                out rotation);
        }
        var horizontal = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
        return ShieldGeometryMath.TryGetFaceTargetRootRotation(
            horizontal,
            Vector3.up,
            _localFaceNormal,
            _localBroadAxis,
            out rotation);
    }

    /// <summary>
    /// Rear rows angle the face sideways by 0.24 before normalising, about 13.5 degrees. Even
    /// columns turn toward the cross product of up and facing, which is the facing's right, and odd
    /// columns the other way.
    /// </summary>
    private bool TryGetShieldWallRootRotation(Vector3 facing, out Quaternion rotation)
    {
        var target = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
        if (target.sqrMagnitude < 0.5f)
        {
            rotation = Quaternion.identity;
            return false;
        }
        var aimTarget = target;
        if (_shieldWallRow > 0)
        {
            var lateral = Vector3.Cross(Vector3.up, target).normalized;
            var lateralSign = (_shieldWallColumn & 1) == 0 ? 1f : -1f;
            const float shieldWallLateralAim = 0.24f;
            aimTarget = (target + lateral * (shieldWallLateralAim * lateralSign)).normalized;
        }
        return ShieldGeometryMath.TryGetFaceTargetRootRotation(
            aimTarget,
            Vector3.up,
            _localFaceNormal,
            _localBroadAxis,
            out rotation);
    }

    /// <summary>
    /// Static wrappers that expose the geometry helpers.
    /// </summary>
    internal static bool TryGetOverheadRootRotationForPose(
        bool testudoRoof,
        Vector3 facing,
        Vector3 localFaceNormal,
        Vector3 localBroadAxis,
        out Quaternion rootRotation)
    {
        return ShieldGeometryMath.TryGetOverheadRootRotation(
            testudoRoof, facing, localFaceNormal, localBroadAxis, out rootRotation);
    }

    internal static Vector3 CalculateIndividualOverheadRootPosition(
        Vector3 crownPosition,
        Vector3 scaledColliderCenter,
        float colliderVerticalHalfExtent,
        Quaternion rootRotation)
    {
        return CalculateIndividualOverheadRootPosition(
            crownPosition,
            scaledColliderCenter,
            colliderVerticalHalfExtent,
            rootRotation,
            0f);
    }

    /// <summary>
    /// Places the root so the collider centre lands on the head-centred target with the given
    /// reserve; a negative extra reserve is ignored.
    /// </summary>
    internal static Vector3 CalculateIndividualOverheadRootPosition(
        Vector3 crownPosition,
        Vector3 scaledColliderCenter,
        float colliderVerticalHalfExtent,
        Quaternion rootRotation,
        float additionalClearanceReserve)
    {
        return ShieldGeometryMath.HeadCenteredColliderTarget(
                crownPosition,
                OverheadHeadClearance,
                OverheadClearanceReserve
                    + Mathf.Max(0f, additionalClearanceReserve),
                colliderVerticalHalfExtent)
               - RotateVector(rootRotation, scaledColliderCenter);
    }

    internal static bool TryCalculateOverheadRootRotation(
        Vector3 facing,
        Vector3 localFaceNormal,
        Vector3 localBroadAxis,
        out Quaternion rootRotation)
    {
        return ShieldGeometryMath.TryGetOverheadRootRotation(
            false,
            facing,
            localFaceNormal,
            localBroadAxis,
            out rootRotation);
    }

    private static Vector3 Abs(Vector3 value)
    {
        return new Vector3(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));
    }

    /// <summary>
    /// Ranked overhead root: the crown plus clearance, reserve and half extent upward, forward by
    /// 0.10 or, for rank two, by the overhang, minus the rotated collider centre, plus the variant
    /// lift. Subtracting the slot and variant forward parts makes the total forward offset from the
    /// head equal the rank-two value, because headPosition already carries the slot offset and
    /// slotLift is added back.
    /// </summary>
    private static Vector3 CalculateOverheadRootPosition(
        Vector3 headPosition,
        Vector3 facing,
        Vector3 scaledColliderCenter,
        float colliderVerticalHalfExtent,
        int poseVariant,
        Vector3 planarSlotOffset,
        bool rankTwoOverhang,
        Quaternion rotation)
    {
        var forward = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
        var slotLift = CalculatePosePositionOffset(
            ShieldPose.Overhead,
            forward,
            poseVariant);
        var finalForwardOffset = OverheadForwardOffset;
        if (rankTwoOverhang)
        {
            var desiredForwardOffset = CalculateRankTwoFinalForwardOffset(
                forward,
                planarSlotOffset,
                poseVariant);
            finalForwardOffset = desiredForwardOffset
                - Vector3.Dot(planarSlotOffset, forward)
                - Vector3.Dot(slotLift, forward);
        }

        return headPosition
            + Vector3.up * (OverheadHeadClearance + OverheadClearanceReserve
                + Mathf.Max(0f, colliderVerticalHalfExtent))
            + forward * finalForwardOffset
            - RotateVector(rotation, scaledColliderCenter)
            + slotLift;
    }

    /// <summary>
    /// Example: a pivot at 1.60 and a collider top at 1.72 give 0.12, but a head scale of 1 sets a
    /// 0.14 floor, so 0.14 is returned. A top below the pivot counts as 0.
    /// </summary>
    internal static float CalculateHopliteHeadTopClearance(
        float pivotY,
        float colliderTopY,
        float headScaleY)
    {
        var authoredClearance = Mathf.Max(0f, colliderTopY - pivotY);
        var minimumVisualClearance = Mathf.Abs(headScaleY) * HopliteFallbackHeadTopScale;
        return Mathf.Max(authoredClearance, minimumVisualClearance);
    }

    private Vector3 GetFormationCenterOffset()
    {
        if (!_hasFormationFrame || _data == null || _data.head == null)
        {
            return Vector3.zero;
        }

        return CalculateFormationCenterOffset(
            _data.head.position,
            _formationSlotPosition,
            maximumOffset: DefaultHopliteWallTargetDrop);
    }

    /// <summary>
    /// Horizontal slot offset from the head, limited in length. Example: a slot 0.3 beside the head
    /// with a limit of 0.2 returns 0.2 toward it.
    /// </summary>
    internal static Vector3 CalculateFormationCenterOffset(
        Vector3 headPosition,
        Vector3 slotPosition,
        float maximumOffset)
    {
        var lateralOffset = Vector3.ProjectOnPlane(slotPosition - headPosition, Vector3.up);
        return Vector3.ClampMagnitude(lateralOffset, Mathf.Max(0f, maximumOffset));
    }

    /// <summary>
    /// Keeps the low two bits: 5 becomes 1 and −1 becomes 3.
    /// </summary>
    internal static int NormalizePoseVariant(int poseVariant)
    {
        return poseVariant & 3;
    }

    /// <summary>
    /// Bit 0 picks the column and bit 1 the row. Upright gives 0.46 up and −0.13 or +0.13 forward.
    /// Overhead gives 0 or 0.25 up and −0.05 or +0.05 forward, so variant 3 yields 0.25 up and
    /// +0.05 forward. Other poses or a vertical facing give zero.
    /// </summary>
    internal static Vector3 CalculatePosePositionOffset(
        ShieldPose pose,
        Vector3 facing,
        int poseVariant)
    {
        var variant = NormalizePoseVariant(poseVariant);
        var horizontalFacing = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
        if (horizontalFacing.sqrMagnitude < 0.001f)
        {
            return Vector3.zero;
        }

        if (pose == ShieldPose.Upright)
        {
            var wideColumn = (variant & 1) == 0 ? -ColumnForeAftOffset : ColumnForeAftOffset;
            return Vector3.up * UprightLift + horizontalFacing * wideColumn;
        }

        if (pose == ShieldPose.Overhead)
        {
            var columnHeight = (variant & 1) == 0 ? 0f : OverheadColumnLift;
            var wideRow = (variant & 2) == 0 ? -OverheadRowForeAftOffset : OverheadRowForeAftOffset;
            return Vector3.up * columnHeight + horizontalFacing * wideRow;
        }

        return Vector3.zero;
    }

    /// <summary>
    /// Simple forward and up axes per pose. Aimed faces the direction with world up flattened onto
    /// its plane, Upright faces horizontally with world up, and Overhead points forward at the sky
    /// with up toward the rear.
    /// </summary>
    internal static bool TryGetPoseAxes(
        ShieldPose pose,
        Vector3 facing,
        out Vector3 forward,
        out Vector3 up)
    {
        forward = Vector3.zero;
        up = Vector3.zero;

        if (pose == ShieldPose.Aimed)
        {
            if (facing.sqrMagnitude < 0.001f)
            {
                return false;
            }
            forward = facing.normalized;
            up = Vector3.ProjectOnPlane(Vector3.up, forward);
            if (up.sqrMagnitude < 0.001f)
            {
                up = Vector3.ProjectOnPlane(Vector3.forward, forward);
            }
            if (up.sqrMagnitude < 0.001f)
            {
                return false;
            }
            up.Normalize();
            return true;
        }

        var horizontalFacing = Vector3.ProjectOnPlane(facing, Vector3.up);
        if (horizontalFacing.sqrMagnitude < 0.001f)
        {
            return false;
        }
        horizontalFacing.Normalize();

        if (pose == ShieldPose.Upright)
        {
            forward = horizontalFacing;
            up = Vector3.up;
            return true;
        }

        if (pose == ShieldPose.Overhead)
        {
            // The collider broad axis, not its thickness axis, faces the zenith.
            forward = Vector3.up;
            up = -horizontalFacing;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Overloads that default the variant, slot offset and overhang.
    /// </summary>
    internal static bool TryCalculateOverheadTarget(
        Vector3 headPosition,
        Vector3 facing,
        Vector3 scaledColliderCenter,
        float colliderVerticalHalfExtent,
        out Quaternion rotation,
        out Vector3 rootPosition)
    {
        return TryCalculateOverheadTargetForVariant(
            headPosition,
            facing,
            scaledColliderCenter,
            colliderVerticalHalfExtent,
            poseVariant: 0,
            out rotation,
            out rootPosition);
    }

    internal static bool TryCalculateOverheadTargetForVariant(
        Vector3 headPosition,
        Vector3 facing,
        Vector3 scaledColliderCenter,
        float colliderVerticalHalfExtent,
        int poseVariant,
        out Quaternion rotation,
        out Vector3 rootPosition)
    {
        return TryCalculateOverheadTargetForVariant(
            headPosition,
            facing,
            scaledColliderCenter,
            colliderVerticalHalfExtent,
            poseVariant,
            Vector3.zero,
            false,
            out rotation,
            out rootPosition);
    }

    internal static bool TryCalculateOverheadTargetForVariant(
        Vector3 headPosition,
        Vector3 facing,
        Vector3 scaledColliderCenter,
        float colliderVerticalHalfExtent,
        int poseVariant,
        Vector3 planarSlotOffset,
        bool rankTwoOverhang,
        out Quaternion rotation,
        out Vector3 rootPosition)
    {
        rotation = Quaternion.identity;
        rootPosition = Vector3.zero;
        if (!TryGetPoseAxes(ShieldPose.Overhead, facing, out var forward, out var up))
        {
            return false;
        }

        rotation = RotationFromAxes(forward, up);
        rootPosition = CalculateOverheadRootPosition(
            headPosition,
            facing,
            scaledColliderCenter,
            colliderVerticalHalfExtent,
            poseVariant,
            planarSlotOffset,
            rankTwoOverhang,
            rotation);
        return true;
    }

    /// <summary>
    /// Example: variant 0 has an overhang of −0.10, so with a zero slot 0.30 − 0.10 = 0.20, which
    /// clamps up to 0.26. Variant 2 has zero overhang, and a 0.1 forward slot gives 0.30 + 0.02 =
    /// 0.32, the upper clamp.
    /// </summary>
    internal static float CalculateRankTwoFinalForwardOffset(
        Vector3 facing,
        Vector3 planarSlotOffset,
        int poseVariant)
    {
        const float rankTwoRoofFrontEdge = 0.30f;
        const float rankTwoRoofMinimumOffset = 0.26f;
        const float rankTwoRoofRearReserve = 0.32f;

        var forward = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.001f)
        {
            return 0f;
        }
        var overhangOffset = Vector3.Dot(
            CalculatePosePositionOffset(
                ShieldPose.Overhead,
                forward,
                poseVariant),
            forward) - OverheadRowForeAftOffset;
        return Mathf.Clamp(
            rankTwoRoofFrontEdge
                + DefaultHopliteWallTargetDrop
                    * Vector3.Dot(planarSlotOffset, forward)
                + overhangOffset,
            rankTwoRoofMinimumOffset,
            rankTwoRoofRearReserve);
    }

    internal static float CalculateBoxVerticalHalfExtent(
        Quaternion targetRotation,
        Vector3 localRight,
        Vector3 localUp,
        Vector3 localForward,
        Vector3 scaledSize)
    {
        return ShieldGeometryMath.CalculateOrientedHalfExtent(
            targetRotation, localRight, localUp, localForward, scaledSize, Vector3.up);
    }

    internal static Quaternion RotationFromAxes(Vector3 forward, Vector3 up)
    {
        return ShieldGeometryMath.RotationFromAxes(forward, up);
    }

    // Standard quaternion-vector rotation.
    internal static Vector3 RotateVector(Quaternion rotation, Vector3 value)
    {
        var vectorPart = new Vector3(rotation.x, rotation.y, rotation.z);
        var uv = Vector3.Cross(vectorPart, value) * 2f;
        return value + uv * rotation.w + Vector3.Cross(vectorPart, uv);
    }

    /// <summary>
    /// Slerps from one direction to the other and restores the native vector's length; any
    /// near-zero input leaves the vector unchanged.
    /// </summary>
    private static void BlendBetweenDirections(
        ref Vector3 current, Vector3 from, Vector3 to, float blend)
    {
        if (current.sqrMagnitude < 0.001f || from.sqrMagnitude < 0.001f || to.sqrMagnitude < 0.001f)
        {
            return;
        }

        var magnitude = current.magnitude;
        current = Vector3.Slerp(from.normalized, to.normalized, blend) * magnitude;
    }

    /// <summary>
    /// Keeps the native length and takes the target's direction.
    /// </summary>
    private static void BlendToDirection(ref Vector3 current, Vector3 target)
    {
        if (current.sqrMagnitude < 0.001f || target.sqrMagnitude < 0.001f)
        {
            return;
        }

        current = target.normalized * current.magnitude;
    }

    /// <summary>
    /// Hook lookup: a rig is used only when it is registered for this PID and allowed to apply a
    /// pose.
    /// </summary>
    private static bool TryGet(PidDataInstance pid, out ShieldRig? rig)
    {
        rig = null;
        return _hooksInstalled
            && pid is not null
            && ActiveRigs.TryGetValue(pid, out rig)
            && rig is not null
            && rig.CanApplyPose;
    }

    /// <summary>
    /// Harmony prefix on the holding force call. __0 and __1 bind the first two arguments by
    /// position, and as a void prefix it never stops the original, which then runs with the
    /// rewritten target.
    /// </summary>
    public static void AddForcePrefix(PidDataInstance? __0, ref Vector3 __1)
    {
        if (TryGet(__0, out var rig) && rig is not null)
        {
            rig.OverridePosition(ref __1);
        }
    }

    /// <summary>
    /// Same scheme for the forward torque target.
    /// </summary>
    public static void AddTorquePrefix(PidDataInstance? __0, ref Vector3 __1)
    {
        if (TryGet(__0, out var rig) && rig is not null)
        {
            rig.OverrideForward(ref __1);
        }
    }

    /// <summary>
    /// Same scheme for the up torque target.
    /// </summary>
    public static void AddTorqueUpPrefix(PidDataInstance? __0, ref Vector3 __1)
    {
        if (TryGet(__0, out var rig) && rig is not null)
        {
            rig.OverrideUp(ref __1);
        }
    }

    /// <summary>
    /// Patches the three holding calls with prefixes. A repeat call with the same Harmony instance
    /// is ignored and a different owner is refused. On failure every patch made so far is removed
    /// in reverse order, the state is cleared and the exception is rethrown.
    /// </summary>
    public static void InstallHooks(Harmony harmony)
    {
        if (harmony is null)
        {
            throw new ArgumentNullException(nameof(harmony));
        }
        // The hooks belong to one Harmony instance; a second owner is rejected.
        if (_hooksInstalled)
        {
            if (_hookHarmony == harmony)
            {
                return;
            }
            throw new InvalidOperationException(
                "Shield rig holding hooks are already owned by another Harmony instance.");
        }

        var addForceTarget = RequireHook(typeof(HoldingHandler), nameof(HoldingHandler.AddForce), nameof(AddForcePrefix));
        var addTorqueTarget = RequireHook(typeof(HoldingHandler), nameof(HoldingHandler.AddTorque), nameof(AddTorquePrefix));
        var addTorqueUpTarget = RequireHook(typeof(HoldingHandler), nameof(HoldingHandler.AddTorqueUp), nameof(AddTorqueUpPrefix));
        var targets = new[] { addForceTarget, addTorqueTarget, addTorqueUpTarget };
        var callbacks = new[]
        {
            AccessTools.Method(typeof(ShieldRig), nameof(AddForcePrefix)),
            AccessTools.Method(typeof(ShieldRig), nameof(AddTorquePrefix)),
            AccessTools.Method(typeof(ShieldRig), nameof(AddTorqueUpPrefix))
        };
        var installed = 0;
        try
        {
            for (var index = 0; index < targets.Length; index++)
            {
                harmony.Patch(
                    targets[index],
                    prefix: new HarmonyMethod(callbacks[index]));
                HookTargets.Add(targets[index]);
                installed++;
            }
            _hookHarmony = harmony;
            _hooksInstalled = true;
        }
        catch
        {
            for (var index = installed - 1; index >= 0; index--)
            {
                try
                {
                    harmony.Unpatch(targets[index], callbacks[index]);
                }
                catch
                {
                    // Continue rolling back the remaining callbacks.
                }
            }
            HookTargets.Clear();
            _hookHarmony = null;
            _hooksInstalled = false;
            throw;
        }
    }

    /// <summary>
    /// Requires exactly one three-parameter overload taking (PidDataInstance, Vector3, float) and a
    /// static void callback taking (PidDataInstance, ref Vector3). Any mismatch throws before
    /// anything is patched.
    /// </summary>
    private static MethodInfo RequireHook(Type targetType, string methodName, string callbackName)
    {
        var methods = AccessTools.GetDeclaredMethods(targetType)
            .Where(method => method.Name == methodName && method.GetParameters().Length == 3)
            .ToArray();
        if (methods.Length != 1)
        {
            throw new MissingMethodException(
                $"Expected exactly one {targetType.FullName}.{methodName}(PidDataInstance, Vector3, Single); found {methods.Length}.");
        }

        var parameters = methods[0].GetParameters();
        if (parameters[0].ParameterType != typeof(PidDataInstance)
            || parameters[1].ParameterType != typeof(Vector3)
            || parameters[2].ParameterType != typeof(float))
        {
            throw new MissingMethodException(
                $"Unexpected signature for {targetType.FullName}.{methodName}.");
        }

        var callback = AccessTools.Method(typeof(ShieldRig), callbackName);
        if (callback == null || !callback.IsStatic || callback.ReturnType != typeof(void))
        {
            throw new MissingMethodException($"Missing static ShieldRig callback {callbackName}.");
        }
        var callbackParameters = callback.GetParameters();
        if (callbackParameters.Length != 2
            || callbackParameters[0].ParameterType != typeof(PidDataInstance)
            || callbackParameters[1].ParameterType != typeof(Vector3).MakeByRefType())
        {
            throw new MissingMethodException(
                $"Unexpected callback signature for ShieldRig.{callbackName}.");
        }
        return methods[0];
    }

    /// <summary>
    /// Removes each prefix from its target, matching index to callback by install order and
    /// ignoring failures. It then clears the hook state and retires every live rig.
    /// </summary>
    public static void UninstallHooks()
    {
        if (_hookHarmony is not null)
        {
            for (var index = HookTargets.Count - 1; index >= 0; index--)
            {
                var callbackName = index switch
                {
                    0 => nameof(AddForcePrefix),
                    1 => nameof(AddTorquePrefix),
                    _ => nameof(AddTorqueUpPrefix)
                };
                var callback = AccessTools.Method(typeof(ShieldRig), callbackName);
                try
                {
                    _hookHarmony.Unpatch(HookTargets[index], callback);
                }
                catch
                {
                    // Keep unpatching the remaining hooks.
                }
            }
        }
        HookTargets.Clear();
        _hookHarmony = null;
        _hooksInstalled = false;
        DisposeAll();
    }
}
