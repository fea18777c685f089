/*
 * Computes per-slot displacements for a packed shield formation. A two-bit pose variant from row
 * and column parity drives a fore/aft lean and a lift, and rear ranks add extra lift plus a
 * half-pitch sideways step. The remaining helpers clamp grip offsets, place seam centres and bound
 * seam corrections. Every method depends only on its arguments and keeps no shared state, so call
 * order does not matter.
 */
using UnityEngine;

namespace Testudo
{
    /// <summary>
    /// Engine-free geometry for the offset tower. A wall member keeps its
    /// battle-slot heading and feet; these helpers only displace the guard
    /// and its weapon push transform by pose variant and rank.
    /// </summary>
    internal static class ShieldWallPose
    {
        /// <summary>
        /// Bit 0 of the variant is the column parity, bit 1 the row parity.
        /// </summary>
        internal static int GetPoseVariant(int row, int column)
        {
            // Parity is taken with & 1. For example, row 3 and column 2 give a column bit of 0 and
            // a row bit of 1, so the variant is 2.
            int columnBit = column & 1;
            int rowBit = row & 1;

            return columnBit | (rowBit << 1);
        }

        /// <summary>
        /// The tower's deliberate modifiers. `fore/aft` is the waist seam:
        /// alternating columns lean in opposite directions. `alternating`
        /// raises the odd lanes. Rear ranks add a narrow, buried nap. Pitch
        /// supplies the thin lateral contact gap.
        /// </summary>
        internal static Vector3 CalculateWallOffset(
            int row,
            int column,
            Vector3 facing,
            float foreAftOverlap,
            float alternatingLift,
            float rearRankLift,
            float pitch)
        {
            int variant = GetPoseVariant(row, column);
            // Even columns lean back by the overlap and odd columns lean forward, so neighbouring
            // columns interleave along the facing. Only odd columns take the alternating lift.
            float foreAftLean = (variant & 1) == 0 ? -foreAftOverlap : foreAftOverlap;
            float columnLift = (variant & 1) == 0 ? 0.0f : alternatingLift;
            // Row 0 is the front rank and never gets rearRankLift. Example: row 1, column 1,
            // overlap 0.1, lift 0.05, rear 0.02 and pitch 0.6 give forward 0.1, up 0.07 and
            // lateral +0.3.
            float fittedLift = columnLift + (row > 0 ? rearRankLift : 0.0f);

            Vector3 forward = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
            // A facing that is zero or points straight up flattens to almost nothing, so world
            // forward stands in to keep the axes finite. Cross(up, forward) then points to the
            // unit's right.
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            Vector3 lateral = Vector3.Cross(Vector3.up, forward).normalized;

            // Rear ranks step half a pitch sideways, alternating direction
            // by row parity.
            float lateralStep = row <= 0 ? 0.0f
                : ((row & 1) == 0 ? -0.5f : 0.5f) * Mathf.Max(0.0f, pitch);
            return forward * foreAftLean
                 + Vector3.up * fittedLift
                 + lateral * lateralStep;
        }

        /// <summary>
        /// The waist joint between two touching ranks. Rear ranks are
        /// shifted sideways by half a pitch, alternating direction by row
        /// parity; the front rank gets no offset.
        /// </summary>
        internal static Vector3 CalculateLateralSeamOffset(
            int row,
            Vector3 facing,
            float pitch)
        {
            // The step is the same as the lateral term in CalculateWallOffset, so both methods
            // agree for every row. A negative pitch gives no step.
            if (row <= 0) return Vector3.zero;

            Vector3 forward = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            Vector3 lateral = Vector3.Cross(Vector3.up, forward).normalized;

            return lateral * (((row & 1) == 0 ? -0.5f : 0.5f) * Mathf.Max(0.0f, pitch));
        }

        /// <summary>
        /// Fit the shield hit box within the reach circle. Offsets already
        /// inside the reach pass through unchanged. A preserved lateral keeps
        /// its component along the axis (clamped to the reach) and limits the
        /// rest to what remains; an unpreserved lateral falls back to the
        /// plain reach circle.
        /// </summary>
        internal static Vector3 ConstrainGripOffset(
            Vector3 offset,
            Vector3 lateralAxis,
            float reach,
            bool preserveLateral)
        {
            reach = Mathf.Max(0.0f, reach);
            // Offsets already inside the reach are returned untouched; only longer ones are
            // reshaped.
            if (offset.sqrMagnitude <= reach * reach) return offset;
            // An axis shorter than about 0.71 is treated as unusable, so the plain clamp keeps the
            // direction and trims only the length.
            if (!preserveLateral || lateralAxis.sqrMagnitude < 0.5f)
                return Vector3.ClampMagnitude(offset, reach);

            lateralAxis.Normalize();
            // Example: offset (3,0,4), reach 4 and axis (1,0,0) keep 3 along the axis and leave
            // sqrt(16-9)≈2.65. The (0,0,4) remainder shrinks to 2.65, so the result has length 4.
            Vector3 seam = lateralAxis *
                Mathf.Clamp(Vector3.Dot(offset, lateralAxis), -reach, reach);
            float remaining = Mathf.Sqrt(Mathf.Max(0.0f,
                reach * reach - seam.sqrMagnitude));
            Vector3 rank = offset - lateralAxis *
                Vector3.Dot(offset, lateralAxis);
            return seam + Vector3.ClampMagnitude(rank, remaining);
        }

        /// <summary>
        /// The centre of the two guards bridged by an upper waist seam. With
        /// no right neighbour, extrapolate half a pitch along the lateral.
        /// </summary>
        internal static Vector3 CalculateUpperSeamCenter(
            Vector3 frontCenter,
            bool hasRightNeighbor,
            Vector3 rightCenter,
            Vector3 lateral,
            float pitch)
        {
            if (hasRightNeighbor)
                return (frontCenter + rightCenter) * 0.5f;
            // A zero lateral normalizes to zero, which leaves frontCenter itself as the result.
            return frontCenter + lateral.normalized * (0.5f * Mathf.Max(0.0f, pitch));
        }

        /// <summary>
        /// A bounded feedback correction for arrival lag. The measured error,
        /// scaled by the clamped gain, is limited to the maximum, added to
        /// `plannedError`, and the sum is limited to the maximum again.
        /// </summary>
        internal static float CalculateSeamTrackingCorrection(
            float plannedError,
            float measuredError,
            float measuredGain,
            float maximum)
        {
            maximum = Mathf.Max(0.0f, maximum);
            // The gain is clamped to 0..1, so feedback is never amplified. Example: planned 0.3,
            // measured 0.5, gain 1.5 and maximum 0.4 give feedback 0.4 and a sum of 0.7, which is
            // clamped to 0.4. A negative maximum becomes 0 and forces a zero result.
            float feedback = Mathf.Clamp(
                measuredError * Mathf.Clamp01(measuredGain),
                -maximum, maximum);
            return Mathf.Clamp(plannedError + feedback, -maximum, maximum);
        }

        /// <summary>
        /// Bound the scoped spear's body roll without applying the same cap
        /// to a normal vanilla pilot. The cap is a hard upper bound while
        /// the native limit remains the minimum.
        /// </summary>
        internal static float ScopedRollLimit(float nativeLimit, bool active, float capDegrees)
        {
            // When inactive, the native limit is returned even if the cap is smaller. When active,
            // native 30 and cap 12 give 12, and a negative cap gives 0.
            if (!active) return nativeLimit;
            return Mathf.Min(nativeLimit, Mathf.Max(0.0f, capDegrees));
        }
    }
}
