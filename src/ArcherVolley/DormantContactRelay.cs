/*
 * Forwards every collision this component receives, together with itself, to
 * BattlePhysics.Contact.
 */
using UnityEngine;

namespace ArcherVolley {
    internal sealed class DormantContactRelay : MonoBehaviour {
        internal object State;
        private void OnCollisionEnter(Collision collision) { BattlePhysics.Contact(this, collision); }
    }
}
