/*
 * Supplies the vector and quaternion math behind shield handling as static functions over plain
 * values. It classifies a box as a plate, builds its face and broad axes, and turns those axes
 * toward a projectile source or straight overhead. It also measures overlap, clearance, roll and
 * joint angles. Orientation flows from TryGetProjectileCoverAxes or TryGetOverheadTargetAxes to
 * target axes, then through TryGetFaceTargetRootRotation. That method builds the authored and
 * target frames with RotationFromAxes and composes them with Multiply. Unity's normalized returns
 * a zero vector for very short input, so degenerate cases are caught by squared-length thresholds
 * after normalizing, and the Try methods then report false with zeroed or identity outputs.
 */
using System;
using UnityEngine;

namespace Testudo
{
    /// <summary>
    /// Pure geometry used by the shield handling.  Unity objects remain in
    /// the Behaviours; this class deliberately uses only plain values.
    /// </summary>
    internal static class ShieldGeometryMath
    {
        /// <summary>
        /// A shoulder within its own contact radius represents an already-damaged
        /// reconstructed rig. Aiming at it would produce zero torque and identity
        /// muscle targets that override a valid recovery pose.
        /// </summary>
        internal static bool HasValidElbowShoulderDistance(Vector3 shoulder, Vector3 elbow, float minimumDistance)
        {
            // A negative minimum always fails. Squared lengths avoid a square root. Example: an
            // elbow 0.3 from the shoulder with minimum 0.2 compares 0.09 with 0.04 and passes.
            return minimumDistance >= 0f && (elbow - shoulder).sqrMagnitude >= minimumDistance * minimumDistance;
        }

        /// <summary>
        /// Conservative support radius of an arbitrary physics AABB along an axis.
        /// The direction is normalized internally so callers do not need repeated
        /// normalization at every narrow-phase query.
        /// </summary>
        internal static float BoundsSupportRadius(Vector3 extents, Vector3 axis)
        {
            // Normalize works on the local copy. A zero axis stays zero and gives radius 0.
            // Example: extents (1,2,3) along (0,1,1) normalize to about (0,0.707,0.707), giving
            // 0.707*2 + 0.707*3 ≈ 3.54.
            axis.Normalize();
            return Mathf.Abs(axis.x) * extents.x +
                   Mathf.Abs(axis.y) * extents.y +
                   Mathf.Abs(axis.z) * extents.z;
        }

        /// <summary>
        /// Normalize one side of a plate's own orthogonal basis.
        /// The face must be normal; the broad axis is the component of up that
        /// is orthogonal to the face. A degenerate request leaves outputs zero.
        /// </summary>
        internal static bool TryGetAuthoredPlateBasis(Vector3 authoredFace, Vector3 authoredUp,
            out Vector3 face, out Vector3 broad)
        {
            face = authoredFace.normalized;
            // The broad axis is the part of up lying in the face plane, so an authored up that
            // leans toward the face still yields a perpendicular broad axis.
            broad = Vector3.ProjectOnPlane(authoredUp, face).normalized;
            // The 0.5 threshold separates unit vectors from the zero vector that normalized
            // returns. A zero face, or an up parallel to the face, fails here.
            if (face.sqrMagnitude < 0.5f || broad.sqrMagnitude < 0.5f)
            {
                face = Vector3.zero;
                broad = Vector3.zero;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Expand only toward a required higher magnitude; never silently reduce
        /// a deliberately wider vanilla limit. A zero or negative request can
        /// therefore be used by callers after capturing the original value.
        /// </summary>
        internal static float ExpandAngularLimit(float currentLimit, float requiredMagnitude)
        {
            // Example: current -30 and required 45 give 45. Current 60 and required 45 keep 60. A
            // required -10 counts as 0, leaving |current|. The result is never negative, so a
            // negative current limit comes back as its magnitude.
            return Mathf.Max(Mathf.Abs(currentLimit), Mathf.Max(0f, requiredMagnitude));
        }

        /// <summary>
        /// Separating-axes test between two boxes projected to a plane.
        /// The supports are the projected support radii along each tangent axis;
        /// <paramref name="padding"/> adds only plate-to-plate clearance.
        /// </summary>
        internal static bool ProjectedBoundsOverlap(Vector3 centerA, Vector3 supportA,
            Vector3 centerB, Vector3 supportB, Vector3 tangentA, Vector3 tangentB,
            float padding)
        {
            // Only these two tangent directions are tested. A gap along either one returns false.
            // supportA and supportB are handed to BoundsSupportRadius as box extents and projected
            // onto each tangent.
            tangentA.Normalize();
            tangentB.Normalize();

            float supportATangentA = BoundsSupportRadius(supportA, tangentA);
            float supportBTangentA = BoundsSupportRadius(supportB, tangentA);
            float supportATangentB = BoundsSupportRadius(supportA, tangentB);
            float supportBTangentB = BoundsSupportRadius(supportB, tangentB);
            Vector3 centerDelta = centerB - centerA;
            // Both axes must overlap. Example: centers 1.0 apart along tangentA, with radii 0.4
            // and 0.5 and padding 0.05, compare 1.0 with 0.95 and report no overlap.
            return Mathf.Abs(Vector3.Dot(centerDelta, tangentA)) <=
                   supportATangentA + supportBTangentA + padding &&
                   Mathf.Abs(Vector3.Dot(centerDelta, tangentB)) <=
                   supportATangentB + supportBTangentB + padding;
        }

        /// <summary>
        /// Signed support gap along an outward plate normal.  A positive value
        /// means the two supports are still separated by that much clearance;
        /// zero means the required plane clearance has been reached exactly.
        /// </summary>
        internal static float SignedPlaneSupportGap(Vector3 plateCenter,
            float plateSupport, Vector3 headCenter, float headSupport,
            Vector3 outwardNormal)
        {
            // Example: a plate center 1.2 beyond the head along the normal, with supports 0.1 and
            // 0.3, leaves a gap of 0.8. A negative result means the supports interpenetrate along
            // that normal.
            return Vector3.Dot(plateCenter - headCenter, outwardNormal.normalized) -
                   plateSupport - headSupport;
        }

        /// <summary>
        /// Additional outward, face-normal translation needed for a required
        /// signed plane gap. The returned value is clamped to the supplied
        /// <paramref name="maximum"/> and is never negative.
        /// </summary>
        internal static float RequiredPlaneClearanceOffset(float signedGap,
            float desiredGap, float maximum)
        {
            // Example: signed gap 0.05, desired 0.2 and maximum 0.1 give 0.15, clamped to 0.1. A
            // gap already past the desired value gives 0. A negative maximum collapses the range
            // to 0.
            return Mathf.Clamp(desiredGap - signedGap, 0f, Mathf.Max(0f, maximum));
        }

        /// <summary>
        /// Direction from a raised shield toward an elevated projectile source
        /// at a fixed elevation. Arrow trajectories are gravity affected, so
        /// callers should pass a suitable projectile elevation.
        /// </summary>
        internal static Vector3 RaisedProjectileDirection(Vector3 towardSource,
            Vector3 fallbackFacing, float elevationDegrees)
        {
            // The bearing falls back from the source's horizontal direction to the fallback
            // facing, then to world forward. A source straight overhead still yields a direction.
            Vector3 horizontal = Vector3.ProjectOnPlane(towardSource, Vector3.up);
            if (horizontal.sqrMagnitude < 0.001f)
                horizontal = Vector3.ProjectOnPlane(fallbackFacing, Vector3.up);
            if (horizontal.sqrMagnitude < 0.001f)
                horizontal = Vector3.forward;
            horizontal.Normalize();

            // The source's own height is ignored and the given elevation is clamped to 0..89
            // degrees, so the result never points straight up. Example: 30 degrees with bearing
            // (1,0,0) gives about (0.866, 0.5, 0).
            double elevation = Math.Max(0d, Math.Min(89d, elevationDegrees)) * Math.PI / 180d;
            return (horizontal * (float)Math.Cos(elevation) +
                    Vector3.up * (float)Math.Sin(elevation)).normalized;
        }

        /// <summary>
        /// Direction from the shield toward the actual marksman while preserving
        /// its true bearing. <paramref name="towardSource"/> is source minus
        /// shield, and both the requested and returned values are in Unity's
        /// left-handed Y-up world space. The source elevation is clamped to the
        /// supplied above-horizontal elevation band, so attackers marginally
        /// below the shield's centre still get a raised cover direction.
        /// </summary>
        internal static Vector3 SourceDirectedRaisedProjectileDirection(
            Vector3 towardSource, Vector3 fallbackFacing,
            float minimumElevationDegrees, float maximumElevationDegrees)
        {
            // The source is normalized first, so its elevation below depends only on direction,
            // not distance.
            Vector3 source = towardSource.normalized;
            Vector3 horizontal = Vector3.ProjectOnPlane(source, Vector3.up);
            if (horizontal.sqrMagnitude < 0.001f)
            {
                horizontal = Vector3.ProjectOnPlane(fallbackFacing, Vector3.up);
                if (horizontal.sqrMagnitude < 0.001f) horizontal = Vector3.forward;
            }
            horizontal.Normalize();

            // The maximum is raised to at least the minimum, so a swapped band collapses to the
            // minimum.
            float minimum = Mathf.Clamp(minimumElevationDegrees, 0f, 89f);
            float maximum = Mathf.Clamp(maximumElevationDegrees, minimum, 89f);
            // A negative source height counts as 0, so a source below the shield gets elevation 0
            // and is lifted to the minimum. A zero source uses the minimum directly. Example:
            // source (3,4,0) normalizes to (0.6,0.8,0), atan2(0.8,0.6) ≈ 53.1 degrees, and a
            // 20..45 band clamps it to 45.
            double sourceElevation = source.sqrMagnitude < 0.001f ? minimum :
                Math.Atan2(Mathf.Max(0f, source.y), Vector3.ProjectOnPlane(source, Vector3.up).magnitude) * 180d / Math.PI;
            double elevationDegrees = Mathf.Clamp((float)sourceElevation, minimum, maximum);
            double elevation = elevationDegrees * Math.PI / 180d;
            // Only the elevation is clamped; the horizontal bearing toward the source is kept
            // unchanged.
            return (horizontal * (float)Math.Cos(elevation) + Vector3.up * (float)Math.Sin(elevation)).normalized;
        }

        /// <summary>
        /// The two projectile cases that own the plate's main, flush face.
        /// Flat direct fire remains lateral: ordinary shields must not react to
        /// every ground-level spear.
        /// </summary>
        internal static bool ShouldUseRaisedProjectileCover(
            bool overheadThreat, bool directThreat, bool plannedVolley)
        {
            // An overhead threat always wins. A direct threat cancels only the planned-volley
            // case. Example: overhead false, direct true, volley true gives false, so lateral
            // cover stays.
            return overheadThreat || (plannedVolley && !directThreat);
        }

        /// <summary>Map a vertex from a rigid root's bind pose to a live shoulder joint.</summary>
        internal static Vector3 MapBindPosePointToLiveShoulder(Vector3 bindPosePoint,
            Vector3 bindPoseShoulder, Vector3 liveShoulder, Vector3 characterRight,
            Vector3 characterUp, Vector3 characterForward, float limbScale)
        {
            // The bind-pose offset's x, y and z components are laid along the live character's
            // right, up and forward axes. The scale clamp to 0.85..1.15 keeps the point within
            // that range of its bind-pose distance from the live shoulder.
            Vector3 local = bindPosePoint - bindPoseShoulder;
            Vector3 offset = characterRight.normalized * local.x +
                             characterUp.normalized * local.y +
                             characterForward.normalized * local.z;
            return liveShoulder + offset * Mathf.Clamp(limbScale, 0.85f, 1.15f);
        }

        /// <summary>
        /// Compose a complete forward/up target rotation for overhead cover.
        /// The two axes are mapped directly rather than converting separate
        /// lookAt and up quaternions, avoiding coordinate-convention surprises
        /// in Unity's left-handed world. Testudo's roof is built straight from
        /// the target axes; other shields rotate their authored face and broad
        /// axes onto those targets.
        /// </summary>
        internal static bool TryGetOverheadRootRotation(bool testudoRoof, Vector3 facing,
            Vector3 localFaceNormal, Vector3 localBroadAxis, out Quaternion rootRotation)
        {
            // Identity is the output whenever false is returned.
            rootRotation = Quaternion.identity;
            Vector3 targetFace, targetBroad;
            if (!TryGetOverheadTargetAxes(testudoRoof, facing,
                    localFaceNormal, localBroadAxis, out targetFace, out targetBroad))
                return false;

            // The roof takes the target axes as its absolute orientation. Other shields need the
            // rotation carrying their authored axes onto the target, so their authored basis
            // enters the result.
            if (testudoRoof)
            {
                rootRotation = RotationFromAxes(targetFace, targetBroad);
                return true;
            }
            return TryGetFaceTargetRootRotation(targetFace, targetBroad,
                localFaceNormal, localBroadAxis, out rootRotation);
        }

        /// <summary>
        /// Rotation that carries the plate's authored face and broad axes onto
        /// the requested target axes. Returns false when either pair is degenerate.
        /// </summary>
        internal static bool TryGetFaceTargetRootRotation(Vector3 targetFaceNormal,
            Vector3 targetBroadAxis, Vector3 localFaceNormal, Vector3 localBroadAxis,
            out Quaternion rootRotation)
        {
            rootRotation = Quaternion.identity;
            Vector3 localFace = localFaceNormal.normalized;
            // Each broad axis is made perpendicular to its face before use, so a slightly off
            // authored broad axis still forms a proper frame with it.
            Vector3 localBroad = Vector3.ProjectOnPlane(localBroadAxis, localFace).normalized;
            Vector3 targetFace = targetFaceNormal.normalized;
            Vector3 targetBroad = Vector3.ProjectOnPlane(targetBroadAxis, targetFace).normalized;
            if (localFace.sqrMagnitude < 0.5f || localBroad.sqrMagnitude < 0.5f ||
                targetFace.sqrMagnitude < 0.5f || targetBroad.sqrMagnitude < 0.5f)
                return false;

            Quaternion local = RotationFromAxes(localFace, localBroad);
            Quaternion target = RotationFromAxes(targetFace, targetBroad);
            // For a unit quaternion the conjugate is the inverse, and RotationFromAxes returns
            // unit quaternions. target * inverse(local) first undoes the authored frame and then
            // applies the target one, sending the local face and broad onto the target face and
            // broad.
            rootRotation = Multiply(target, new Quaternion(-local.x, -local.y, -local.z, local.w));
            return true;
        }

        /// <summary>
        /// Full-orientation transport for the ordinary unit and gate shields.
        /// The supplied authored axes are the plate's own face and
        /// broad-tangent axes; the face turns toward the projectile source.
        /// The returned rotation must rotate the collider mesh vertices, as Unity's
        /// physics shape follows root rigidity and does not borrow mesh children's
        /// local transforms.
        /// </summary>
        internal static bool TryGetProjectileCoverRootRotation(Vector3 towardSource,
            Vector3 localFaceNormal, Vector3 localBroadAxis, out Quaternion rootRotation)
        {
            rootRotation = Quaternion.identity;
            Vector3 targetFace, targetBroad;
            // Fails only when the source direction itself is degenerate. The authored axes are
            // checked inside TryGetFaceTargetRootRotation.
            if (!TryGetProjectileCoverAxes(towardSource, out targetFace, out targetBroad))
                return false;
            return TryGetFaceTargetRootRotation(targetFace, targetBroad,
                localFaceNormal, localBroadAxis, out rootRotation);
        }

        /// <summary>
        /// Cover frame for the dedicated projectile layer. The face points along
        /// the normalized <paramref name="towardSource"/>; the broad axis is world
        /// up (or forward) projected onto the face plane, not normalized.
        /// Returns false for a degenerate request.
        /// </summary>
        internal static bool TryGetProjectileCoverAxes(Vector3 towardSource,
            out Vector3 face, out Vector3 broad)
        {
            // Face points from the shield toward the source.
            face = towardSource.normalized;
            broad = Vector3.zero;
            if (face.sqrMagnitude < 0.5f) return false;
            broad = Vector3.ProjectOnPlane(Vector3.up, face);
            // When the face is parallel to world up, up projects to nothing, so world forward
            // projected onto the face plane is used instead.
            if (broad.sqrMagnitude < 0.001f)
                broad = Vector3.ProjectOnPlane(Vector3.forward, face);
            // Broad is returned unnormalized. TryGetFaceTargetRootRotation projects and normalizes
            // it again before building the rotation.
            return broad.sqrMagnitude > 0.001f;
        }

        /// <summary>
        /// True signed roll of a shield about its face normal toward a target.
        /// Returning false for a degenerate request without a previous value
        /// leaves the previous roll in place.
        /// </summary>
        internal static bool TryCalculateNotchRollDegrees(Vector3 rootRight,
            Vector3 faceNormal, Vector3 towardTarget, Vector3 fallbackRight,
            float previousDegrees, bool hasPrevious, out float rollDegrees)
        {
            // The output starts as the previous roll, so a false return still leaves it holding
            // that value.
            rollDegrees = previousDegrees;

            Vector3 face = faceNormal.normalized;
            Vector3 zeroRight = Vector3.ProjectOnPlane(rootRight, face).normalized;
            Vector3 hinge = Vector3.ProjectOnPlane(towardTarget, face).normalized;
            // A target straight along the face normal has no in-plane direction, so the fallback
            // right is used as the hinge.
            if (hinge.sqrMagnitude < 0.001f)
                hinge = Vector3.ProjectOnPlane(fallbackRight, face).normalized;
            // Degenerate input returns hasPrevious. True keeps the previous roll as a usable
            // result. False means no roll is known yet.
            if (face.sqrMagnitude < 0.5f || zeroRight.sqrMagnitude < 0.5f || hinge.sqrMagnitude < 0.5f)
                return hasPrevious;

            // The triple product of face with zeroRight × hinge gives the sine signed about the
            // face. Atan2 then yields -180..180 degrees.
            float sine = Vector3.Dot(face, Vector3.Cross(zeroRight, hinge));
            float cosine = Mathf.Clamp(Vector3.Dot(zeroRight, hinge), -1f, 1f);
            float current = (float)(Math.Atan2(sine, cosine) * 180d / Math.PI);
            if (hasPrevious)
            {
                while (current - previousDegrees > 180f) current -= 360f;
                while (current - previousDegrees < -180f) current += 360f;
            }
            rollDegrees = current;
            return true;
        }

        /// <summary>
        /// Signed swing angle to move one spring's local up axis/guard toward a
        /// target, in degrees about the supplied elbow/hinge axis. A degenerate
        /// hinge or vector produces zero rather than inventing a rotation.
        /// </summary>
        internal static float CalculateSignedSwingAngleDegrees(Vector3 currentUp,
            Vector3 targetUp, Vector3 hingeAxis)
        {
            Vector3 axis = hingeAxis.normalized;
            Vector3 currentTangent = Vector3.ProjectOnPlane(currentUp, axis).normalized;
            Vector3 targetTangent = Vector3.ProjectOnPlane(targetUp, axis).normalized;
            // A current or target vector parallel to the hinge has no component to swing, so the
            // result is 0.
            if (axis.sqrMagnitude < 0.5f || currentTangent.sqrMagnitude < 0.5f || targetTangent.sqrMagnitude < 0.5f)
                return 0f;

            // Unity is left-handed and positive hinge angles follow the axis by
            // the left-hand rule.
            float sine = Vector3.Dot(axis, Vector3.Cross(currentTangent, targetTangent));
            float cosine = Mathf.Clamp(Vector3.Dot(currentTangent, targetTangent), -1f, 1f);
            // Example: hinge (0,1,0), current (0,0,1), target (1,0,0). Cross gives (0,1,0), sine
            // 1, cosine 0, result +90.
            return (float)(Math.Atan2(sine, cosine) * 180d / Math.PI);
        }

        /// <summary>
        /// Proportional-spring acceleration that transports a child hinge along
        /// an arc rather than a straight chord. The supplied hinge-local segments
        /// start at a common point. The angle error is taken in radians and the
        /// result is clamped symmetrically for caller safety.
        /// </summary>
        internal static float CalculateHingeAssistAcceleration(Vector3 currentSegment,
            Vector3 targetSegment, Vector3 hingeAxis, float relativeAngularSpeed,
            float spring, float damping, float maximum)
        {
            Vector3 axis = hingeAxis.normalized;
            Vector3 currentTangent = Vector3.ProjectOnPlane(currentSegment, axis).normalized;
            Vector3 targetTangent = Vector3.ProjectOnPlane(targetSegment, axis).normalized;
            // A zero axis or a segment lying along the hinge leaves nothing to rotate, so no
            // acceleration is produced.
            if (axis.sqrMagnitude < 0.5f || currentTangent.sqrMagnitude < 0.001f || targetTangent.sqrMagnitude < 0.001f)
                return 0f;

            float sine = Vector3.Dot(axis, Vector3.Cross(currentTangent, targetTangent));
            float cosine = Mathf.Clamp(Vector3.Dot(currentTangent, targetTangent), -1f, 1f);
            // The error stays in radians, so spring is per radian. Example: error π/2 ≈ 1.571,
            // spring 10, relative speed 2, damping 3 give 15.71 - 6 = 9.71. A maximum of 8 clamps
            // that to 8, and a negative maximum clamps everything to 0.
            float angleError = (float)Math.Atan2(sine, cosine);
            return Mathf.Clamp(angleError * spring - relativeAngularSpeed * damping,
                -Mathf.Max(0f, maximum), Mathf.Max(0f, maximum));
        }

        /// <summary>
        /// Classify a convex box as a thin plate with two broad axes and one
        /// dominant thickness axis.
        /// </summary>
        internal static bool TryGetPlateAxes(Vector3 scaledDimensions,
            out Vector3 faceAxis, out Vector3 broadAxis, out float thickness)
        {
            faceAxis = Vector3.zero;
            broadAxis = Vector3.zero;
            thickness = 0f;
            Vector3 absolute = new Vector3(
                Mathf.Abs(scaledDimensions.x), Mathf.Abs(scaledDimensions.y), Mathf.Abs(scaledDimensions.z));
            float largest = Mathf.Max(absolute.x, Mathf.Max(absolute.y, absolute.z));
            if (largest < 0.0001f) return false;

            // Thickness defaults to z. x or y is chosen only when it is strictly smallest and
            // differs from the next smallest side by more than 3% of the largest. Example: (1,
            // 0.05, 0.8) picks y, since 0.75 exceeds 0.03.
            int thin = 2;
            if (absolute.x < absolute.y && absolute.x < absolute.z &&
                Mathf.Abs(absolute.x - Mathf.Min(absolute.y, absolute.z)) > largest * 0.03f)
                thin = 0;
            else if (absolute.y < absolute.x && absolute.y < absolute.z &&
                     Mathf.Abs(absolute.y - absolute.z) > largest * 0.03f)
                thin = 1;
            else if (absolute.z < absolute.x && absolute.z < absolute.y &&
                     Mathf.Abs(absolute.z - absolute.y) > largest * 0.03f)
                thin = 2;

            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            faceAxis = axes[thin];
            // Thickness is the absolute size along the chosen face axis; signs of the scaled
            // dimensions are ignored throughout.
            thickness = thin == 0 ? absolute.x : (thin == 1 ? absolute.y : absolute.z);

            // Only a strictly larger side replaces the current broad axis, so a tie keeps the
            // earlier axis.
            float broad = -1f;
            for (int i = 0; i < 3; i++)
            {
                if (i == thin) continue;
                float value = i == 0 ? absolute.x : (i == 1 ? absolute.y : absolute.z);
                if (value > broad) { broad = value; broadAxis = axes[i]; }
            }
            // The largest side must be at least 1.8 times the thickness. A cube (1,1,1) falls back
            // to z with thickness 1 and fails here.
            return largest >= thickness * 1.8f && broadAxis.sqrMagnitude > 0.5f;
        }

        /// <summary>
        /// Max projection of a rotated local box onto a world axis. Coefficients
        /// use absolute dot products because the local extents are non-negative.
        /// </summary>
        internal static float CalculateOrientedHalfExtent(Quaternion rootRotation,
            Vector3 localRight, Vector3 localUp, Vector3 localForward,
            Vector3 scaledSize, Vector3 worldAxis)
        {
            // Each rotated local axis contributes its full size weighted by how closely it lines
            // up with the world axis. Halving turns the sum into a half extent. Example: identity
            // rotation, size (2,1,0.1), world up gives 0.5.
            Vector3 axis = worldAxis.normalized;
            Vector3 right = rootRotation * localRight.normalized;
            Vector3 up = rootRotation * localUp.normalized;
            Vector3 forward = rootRotation * localForward.normalized;
            return 0.5f * (Mathf.Abs(Vector3.Dot(right, axis)) * Mathf.Abs(scaledSize.x) +
                           Mathf.Abs(Vector3.Dot(up, axis)) * Mathf.Abs(scaledSize.y) +
                           Mathf.Abs(Vector3.Dot(forward, axis)) * Mathf.Abs(scaledSize.z));
        }

        /// <summary>
        /// Build a normalized quaternion with exact forward and up axes. Roll about
        /// the projected outward axis is therefore part of the same rotation rather
        /// than a second component composition that could fight the first.
        /// </summary>
        internal static Quaternion RotationFromAxes(Vector3 forward, Vector3 up)
        {
            forward.Normalize();
            // Up loses its forward component, right is up × forward, and up is rebuilt as forward
            // × right, so the three axes are orthonormal. Precondition: forward is nonzero and up
            // is not parallel to it. The shown callers screen or construct such pairs.
            up = Vector3.ProjectOnPlane(up, forward).normalized;
            Vector3 right = Vector3.Cross(up, forward).normalized;
            up = Vector3.Cross(forward, right).normalized;

            // The matrix columns are right, up and forward, matching Unity's local x, y and z
            // axes.
            float m00 = right.x, m01 = up.x, m02 = forward.x;
            float m10 = right.y, m11 = up.y, m12 = forward.y;
            float m20 = right.z, m21 = up.z, m22 = forward.z;
            float trace = m00 + m11 + m22;
            // The usual matrix-to-quaternion conversion branches on the trace or the largest
            // diagonal entry so the divisor stays well away from zero. Example: identity axes give
            // trace 3, s = 4, and quaternion (0,0,0,1).
            if (trace > 0f)
            {
                float s = Mathf.Sqrt(trace + 1f) * 2f;
                return new Quaternion((m21 - m12) / s, (m02 - m20) / s,
                    (m10 - m01) / s, 0.25f * s);
            }
            if (m00 > m11 && m00 > m22)
            {
                float s = Mathf.Sqrt(1f + m00 - m11 - m22) * 2f;
                return new Quaternion(0.25f * s, (m01 + m10) / s,
                    (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                float s = Mathf.Sqrt(1f + m11 - m00 - m22) * 2f;
                return new Quaternion((m01 + m10) / s, 0.25f * s,
                    (m12 + m21) / s, (m02 - m20) / s);
            }
            float root = Mathf.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new Quaternion((m02 + m20) / root, (m12 + m21) / root,
                0.25f * root, (m10 - m01) / root);
        }

        internal static Quaternion Multiply(Quaternion a, Quaternion b)
        {
            // Hamilton product. Rotating a vector by the result applies b first and then a.
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        /// <summary>
        /// Project the unit's facing into a horizontal plane and derive the
        /// overhead target axes: the face points straight up and the broad axis
        /// points opposite the horizontal facing. Ordinary shields additionally
        /// require a usable authored face and broad axis.
        /// </summary>
        internal static bool TryGetOverheadTargetAxes(bool testudoRoof, Vector3 facing,
            Vector3 localFaceNormal, Vector3 localBroadAxis, out Vector3 targetFaceNormal,
            out Vector3 targetBroadAxis)
        {
            targetFaceNormal = Vector3.zero;
            targetBroadAxis = Vector3.zero;
            // Removes the vertical part of facing. A facing straight up or down is left with under
            // 0.001 squared length and returns false.
            Vector3 horizontalFacing = facing - Vector3.up *
                Vector3.Dot(facing, Vector3.up);
            if (horizontalFacing.sqrMagnitude < 0.001f) return false;
            horizontalFacing.Normalize();

            // The authored axes are validated only for ordinary shields; the roof path ignores
            // them.
            if (!testudoRoof)
            {
                Vector3 face = localFaceNormal.normalized;
                Vector3 broad = localBroadAxis - face * Vector3.Dot(localBroadAxis, face);
                if (face.sqrMagnitude < 0.5f || broad.sqrMagnitude < 0.001f)
                    return false;
            }

            // Example: facing (0,0.5,2) flattens to (0,0,1), giving face up and broad (0,0,-1).
            targetFaceNormal = Vector3.up;
            targetBroadAxis = -horizontalFacing;
            return true;
        }

        /// <summary>
        /// Where to place an overhead shield's physics-root origin for the given
        /// head height: straight above the crown by the head clearance, the
        /// reserve, and the collider's own vertical half extent. Negative inputs
        /// count as zero.
        /// </summary>
        internal static Vector3 HeadCenteredColliderTarget(Vector3 crownPosition,
            float headClearance, float reserve, float verticalHalfExtent)
        {
            // Example: a crown at height 1.7 with clearance 0.1, reserve 0.05 and half extent 0.03
            // puts the origin at 1.88. A negative clearance adds nothing rather than lowering it.
            return crownPosition + Vector3.up *
                (Mathf.Max(0f, headClearance) + Mathf.Max(0f, reserve) +
                 Mathf.Max(0f, verticalHalfExtent));
        }

        /// <summary>
        /// Squared distance from a world point to finite segment AB and also return
        /// the clamped closest point. Degenerate A==B returns |P-A|².
        /// </summary>
        internal static float DistanceSquaredToSegment(Vector3 point, Vector3 start, Vector3 end,
            out Vector3 closestPoint)
        {
            Vector3 segment = end - start;
            float lengthSq = segment.sqrMagnitude;
            // t is the projection parameter clamped to the segment. A near-zero length uses t = 0
            // to avoid dividing by zero. Example: A (0,0,0), B (2,0,0), P (3,1,0) clamp t from 1.5
            // to 1, giving closest point (2,0,0) and result 2.
            float t = lengthSq < 0.000001f ? 0f :
                Mathf.Clamp01(Vector3.Dot(point - start, segment) / lengthSq);
            closestPoint = start + segment * t;
            return (point - closestPoint).sqrMagnitude;
        }
    }
}
