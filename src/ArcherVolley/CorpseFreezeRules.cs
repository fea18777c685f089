/*
 * Pure rules for freezing fallen bodies: deadlines from a start time, a test for a strong enough
 * incoming impact, merging body lists, and parking or restoring rigidbody state through
 * ICorpseBody.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ArcherVolley {
    internal static class CorpseFreezeRules {
        /// <summary>
        /// A negative duration counts as zero, so Deadline(5, -2) is 5 and IsDue holds from time 5
        /// on.
        /// </summary>
        internal static float Deadline(float startTime,float duration){return startTime+Mathf.Max(0f,duration);}
        internal static bool IsDue(float now,float deadline){return now>=deadline;}
        internal static float AfterWake(float wakeTime,float duration){return Deadline(wakeTime,duration);}
        /// <summary>
        /// All must hold: a dynamic incoming body from another corpse, with speed and impulse each
        /// at or above its minimum.
        /// </summary>
        internal static bool QualifiesImpact(bool dynamicIncoming,bool sameCorpse,float relativeSpeed,float minimumSpeed,float contactImpulse,float minimumImpulse){
            return dynamicIncoming&&!sameCorpse&&relativeSpeed>=minimumSpeed&&contactImpulse>=minimumImpulse;
        }
        /// <summary>
        /// Either sequence may be null; nulls and duplicates are dropped, and output order follows
        /// the HashSet, not the inputs.
        /// </summary>
        internal static List<T> UniqueBodies<T>(IEnumerable<T> owned,IEnumerable<T> descendants)where T:class{
            var bodies=new HashSet<T>();
            if(owned!=null)foreach(var body in owned)if(body!=null)bodies.Add(body);
            if(descendants!=null)foreach(var body in descendants)if(body!=null)bodies.Add(body);
            return new List<T>(bodies);
        }
        internal static T ResolveDyingUnit<T>(T healthHandlerUnit,T hierarchyUnit)where T:class{return healthHandlerUnit!=null?healthHandlerUnit:hierarchyUnit;}
        internal static void ParkBody(ICorpseBody body){
            if(body==null)return;
            body.Velocity=Vector3.zero;
            body.AngularVelocity=Vector3.zero;
            body.Constraints=RigidbodyConstraints.FreezeAll;
            body.IsKinematic=true;
        }
        /// <summary>
        /// Velocities are zeroed only when the body becomes non-kinematic again, so it restarts
        /// from rest.
        /// </summary>
        internal static void RestoreBody(ICorpseBody body,bool wasKinematic,RigidbodyConstraints constraints){
            if(body==null)return;
            body.IsKinematic=wasKinematic;
            body.Constraints=constraints;
            if(!wasKinematic){body.Velocity=Vector3.zero;body.AngularVelocity=Vector3.zero;}
        }
    }
}
