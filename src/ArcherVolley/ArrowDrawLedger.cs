/*
 * Keeps a fixed pool of numbered draw slots, where each draw is reserved, then committed into a
 * spent set or refunded, and a generation counter voids every pending reservation at once. It also
 * raises the angular drag of a unit's non-kinematic rigidbodies for a short window after each
 * attack. The raised drag is re-applied every fixed step, and the saved originals are put back
 * when the window ends, the unit stops qualifying, or it is hit. Both parts keep state between
 * calls, and Reset clears each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;

namespace ArcherVolley
{
    internal sealed class ArrowDrawLedger
    {
        internal sealed class Reservation
        {
            internal int Slot; internal int Generation; internal float StartedAt; internal bool Resolved;
        }
        private readonly int _capacity; private int _generation;
        private readonly HashSet<int> _spent = new HashSet<int>();
        private readonly Dictionary<int, Reservation> _reserved = new Dictionary<int, Reservation>();
        internal ArrowDrawLedger(int capacity) { _capacity = capacity; }
        /// <summary>
        /// Only spent slots are subtracted, so pending reservations still count as remaining here.
        /// </summary>
        internal int Remaining { get { return _capacity - _spent.Count; } }
        internal int ReservedCount { get { return _reserved.Count; } }
        internal float OldestReservationStartedAt
        {
            // With nothing pending this returns positive infinity, so the result is always
            // comparable to a time.
            get { return _reserved.Count == 0 ? float.PositiveInfinity : _reserved.Values.Min(item => item.StartedAt); }
        }
        internal bool TryReserve(float now, out Reservation reservation)
        {
            reservation = null;
            if (_spent.Count + _reserved.Count >= _capacity) return false;
            // Takes the lowest free slot: with capacity 3, slot 0 spent and slot 1 reserved, it
            // picks 2; the check above keeps every slot below the capacity.
            int slot = 0; while (_spent.Contains(slot) || _reserved.ContainsKey(slot)) slot++;
            reservation = new Reservation { Slot = slot, Generation = _generation, StartedAt = now };
            _reserved.Add(slot, reservation); return true;
        }
        internal bool IsActive(Reservation reservation)
        {
            Reservation current;
            // Active means unresolved, from the current generation, and still the exact object
            // stored under its slot, so a voided reservation stays dead even after its slot number
            // is reused.
            return reservation != null && !reservation.Resolved && reservation.Generation == _generation &&
                   _reserved.TryGetValue(reservation.Slot, out current) && ReferenceEquals(current, reservation);
        }
        internal bool Commit(Reservation reservation)
        {
            // Inactive reservations are still marked resolved, so a repeated Commit or Refund on
            // the same object returns false.
            if (!IsActive(reservation)) { if (reservation != null) reservation.Resolved = true; return false; }
            _reserved.Remove(reservation.Slot); _spent.Add(reservation.Slot); reservation.Resolved = true; return true;
        }
        internal bool Refund(Reservation reservation)
        {
            if (!IsActive(reservation)) { if (reservation != null) reservation.Resolved = true; return false; }
            // Refund only frees the slot and adds nothing to the spent set.
            _reserved.Remove(reservation.Slot); reservation.Resolved = true; return true;
        }
        internal bool IsRemoved(int slot) { return _spent.Contains(slot) || _reserved.ContainsKey(slot); }
        internal bool IsArrowRemoved(int arrow)
        {
            if (arrow < 0) return false;
            return arrow < (_spent.Count + _reserved.Count) / 2;
        }
        internal void CancelPending()
        {
            // Bumping the generation invalidates every reservation issued so far, including any a
            // caller still holds.
            _generation++;
            foreach (Reservation item in _reserved.Values) item.Resolved = true;
            _reserved.Clear();
        }
        internal void Reset() { CancelPending(); _spent.Clear(); }
    }

    internal static class AttackStability
    {
        /// <summary>
        /// Drag rises by 0.35 but is capped at 2, so an original 1.8 becomes 2, not 2.15.
        /// </summary>
        private const float AssistSeconds = 0.45f, AddedAngularDrag = 0.35f, MaximumAngularDrag = 2f;
        private sealed class State
        {
            internal Unit Unit; internal float Until;
            internal readonly List<Rigidbody> Bodies = new List<Rigidbody>();
            internal readonly List<float> AngularDrag = new List<float>();
        }
        private static readonly Dictionary<Unit, State> Active = new Dictionary<Unit, State>();

        internal static void RecordAttack(Unit unit)
        {
            if (!Eligible(unit)) return;
            // Originals are captured only on a unit's first attack in a window; a repeat attack
            // just extends Until, so raised values are never saved as originals.
            State state; if (!Active.TryGetValue(unit, out state))
            {
                state = new State { Unit = unit };
                foreach (Rigidbody body in unit.GetComponentsInChildren<Rigidbody>(true))
                    if (body != null && !body.isKinematic) { state.Bodies.Add(body); state.AngularDrag.Add(body.angularDrag); }
                if (state.Bodies.Count == 0) return;
                Active.Add(unit, state);
            }
            state.Until = Time.time + AssistSeconds; Apply(state);
        }
        internal static void RecordIncomingHit(Unit unit) { State state; if (unit != null && Active.TryGetValue(unit, out state)) Restore(unit, state); }
        internal static void FixedUpdate()
        {
            if (Active.Count == 0) return; List<Unit> expired = null;
            foreach (KeyValuePair<Unit, State> item in Active)
            {
                Unit unit = item.Key; State state = item.Value;
                // Expired units are collected and restored after the loop because Restore removes
                // entries from Active, which cannot change during enumeration.
                if (!Eligible(unit) || Time.time >= state.Until) { if (expired == null) expired = new List<Unit>(); expired.Add(unit); continue; }
                Apply(state);
            }
            if (expired != null) for (int i = 0; i < expired.Count; i++) { State state; if (Active.TryGetValue(expired[i], out state)) Restore(expired[i], state); }
        }
        private static bool Eligible(Unit unit)
        {
            // A unit qualifies only if it is alive, active, grounded, has more than half ragdoll
            // control, is not possessed, and has fallen for at most 0.75 seconds.
            return unit != null && unit.gameObject.activeInHierarchy && !unit.dead && unit.data != null && !unit.data.Dead &&
                   unit.data.isGrounded && unit.data.ragdollControl > 0.5f && unit.api != null && !unit.api.IsPossessed && unit.data.fallTime <= 0.75f;
        }
        private static void Apply(State state)
        {
            for (int i = 0; i < state.Bodies.Count; i++)
            { Rigidbody body = state.Bodies[i]; if (body != null && !body.isKinematic) body.angularDrag = Mathf.Min(MaximumAngularDrag, state.AngularDrag[i] + AddedAngularDrag); }
        }
        private static void Restore(Unit unit, State state)
        {
            for (int i = 0; i < state.Bodies.Count; i++) if (state.Bodies[i] != null) state.Bodies[i].angularDrag = state.AngularDrag[i];
            if (unit != null) Active.Remove(unit);
        }
        internal static void Reset()
        { foreach (KeyValuePair<Unit, State> item in Active) for (int i = 0; i < item.Value.Bodies.Count; i++) if (item.Value.Bodies[i] != null) item.Value.Bodies[i].angularDrag = item.Value.AngularDrag[i]; Active.Clear(); }
    }
}
