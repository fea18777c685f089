/*
 * Tests the fixed pose tables for shield-carrying humans. TryGet returns the hand, elbow and
 * shield normal for a unit kind and pose. The tests compare poses with one another: the melee
 * stance derives from the carry stance, overhead faces up, and the carry hand differs per kind.
 * Native has no entry.
 */
using Testudo;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class HumanShieldPoseCalibrationTests
    {
        [Fact]
        public void MeleeStanceIsTheCarryStanceRaisedByTheGuardLift()
        {
            Assert.True(HumanShieldPoseCalibration.TryGet(true, ShieldPose.Carry, out Vector3 hand, out Vector3 elbow,
                out Vector3 normal, out _));
            Assert.True(HumanShieldPoseCalibration.TryGet(true, ShieldPose.Upright, out Vector3 meleeHand,
                out Vector3 meleeElbow, out Vector3 meleeNormal, out _));

            // The melee hand sits at 1.56, so by the 0.22 lift the carry hand sits at 1.34.
            Assert.Equal(1.56f, meleeHand.y, 5);
            Assert.Equal(elbow + new Vector3(0f, 0.22f, 0f), meleeElbow);
            // The lift only moves the stance and leaves the shield normal the same.
            Assert.Equal(normal, meleeNormal);
            Assert.Equal(hand + new Vector3(0f, 0.22f, 0f), meleeHand);
        }

        [Fact]
        public void OverheadShieldFacesUpForBothKinds()
        {
            // The third out value is the shield normal, and a y above 0.9 points it nearly
            // straight up.
            Assert.True(HumanShieldPoseCalibration.TryGet(true, ShieldPose.Overhead, out _, out _, out Vector3 hoplite, out _));
            Assert.True(HumanShieldPoseCalibration.TryGet(false, ShieldPose.Overhead, out _, out _, out Vector3 brawler, out _));
            Assert.True(hoplite.y > 0.9f);
            Assert.True(brawler.y > 0.9f);
        }

        [Fact]
        public void HopliteAndBrawlerGetTheirOwnCarryHand()
        {
            HumanShieldPoseCalibration.TryGet(true, ShieldPose.Carry, out Vector3 hoplite, out _, out _, out _);
            HumanShieldPoseCalibration.TryGet(false, ShieldPose.Carry, out Vector3 brawler, out _, out _, out _);
            // The carry hands mirror each other in x: +0.015 for the hoplite and -0.015 for the
            // brawler.
            Assert.Equal(0.015f, hoplite.x);
            Assert.Equal(-0.015f, brawler.x);
        }

        [Fact]
        public void NativePoseHasNoCalibration()
        {
            // Native returns false and leaves the outputs zeroed.
            Assert.False(HumanShieldPoseCalibration.TryGet(true, ShieldPose.Native, out Vector3 hand, out _, out _, out _));
            Assert.Equal(Vector3.zero, hand);
        }
    }
}
