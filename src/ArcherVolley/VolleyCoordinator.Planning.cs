/*
 * The volley planner, the second part of VolleyCoordinator. PlanVolley gathers the formation's AI
 * bows and their targets, lets the clear-root counts choose one arc root for all of them, and
 * builds one shot per archer that can fire that root and holds an arrow: a dispersion offset, the
 * planned flight and a release time after the shared wind-up plus a random stagger. The plan is
 * announced to hoplite shields, and the next volley waits for the configured interval.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    internal sealed partial class VolleyCoordinator
    {
        /// <summary>
        /// Interval used while Volley/IntervalSeconds is unbound, equal to its bound default.
        /// </summary>
        private const float DefaultVolleyIntervalSeconds = 3f;

        /// <summary>
        /// Plans one volley. Each member's own target is used, else the engagement target. Members
        /// with no AI bow or no valid target are left out, as are those whose bow cannot reach the
        /// target on the chosen root or that hold no arrow. With no shot left nothing changes, so
        /// the formation plans again as soon as a target is reachable.
        /// </summary>
        private void PlanVolley(FormationState state, ArcherFormation formation, float now)
        {
            var candidates = new List<VolleyShot>();
            int lowClearCount = 0;
            int highClearCount = 0;
            foreach (Unit unit in formation.Members)
            {
                WeaponHandler handler;
                RangeWeapon weapon;
                WeaponHandler.ForceWeapon forceWeapon;
                Rigidbody target;
                if (!TryGetAiBow(unit, out handler, out weapon, out forceWeapon))
                {
                    continue;
                }
                if (!state.MemberTargets.TryGetValue(unit, out target) || !IsValidTarget(target, formation.Team))
                {
                    target = state.EngagementTarget;
                }
                if (!IsValidTarget(target, formation.Team))
                {
                    continue;
                }
                bool lowClear;
                bool highClear;
                bool lowLegal;
                bool highLegal;
                Vector3 lowDirection;
                Vector3 highDirection;
                // Only the clear counts are used. Bows outside the managed aim evaluate nothing
                // and still join the volley.
                ArcherBowAim.TryEvaluateRoots(weapon, target, out lowClear, out lowDirection,
                    out highClear, out highDirection, out lowLegal, out highLegal);
                lowClearCount += lowClear ? 1 : 0;
                highClearCount += highClear ? 1 : 0;
                candidates.Add(new VolleyShot
                {
                    Unit = unit,
                    Handler = handler,
                    Weapon = weapon,
                    ForceWeapon = forceWeapon,
                    Target = target
                });
            }

            // With no clear root anywhere (firework archers never report one) the root stays Low,
            // and each bow below still has to reach the target on it.
            BallisticArcSolver.ArcRoot root;
            BallisticArcSolver.ChooseVolleyRoot(lowClearCount, highClearCount, out root);
            var volley = new PlannedVolley { SignalAt = now + SharedWindupSeconds, Root = root };
            foreach (VolleyShot shot in candidates)
            {
                float horizontalRange = ArcherBowAim.GetHorizontalRange(shot.Weapon, shot.Target);
                shot.DispersionOffset = SampleVolleyOffset(root, horizontalRange, DispersionRandom.NextDouble);
                Vector3 launchVelocity;
                Vector3 muzzle;
                // The arrow is reserved last, so a shot dropped here holds no reservation.
                if (!ArcherBowAim.TryGetCommittedTrajectory(shot.Weapon, shot.Target, root, shot.DispersionOffset,
                        out launchVelocity, out shot.PlannedFlightSeconds)
                    || !ArcherBowAim.TryGetMuzzlePosition(shot.Weapon, out muzzle)
                    || !ArcherQuiver.TryBeginDraw(shot.Unit, shot.Weapon, out shot.DrawReservation))
                {
                    continue;
                }
                shot.PlannedArrivalDirection = ArcherBowAim.EstimateArrivalDirection(
                    shot.Weapon, launchVelocity, shot.PlannedFlightSeconds);
                shot.ReleaseAt = volley.SignalAt + SampleReleaseDelay(DispersionRandom.NextDouble);
                // A reserved arrow counts as a draw from now on; its launch, abort or refund
                // finishes it. Artemis bows reserve nothing and report their own draw start.
                if (shot.DrawReservation != null && state.DrawingUnits.Add(shot.Unit))
                {
                    state.ActiveDraws++;
                }
                volley.Shots.Add(shot);
                volley.ShotsByUnit[shot.Unit] = shot;
                Testudo.HopliteShieldAimController.NotifyPlannedVolley(
                    volley.PlanToken,
                    (int)formation.Team,
                    shot.Unit,
                    shot.Target.GetComponentInParent<Unit>(),
                    muzzle,
                    -shot.PlannedArrivalDirection,
                    shot.ReleaseAt,
                    shot.ReleaseAt + shot.PlannedFlightSeconds,
                    shot.PlannedArrivalDirection.y < 0f);
            }
            if (volley.Shots.Count == 0)
            {
                return;
            }

            state.Current = volley;
            formation.HasChosenRoot = true;
            formation.ChosenRoot = root;
            formation.Status = FormationStatus.Scheduled;
            state.NextVolleyTime = now + (ArcherConfig.VolleyInterval == null
                ? DefaultVolleyIntervalSeconds
                : ArcherConfig.VolleyInterval.Value);
        }
    }
}
