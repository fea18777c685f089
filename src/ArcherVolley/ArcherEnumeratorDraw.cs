/*
 * Wraps an arrow-drawing coroutine so that the arrow reserved in the quiver is refunded unless the
 * draw hands it off. Each step checks that the reservation is still active, that no more than 20
 * seconds have passed, and that the owner is alive and active and, for managed volleys, neither
 * possessed nor remotely controlled. It then advances the inner coroutine inside
 * ArcherQuiver.EnterDraw. Finishing, throwing or being disposed without a hand-off refunds the
 * draw.
 */
using System;
using System.Collections;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    internal sealed class ArcherDrawScopedEnumerator : IEnumerator, IDisposable
    {
        private readonly IEnumerator _inner;
        private readonly ArcherQuiver.DrawReservation _reservation;

        internal ArcherDrawScopedEnumerator(IEnumerator inner, ArcherQuiver.DrawReservation reservation)
        {
            _inner = inner;
            _reservation = reservation;
        }

        public object Current { get { return _inner.Current; } }

        public bool MoveNext()
        {
            // A null or already resolved reservation passes straight through, so none of the
            // checks run once it is settled.
            if (_reservation == null || _reservation.Resolved)
                return _inner.MoveNext();
            if (!ArcherQuiver.IsDrawReservationActive(_reservation))
            {
                ArcherQuiver.RefundDraw(_reservation);
                return false;
            }

            Unit u = _reservation.Owner == null ? null : _reservation.Owner.GetComponent<Unit>();
            if (Time.time - _reservation.StartedAt > 20f ||
                u == null || !u || !u.gameObject.activeInHierarchy || u.dead ||
                (u.data != null && u.data.Dead) ||
                (_reservation.ManagedVolley && ((u.api != null && u.api.IsPossessed) || u.IsRemotelyControlled)))
            {
                ArcherQuiver.RefundDraw(_reservation);
                return false;
            }

            try
            {
                bool more;
                // The draw scope is closed before the refund decision, so the inner step runs
                // inside the draw context and any refund happens outside it.
                using (ArcherQuiver.EnterDraw(_reservation))
                {
                    more = _inner.MoveNext();
                }
                if (!more && !_reservation.HandedOff)
                    ArcherQuiver.RefundDraw(_reservation);
                return more;
            }
            catch
            {
                if (!_reservation.HandedOff) ArcherQuiver.RefundDraw(_reservation);
                throw;
            }
        }

        public void Reset() { _inner.Reset(); }

        public void Dispose()
        {
            IDisposable disposable = _inner as IDisposable;
            if (disposable != null) disposable.Dispose();
            if (_reservation == null || !_reservation.HandedOff)
                ArcherQuiver.RefundDraw(_reservation);
        }
    }

    /// <summary>
    /// Finishes on the first MoveNext call and yields no values.
    /// </summary>
    internal sealed class EmptyArcherEnumerator : IEnumerator
    {
        public object Current { get { return null; } }
        public bool MoveNext() { return false; }
        public void Reset() { }
    }
}
