/*
 * Maps the collider a hit lands on to a body region of a stock medieval knight, and tells whether
 * a named armour prop covers that region. GetContactRegion finds the region by comparing the hit's
 * rigidbody transform with the unit's body parts; Includes then checks a prop name against the
 * plate names listed for that region.
 */
using UnityEngine;
using Landfall.TABS;
using Testudo;

namespace ArcherVolley
{
    internal static class KnightPlateCoverage
    {
        internal enum Region { None, Head, Torso, UpperArm, Forearm, Thigh, LowerLeg }

        /// <summary>
        /// Returns None for other units, colliders without a rigidbody, and bones not listed here.
        /// </summary>
        internal static Region GetContactRegion(Unit unit, Collider hit)
        {
            if (!ShieldRig.IsStockMedievalKnight(unit) || unit.data == null
                || hit == null || hit.attachedRigidbody == null) return Region.None;
            var data = unit.data;
            var body = hit.attachedRigidbody.transform;
            if (body == data.head) return Region.Head;
            // The hip is matched by rigidbody rather than by transform and counts as torso.
            if (body == data.torso || (data.hip != null && hit.attachedRigidbody == data.hip)) return Region.Torso;
            if (body == data.leftArm || body == data.rightArm) return Region.UpperArm;
            if (body == data.leftHand || body == data.rightHand) return Region.Forearm;
            if (body == data.legLeft || body == data.legRight) return Region.Thigh;
            if (body == data.footLeft || body == data.footRight) return Region.LowerLeg;
            return Region.None;
        }

        /// <summary>
        /// Some plates cover two neighbouring regions: the shoulder pad covers torso and upper arm,
        /// and the knee armour covers thigh and lower leg.
        /// </summary>
        internal static bool Includes(Region region, string propName)
        {
            switch (region)
            {
                case Region.Head:
                    return IsPlate(propName, "CP_Crusader_Knight_Helmet");
                case Region.Torso:
                    return IsPlate(propName, "CP_Medieval_ChestArmor001")
                        || IsPlate(propName, "CP_Crusader_Knight_ShoulderPad");
                case Region.UpperArm:
                    return IsPlate(propName, "CP_Crusader_Knight_ShoulderPad")
                        || IsPlate(propName, "CP_Medieval_ElbowArmor_Both");
                case Region.Forearm:
                    return IsPlate(propName, "CP_Medieval_ElbowArmor_Both")
                        || IsPlate(propName, "CP_Medieval_HandGuard001");
                case Region.Thigh:
                    return IsPlate(propName, "CP_Medieval_ThighArmor002")
                        || IsPlate(propName, "CP_Crusader_Knight_KneeArmor");
                case Region.LowerLeg:
                    return IsPlate(propName, "CP_Crusader_Knight_KneeArmor")
                        || IsPlate(propName, "CP_Medieval_CalfArmor")
                        || IsPlate(propName, "CP_Medieval_Boots002");
                default: return false;
            }
        }

        /// <summary>
        /// A case-insensitive prefix match, so names that extend the authored name also match.
        /// </summary>
        private static bool IsPlate(string name, string authoredName)
        {
            return name.StartsWith(authoredName, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
