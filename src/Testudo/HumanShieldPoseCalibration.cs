/*
 * Supplies fixed shield-arm calibration vectors (hand position, elbow position, shield facing
 * normal and shield up direction) for hoplite or brawler soldiers in each stance. TryGet picks the
 * four vectors for the requested pose from the static fields below. The melee stance reuses the
 * carry values, raised by one shared lift. All values are static readonly and set once when the
 * type initializes, so every caller reads the same set.
 */
using UnityEngine;

namespace Testudo
{
    internal static class HumanShieldPoseCalibration
    {
        /// <summary>
        /// Returns false when HasAcceptedTargets is false or any chosen vector is near zero. For a
        /// pose other than Carry, Upright or Overhead, all outputs stay zero, so the final check
        /// also returns false.
        /// </summary>
        internal static bool TryGet(
            bool hoplite, ShieldPose pose, out Vector3 hand, out Vector3 elbow, out Vector3 normal, out Vector3 up)
        {
            // Out parameters must be assigned on every path, including the early return, so all
            // four start at zero.
            hand = elbow = normal = up = Vector3.zero;
            if (!HasAcceptedTargets)
            {
                return false;
            }
            if (pose == ShieldPose.Carry)
            {
                hand = hoplite ? HopliteCarryHand : BrawlerCarryHand;
                elbow = hoplite ? HopliteCarryElbow : BrawlerCarryElbow;
                normal = hoplite ? HopliteCarryNormal : BrawlerCarryNormal;
                up = hoplite ? HopliteCarryUp : BrawlerCarryUp;
            }
            else if (pose == ShieldPose.Upright)
            {
                hand = hoplite ? HopliteMeleeHand : BrawlerMeleeHand;
                elbow = hoplite ? HopliteMeleeElbow : BrawlerMeleeElbow;
                normal = hoplite ? HopliteMeleeNormal : BrawlerMeleeNormal;
                up = hoplite ? HopliteMeleeUp : BrawlerMeleeUp;
            }
            else if (pose == ShieldPose.Overhead)
            {
                hand = hoplite ? HopliteRoofHand : BrawlerRoofHand;
                elbow = hoplite ? HopliteRoofElbow : BrawlerRoofElbow;
                normal = hoplite ? HopliteRoofNormal : BrawlerRoofNormal;
                up = hoplite ? HopliteRoofUp : BrawlerRoofUp;
            }
            // A squared length above 0.0001 means each vector must be longer than 0.01.
            return hand.sqrMagnitude > 0.0001f && elbow.sqrMagnitude > 0.0001f &&
                   normal.sqrMagnitude > 0.0001f && up.sqrMagnitude > 0.0001f;
        }

        internal static readonly bool HasAcceptedTargets = true;
        internal static readonly Vector3 HopliteCarryHand = new Vector3(0.015f, 1.34f, 0.29f);
        internal static readonly Vector3 HopliteCarryElbow = new Vector3(-0.2651f, 1.2979f, 0.1326f);
        internal static readonly Vector3 BrawlerCarryHand = new Vector3(-0.015f, 1.34f, 0.29f);
        internal static readonly Vector3 BrawlerCarryElbow = new Vector3(-0.285f, 1.3028f, 0.1179f);
        internal static readonly Vector3 HopliteCarryNormal = new Vector3(-0.156f, 0f, 0.988f);
        internal static readonly Vector3 HopliteCarryUp = Vector3.up;
        internal static readonly Vector3 BrawlerCarryNormal = new Vector3(0.105f, 0f, 0.995f);
        internal static readonly Vector3 BrawlerCarryUp = Vector3.up;
        /// <summary>
        /// Static fields initialize in textual order, so this and the carry fields must stay above
        /// the melee fields that add them; declared later, they would still be zero when read.
        /// Example: HopliteMeleeHand = (0.015, 1.34 + 0.22 = 1.56, 0.29).
        /// </summary>
        private static readonly Vector3 MeleeGuardLift = new Vector3(0f, 0.22f, 0f);
        internal static readonly Vector3 HopliteMeleeHand = HopliteCarryHand + MeleeGuardLift;
        internal static readonly Vector3 HopliteMeleeElbow = HopliteCarryElbow + MeleeGuardLift;
        internal static readonly Vector3 BrawlerMeleeHand = BrawlerCarryHand + MeleeGuardLift;
        internal static readonly Vector3 BrawlerMeleeElbow = BrawlerCarryElbow + MeleeGuardLift;
        /// <summary>
        /// The melee stance only moves the arm upward; facing and up directions are the same as in
        /// the carry stance.
        /// </summary>
        internal static readonly Vector3 HopliteMeleeNormal = HopliteCarryNormal;
        internal static readonly Vector3 HopliteMeleeUp = Vector3.up;
        internal static readonly Vector3 BrawlerMeleeNormal = BrawlerCarryNormal;
        internal static readonly Vector3 BrawlerMeleeUp = Vector3.up;
        internal static readonly Vector3 HopliteRoofHand = new Vector3(0.110f, 2.1200f, 0.1500f);
        internal static readonly Vector3 HopliteRoofElbow = new Vector3(-0.1894f, 1.9284f, 0.0920f);
        internal static readonly Vector3 BrawlerRoofHand = new Vector3(0.150f, 2.1200f, 0.1500f);
        internal static readonly Vector3 BrawlerRoofElbow = new Vector3(-0.1554f, 1.9285f, 0.0991f);
        /// <summary>
        /// Roof normals point mostly along +y, so the shield faces upward. Their up vectors point
        /// mostly along -z.
        /// </summary>
        internal static readonly Vector3 HopliteRoofNormal = new Vector3(-0.0212f, 0.9848f, 0.1724f);
        internal static readonly Vector3 HopliteRoofUp = new Vector3(0.120f, 0.1736f, -0.9775f);
        internal static readonly Vector3 BrawlerRoofNormal = new Vector3(0.0121f, 0.9848f, 0.1732f);
        internal static readonly Vector3 BrawlerRoofUp = new Vector3(-0.0687f, 0.1736f, -0.9824f);
    }
}
