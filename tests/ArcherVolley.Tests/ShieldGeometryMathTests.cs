/*
 * Checks ShieldGeometryMath, the vector and rotation helpers for shield placement: building
 * rotations from axes and targets, overhead and projectile cover orientations, plate axes from
 * extents, projected overlap and plane clearance, raised cover directions, hinge swing and assist,
 * notch roll unwrapping, and point-to-segment distance. Vector results are compared within a small
 * distance using Near.
 */
using System;
using Testudo;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class ShieldGeometryMathTests
    {
        /// <summary>
        /// Passes when the two vectors are within 1e-4 of each other.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.True(Vector3.Distance(expected, actual) < 1e-4f);
        }

        /// <summary>
        /// The rows include a flipped forward, an up pointing down, and a last row where up is not
        /// perpendicular to forward.
        /// </summary>
        [Theory]
        [InlineData(0f, 0f, 1f, 0f, 1f, 0f)]
        [InlineData(0f, 0f, -1f, 0f, -1f, 0f)]
        [InlineData(0f, 0f, -1f, 0f, 1f, 0f)]
        [InlineData(1f, 0f, 0f, 0f, -1f, 0f)]
        [InlineData(1f, 1f, 0f, 0.3f, 1f, 0.2f)]
        public void RotationFromAxesSendsForwardAndUpOntoTheGivenAxes(float fx, float fy, float fz, float ux, float uy, float uz)
        {
            Vector3 forward = new Vector3(fx, fy, fz);
            Vector3 up = new Vector3(ux, uy, uz);
            Quaternion rotation = ShieldGeometryMath.RotationFromAxes(forward, up);

            Near(forward.normalized, rotation * Vector3.forward);
            // Up is first projected onto the plane perpendicular to forward, so the rotation keeps
            // the two axes orthogonal.
            Near(Vector3.ProjectOnPlane(up, forward.normalized).normalized, rotation * Vector3.up);
        }

        [Fact]
        public void FaceTargetRotationCarriesTheAuthoredAxesOntoTheTargets()
        {
            Assert.True(ShieldGeometryMath.TryGetFaceTargetRootRotation(Vector3.up, Vector3.back,
                Vector3.right, new Vector3(0f, 1f, 0.2f), out Quaternion rotation));
            // The authored axes right and (0,1,0.2) are sent onto up and back.
            Near(Vector3.up, rotation * Vector3.right);
            Near(Vector3.back, rotation * new Vector3(0f, 1f, 0.2f).normalized);

            // Parallel targets (up and up) fail, and the rotation is set to identity.
            Assert.False(ShieldGeometryMath.TryGetFaceTargetRootRotation(Vector3.up, Vector3.up,
                Vector3.right, Vector3.up, out rotation));
            Assert.Equal(Quaternion.identity, rotation);
        }

        [Fact]
        public void OverheadCoverFacesUpWithTheBroadAxisBehindTheFacing()
        {
            // Facing (0,0.5,2) flattens to forward: face up, broad back.
            Assert.True(ShieldGeometryMath.TryGetOverheadRootRotation(false, new Vector3(0f, 0.5f, 2f),
                Vector3.forward, Vector3.up, out Quaternion shield));
            // The shield's local forward points up and its local up points back, against the
            // flattened facing.
            Near(Vector3.up, shield * Vector3.forward);
            Near(Vector3.back, shield * Vector3.up);

            Assert.True(ShieldGeometryMath.TryGetOverheadRootRotation(true, Vector3.right, Vector3.zero, Vector3.zero,
                out Quaternion roof));
            // With the first flag true and facing right, local up maps to left, which is opposite
            // the facing.
            Near(Vector3.up, roof * Vector3.forward);
            Near(Vector3.left, roof * Vector3.up);

            // Failure cases: a facing straight up with the flag true, and all-forward inputs with
            // the flag false.
            Assert.False(ShieldGeometryMath.TryGetOverheadRootRotation(true, Vector3.up, Vector3.forward, Vector3.up, out _));
            Assert.False(ShieldGeometryMath.TryGetOverheadRootRotation(false, Vector3.forward, Vector3.forward, Vector3.forward, out _));
        }

        [Fact]
        public void ProjectileCoverFacesTheSourceWithAnUprightBroadAxis()
        {
            Assert.True(ShieldGeometryMath.TryGetProjectileCoverRootRotation(new Vector3(5f, 0f, 0f), Vector3.forward,
                Vector3.up, out Quaternion rotation));
            // A source at (5,0,0) gives face right and an upright broad axis.
            Near(Vector3.right, rotation * Vector3.forward);
            Near(Vector3.up, rotation * Vector3.up);

            // A source straight overhead takes its broad axis from world forward.
            Assert.True(ShieldGeometryMath.TryGetProjectileCoverAxes(Vector3.up, out Vector3 face, out Vector3 broad));
            Near(Vector3.up, face);
            Near(Vector3.forward, broad);
            // A zero source direction has no face axis and fails.
            Assert.False(ShieldGeometryMath.TryGetProjectileCoverAxes(Vector3.zero, out _, out _));
        }

        [Fact]
        public void ThinnestClearlySmallestSideIsThePlateFace()
        {
            // The thinnest side, |y| = 0.05, becomes the face (up), the largest side x becomes the
            // broad axis, and the thickness is reported as the absolute 0.05.
            Assert.True(ShieldGeometryMath.TryGetPlateAxes(new Vector3(1f, -0.05f, 0.8f), out Vector3 face,
                out Vector3 broad, out float thickness));
            Assert.Equal(Vector3.up, face);
            Assert.Equal(Vector3.right, broad);
            Assert.Equal(0.05f, thickness);
            // A cube has no clearly smallest side, so the call fails.
            Assert.False(ShieldGeometryMath.TryGetPlateAxes(new Vector3(1f, 1f, 1f), out _, out _, out _));
        }

        [Fact]
        public void ProjectedBoxesOverlapOnlyWhenBothAxesOverlap()
        {
            // Extents (1,2,3) against normalised (0,1,1)/√2 give (2 + 3)/√2 ≈ 3.5355.
            Assert.Equal(3.5355f, ShieldGeometryMath.BoundsSupportRadius(new Vector3(1f, 2f, 3f), new Vector3(0f, 1f, 1f)), 3);
            // Centres 1.0 apart against radii 0.4 + 0.5 + padding 0.05.
            Vector3 a = new Vector3(0.4f, 0.4f, 0.4f), b = new Vector3(0.5f, 0.5f, 0.5f);
            // 0.4 + 0.5 + 0.05 = 0.95 is below the gap of 1, so there is no overlap; with padding
            // 0.11 the total is 1.01 and they overlap.
            Assert.False(ShieldGeometryMath.ProjectedBoundsOverlap(Vector3.zero, a, Vector3.right, b, Vector3.right,
                Vector3.up, 0.05f));
            Assert.True(ShieldGeometryMath.ProjectedBoundsOverlap(Vector3.zero, a, Vector3.right, b, Vector3.right,
                Vector3.up, 0.11f));
            // A centre at (0,2,0) is 2 apart along the up axis, so that axis fails even though the
            // right axis overlaps.
            Assert.False(ShieldGeometryMath.ProjectedBoundsOverlap(Vector3.zero, a, new Vector3(0f, 2f, 0f), b,
                Vector3.right, Vector3.up, 0.11f));
        }

        [Fact]
        public void PlaneClearanceOffsetCoversTheMissingGapUpToTheMaximum()
        {
            float gap = ShieldGeometryMath.SignedPlaneSupportGap(new Vector3(0f, 0f, 1.2f), 0.1f, Vector3.zero, 0.3f,
                new Vector3(0f, 0f, 2f));
            // Along the normalised normal the point sits at 1.2; minus 0.1 and 0.3 leaves 0.8.
            Assert.Equal(0.8f, gap, 5);
            // A gap of 0.05 against 0.2 needs 0.15, capped to 0.1; a gap of 0.15 needs 0.05; 0.3
            // already clears and needs 0.
            Assert.Equal(0.1f, ShieldGeometryMath.RequiredPlaneClearanceOffset(0.05f, 0.2f, 0.1f), 5);
            Assert.Equal(0.05f, ShieldGeometryMath.RequiredPlaneClearanceOffset(0.15f, 0.2f, 0.1f), 5);
            Assert.Equal(0f, ShieldGeometryMath.RequiredPlaneClearanceOffset(0.3f, 0.2f, 0.1f));
        }

        [Fact]
        public void RaisedCoverKeepsTheBearingAtTheGivenElevation()
        {
            // (9,-3,0) flattens to right and is raised 30 degrees to (cos 30, sin 30, 0).
            Near(new Vector3(0.8660f, 0.5f, 0f), ShieldGeometryMath.RaisedProjectileDirection(new Vector3(9f, -3f, 0f), Vector3.forward, 30f));
            // A source overhead falls back to the facing.
            Near(new Vector3(0f, 0.5f, 0.8660f), ShieldGeometryMath.RaisedProjectileDirection(Vector3.up, Vector3.forward, 30f));
            // At 120 degrees, x stays positive, so this elevation does not tip the direction past
            // vertical to the far side.
            Assert.True(ShieldGeometryMath.RaisedProjectileDirection(Vector3.right, Vector3.forward, 120f).x > 0f);
        }

        [Fact]
        public void SourceElevationIsClampedToTheBand()
        {
            // The expected vectors are built from the cosine and sine of the band edges, 45 and 20
            // degrees.
            double rad45 = Math.PI / 4d, rad20 = Math.PI / 9d;
            // (3,4,0) rises 53.1 degrees; a 20..45 band clamps it to 45.
            Near(new Vector3((float)Math.Cos(rad45), (float)Math.Sin(rad45), 0f),
                ShieldGeometryMath.SourceDirectedRaisedProjectileDirection(new Vector3(3f, 4f, 0f), Vector3.forward, 20f, 45f));
            // A source below the shield is lifted to the minimum.
            Near(new Vector3(0f, (float)Math.Sin(rad20), (float)Math.Cos(rad20)),
                ShieldGeometryMath.SourceDirectedRaisedProjectileDirection(new Vector3(0f, -1f, 4f), Vector3.right, 20f, 45f));
            // A swapped band collapses to the minimum.
            Near(new Vector3((float)Math.Cos(rad20), (float)Math.Sin(rad20), 0f),
                ShieldGeometryMath.SourceDirectedRaisedProjectileDirection(new Vector3(3f, 4f, 0f), Vector3.forward, 20f, 10f));
        }

        [Fact]
        public void DirectThreatCancelsOnlyPlannedVolleyCover()
        {
            // The third flag turns cover off only when the second flag is set and the first is
            // not.
            Assert.True(ShieldGeometryMath.ShouldUseRaisedProjectileCover(true, true, false));
            Assert.True(ShieldGeometryMath.ShouldUseRaisedProjectileCover(false, false, true));
            Assert.False(ShieldGeometryMath.ShouldUseRaisedProjectileCover(false, true, true));
        }

        [Fact]
        public void SwingAngleIsSignedAboutTheHinge()
        {
            // Forward to right about up is +90 and the reverse is -90; a vector along the hinge
            // itself gives 0.
            Assert.Equal(90f, ShieldGeometryMath.CalculateSignedSwingAngleDegrees(Vector3.forward, Vector3.right, Vector3.up), 3);
            Assert.Equal(-90f, ShieldGeometryMath.CalculateSignedSwingAngleDegrees(Vector3.right, Vector3.forward, Vector3.up), 3);
            Assert.Equal(0f, ShieldGeometryMath.CalculateSignedSwingAngleDegrees(Vector3.up, Vector3.right, Vector3.up));
            // Error pi/2 * spring 10 less speed 2 * damping 3 is 9.71, clamped to 8.
            Assert.Equal(8f, ShieldGeometryMath.CalculateHingeAssistAcceleration(Vector3.forward, Vector3.right, Vector3.up,
                2f, 10f, 3f, 8f));
            // With a limit of 20, the unclamped π/2 × 10 − 2 × 3 ≈ 9.708 comes through.
            Assert.Equal(9.708f, ShieldGeometryMath.CalculateHingeAssistAcceleration(Vector3.forward, Vector3.right, Vector3.up,
                2f, 10f, 3f, 20f), 3);
        }

        [Fact]
        public void NotchRollUnwrapsAgainstThePreviousRoll()
        {
            double radians = -170d * Math.PI / 180d;
            Vector3 target = new Vector3((float)Math.Cos(radians), (float)Math.Sin(radians), 0f);
            // The target sits at -170 degrees around the forward axis from right, so a fresh
            // reading gives -170.
            Assert.True(ShieldGeometryMath.TryCalculateNotchRollDegrees(Vector3.right, Vector3.forward, target,
                Vector3.right, 0f, false, out float fresh));
            Assert.Equal(-170f, fresh, 2);
            // With the previous roll 170 and unwrapping on, -170 is moved by 360 to 190, the value
            // nearest to 170.
            Assert.True(ShieldGeometryMath.TryCalculateNotchRollDegrees(Vector3.right, Vector3.forward, target,
                Vector3.right, 170f, true, out float unwrapped));
            Assert.Equal(190f, unwrapped, 2);
            // A zero axis fails and reports the previous roll of 12 unchanged.
            Assert.False(ShieldGeometryMath.TryCalculateNotchRollDegrees(Vector3.right, Vector3.zero, target,
                Vector3.right, 12f, false, out float kept));
            Assert.Equal(12f, kept);
        }

        [Fact]
        public void ClosestPointIsClampedToTheSegment()
        {
            // The projection of (3,1,0) falls past the end, so it is clamped to (2,0,0), and the
            // squared distance is 1 + 1 = 2.
            Assert.Equal(2f, ShieldGeometryMath.DistanceSquaredToSegment(new Vector3(3f, 1f, 0f), Vector3.zero,
                new Vector3(2f, 0f, 0f), out Vector3 closest), 5);
            Assert.Equal(new Vector3(2f, 0f, 0f), closest);
            // A zero-length segment measures to its single point, giving 2 squared = 4.
            Assert.Equal(4f, ShieldGeometryMath.DistanceSquaredToSegment(new Vector3(0f, 2f, 0f), Vector3.zero,
                Vector3.zero, out closest));
        }
    }
}
