/*
 * Drives the static BattleOrders and LargeBattlePhysics systems from Unity's frame and physics
 * callbacks, deciding each frame whether a supported battle is live.
 */
using UnityEngine;

namespace ArcherVolley
{
    internal sealed class BattleOrdersController : MonoBehaviour
    {
        private void FixedUpdate()
        {
            BattleOrders.ApplyAutoFormationFixedStep();
        }

        private void Update()
        {
            var gameState = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
            // Casting to object makes this a plain reference null check.
            bool battlePlayable = (object)gameState != null &&
                gameState.GameState == Landfall.TABS.GameState.GameState.BattleState &&
                BattleOrders.IsSupportedBattle;
            // BeginBattle and Reset run only on a change of state, while steady frames outside
            // battle refresh deployment instead.
            if (battlePlayable && !BattleOrders.Active)
            {
                BattleOrders.BeginBattle();
            }
            else if (!battlePlayable && BattleOrders.Active)
            {
                BattleOrders.Reset();
            }
            else if (!battlePlayable)
            {
                BattleOrders.RefreshDeployment();
            }

            BattleOrders.Update();
            // Large-battle physics handling is enabled only while orders are active in a playable
            // battle.
            LargeBattlePhysics.Tick(battlePlayable && BattleOrders.Active);
        }

        private void OnDestroy()
        {
            // Clears the static order state so it does not outlive this component.
            BattleOrders.Reset();
        }
    }
}
