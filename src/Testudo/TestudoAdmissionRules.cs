/*
 * Boolean predicates that turn already-resolved facts about a unit's held items into admission
 * decisions for the tower posture and the optional one-handed guard.
 */
namespace Testudo
{
    /// <summary>
    /// Pure admission predicates for the formation's two hand postures.
    /// The Unity-backed helpers resolve the actual held items first.
    /// </summary>
    internal static class TestudoAdmissionRules
    {
        internal static bool IsHeldExactTowerItem(
            bool exactItemGuid,
            bool heldByUnit,
            bool equippedInEitherHand)
        {
            // All three facts must hold; holding the exact item without having it equipped in a
            // hand does not count.
            return exactItemGuid && heldByUnit && equippedInEitherHand;
        }

        internal static bool UsesTowerTestudo(bool heldExactTowerItem)
        {
            // No second Sarissa/shield/material whitelist may establish the
            // tower handling. The only way to reach it is this held item.
            return heldExactTowerItem;
        }

        internal static bool IsNativeTwoHandGrip(bool sameHoldableInBothHands)
        {
            return sameHoldableInBothHands;
        }

        internal static bool IsOptionalOneHandedGuard(bool optionEnabled,
            bool hopliteOrBrawler, bool heldExactTowerItem, bool oneHanded)
        {
            // Units that already hold the tower item are excluded, so the two postures never apply
            // to the same unit.
            return optionEnabled && hopliteOrBrawler && !heldExactTowerItem &&
                   oneHanded;
        }
    }
}
