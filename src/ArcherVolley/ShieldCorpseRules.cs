/*
 * Pure rules that keep a corpse's connected shield out of the corpse freeze: dropping the shield's
 * bodies from the corpse's body list, and testing whether a node lies at or under one of the
 * shield roots.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcherVolley {
    internal static class ShieldCorpseRules {
        /// <summary>
        /// Keeps the input order. A null or empty excluded set keeps every item.
        /// </summary>
        internal static IEnumerable<T> Excluding<T>(IEnumerable<T> items,ISet<T> excluded){
            return excluded==null||excluded.Count==0?items:items.Where(item=>!excluded.Contains(item));
        }
        /// <summary>
        /// Walks from the node up through parentOf until a root is met or the parent is null. A
        /// null or empty root set contains nothing.
        /// </summary>
        internal static bool IsWithinRoot<T>(T node,ISet<T> roots,Func<T,T> parentOf)where T:class{
            if(roots==null||roots.Count==0)return false;
            for(T current=node;current!=null;current=parentOf(current))if(roots.Contains(current))return true;
            return false;
        }
    }
}
