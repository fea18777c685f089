/*
 * Per-unit component that turns an accepted pike attack into one short forward step.
 * BeginAcceptedAttack runs the game's StepHandler once through reflection to switch feet and, only
 * if the foot actually changed, adds a bounded forward velocity to the hip. FixedUpdate watches
 * the step until it ends, and Finish takes back whatever of that velocity remains, so the step
 * leaves no lasting speed; the counters and Last* properties record steps, foot switches and
 * distance.
 */
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Testudo
{
    internal sealed class SarissaAttackStep : MonoBehaviour
    {
        /// <summary>
        /// The hip's forward speed is topped up toward 1 with at most 0.5 added; a step lasts at
        /// most 0.12 s of physics time or 0.24 units of forward travel.
        /// </summary>
        private const float MaximumStepSpeed = 1f;
        private const float StepDuration = 0.12f;
        private const float MaximumAdvance = 0.24f;
        /// <summary>
        /// Private members of the game's step, animation and data handlers, looked up once; if any
        /// is missing, BeginAcceptedAttack does nothing.
        /// </summary>
        private static readonly FieldInfo HandlerAnimationField = AccessTools.Field(typeof(StepHandler), "anim");
        private static readonly FieldInfo HandlerDataField = AccessTools.Field(typeof(StepHandler), "data");
        private static readonly FieldInfo HandlerLastWasIdleField = AccessTools.Field(typeof(StepHandler), "lastWasIdle");
        private static readonly FieldInfo HandlerSinceSwitchedField = AccessTools.Field(typeof(StepHandler), "sinceSwitched");
        private static readonly MethodInfo StepBatchMethod = AccessTools.Method(typeof(StepHandler), "BatchedUpdate");
        private static readonly FieldInfo AnimationStateField = AccessTools.Field(typeof(AnimationHandler), "currentState");
        private static readonly FieldInfo IsRightField = AccessTools.Field(typeof(DataHandler), "isRight");
        private static readonly FieldInfo SinceSwitchedStepField = AccessTools.Field(typeof(DataHandler), "sinceSwitchedStep");
        private Unit _unit;
        private Rigidbody _hipBody;
        private Vector3 _start;
        private Vector3 _direction;
        private Vector3 _startVelocity;
        private float _appliedSpeedChange;
        private float _beganAt;
        private bool _active;
        internal int AcceptedAttackSteps { get; private set; }
        internal int NativeFootSwitchCount { get; private set; }
        internal bool LastFootBefore { get; private set; }
        internal bool LastFootAfter { get; private set; }
        internal float LastStepDistance { get; private set; }
        internal bool IsStepActive { get { return _active; } }

        /// <summary>
        /// Ignored while a step is already active, or when the unit is airborne, lacks a
        /// non-kinematic hip, or has no StepHandler.
        /// </summary>
        internal void BeginAcceptedAttack(Unit unit, Vector3 targetPosition)
        {
            Rigidbody hipBody = GetHipBody(unit);
            if (_active || unit == null || unit.data == null || !unit.data.isGrounded)
            {
                return;
            }
            if (hipBody == null || hipBody.isKinematic)
            {
                return;
            }
            StepHandler handler = unit.GetComponentInChildren<StepHandler>(true);
            if (handler == null)
            {
                return;
            }
            AnimationHandler animations = HandlerAnimationField == null ? null : HandlerAnimationField.GetValue(handler) as AnimationHandler;
            DataHandler data = HandlerDataField == null ? null : HandlerDataField.GetValue(handler) as DataHandler;
            if (animations == null || data == null || AnimationStateField == null || IsRightField == null ||
                SinceSwitchedStepField == null || HandlerSinceSwitchedField == null ||
                HandlerLastWasIdleField == null || StepBatchMethod == null)
            {
                return;
            }
            int previousState = (int)AnimationStateField.GetValue(animations);
            bool previousFoot = (bool)IsRightField.GetValue(data);
            object previousIdle = HandlerLastWasIdleField.GetValue(handler);
            _hipBody = hipBody;
            _start = hipBody.position;
            _startVelocity = hipBody.velocity;
            _beganAt = Time.fixedTime;
            // Steps toward the target on the ground plane; a target straight above or below falls
            // back to the character's forward, then the unit's, then world forward.
            Vector3 direction = targetPosition - _start;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                Transform character = unit.data.characterForwardObject;
                direction = character == null ? unit.transform.forward : character.forward;
                direction.y = 0f;
            }
            _direction = direction.sqrMagnitude < 0.001f ? Vector3.forward : direction.normalized;
            bool changed = false;
            bool currentFoot = previousFoot;
            // Forces animation state 3, zeroes both since-switched timers and marks the last step
            // idle, then runs one BatchedUpdate to see whether the handler switches feet.
            try
            {
                AnimationStateField.SetValue(animations, 3);
                HandlerSinceSwitchedField.SetValue(handler, 0f);
                SinceSwitchedStepField.SetValue(data, 0f);
                HandlerLastWasIdleField.SetValue(handler, true);
                StepBatchMethod.Invoke(handler, null);
                currentFoot = (bool)IsRightField.GetValue(data);
                changed = currentFoot != previousFoot;
            }
            catch (TargetInvocationException)
            {
                // An exception inside BatchedUpdate abandons the step; the finally block still
                // runs.
                return;
            }
            finally
            {
                // Animation state and idle flag are put back, while the zeroed timers and any foot
                // switch remain.
                AnimationStateField.SetValue(animations, previousState);
                HandlerLastWasIdleField.SetValue(handler, previousIdle);
            }
            // Without a foot switch no velocity is added and the step never becomes active, though
            // the hip and start values stay recorded.
            if (!changed)
            {
                return;
            }
            LastFootBefore = previousFoot;
            LastFootAfter = currentFoot;
            NativeFootSwitchCount++;
            // Current speed along the step; the push is 1 minus it, clamped to 0..0.5. Example:
            // 0.2 gives 0.5, 0.7 gives 0.3, and 1 or faster gives none.
            float forwardSpeed = Vector3.Dot(_startVelocity, _direction);
            _appliedSpeedChange = Mathf.Clamp(MaximumStepSpeed - forwardSpeed, 0f, MaximumStepSpeed * 0.5f);
            if (_appliedSpeedChange > 0.001f)
            {
                hipBody.AddForce(_direction * _appliedSpeedChange, ForceMode.VelocityChange);
            }
            _unit = unit;
            LastStepDistance = 0f;
            AcceptedAttackSteps++;
            _active = true;
        }

        /// <summary>
        /// Runs in physics time, matching the Time.fixedTime recorded when the step began.
        /// </summary>
        private void FixedUpdate()
        {
            if (!_active)
            {
                return;
            }
            // Losing the unit, leaving the ground or a kinematic hip ends the step at once.
            if (_unit == null || _unit.data == null || !_unit.data.isGrounded ||
                _hipBody == null || _hipBody.isKinematic)
            {
                Finish();
                return;
            }
            Vector3 travel = _hipBody.position - _start;
            travel.y = 0f;
            // Only progress along the step direction counts; sideways drift is ignored and
            // backward motion records as 0.
            LastStepDistance = Mathf.Max(0f, Vector3.Dot(travel, _direction));
            float elapsed = Time.fixedTime - _beganAt;
            if (elapsed >= StepDuration || Vector3.Dot(travel, _direction) >= MaximumAdvance)
            {
                Finish();
            }
        }

        /// <summary>
        /// Removes the part of the hip's velocity gain along the direction that is still present,
        /// never more than was added; if it is already gone nothing is taken. Example: 0.5 added
        /// with 0.3 still present removes 0.3.
        /// </summary>
        private void Finish()
        {
            if (_hipBody != null && !_hipBody.isKinematic && _appliedSpeedChange > 0.001f)
            {
                Vector3 appliedVelocity = _hipBody.velocity - _startVelocity;
                float remainingSpeedChange = Mathf.Clamp(Vector3.Dot(appliedVelocity, _direction), 0f, _appliedSpeedChange);
                if (remainingSpeedChange > 0.001f)
                {
                    _hipBody.AddForce(-_direction * remainingSpeedChange, ForceMode.VelocityChange);
                }
            }
            _unit = null;
            _hipBody = null;
            _appliedSpeedChange = 0f;
            _active = false;
        }

        private static Rigidbody GetHipBody(Unit unit)
        {
            if (unit == null || unit.data == null)
            {
                return null;
            }
            return unit.data.hip != null
                ? unit.data.hip
                : unit.Hip == null ? null : unit.Hip.GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Disabling or destroying the component mid-step still takes back the added velocity.
        /// </summary>
        private void OnDisable()
        {
            if (_active)
            {
                Finish();
            }
        }
    }
}
