/*
 * Keeps up to 32 spare lists of units and of transforms, so callers can borrow one, fill it and
 * give it back instead of allocating a new list for every scan. A rent pops a pooled list or makes
 * a fresh one with capacity 32, and a return clears the list and pushes it if the pool has room. A
 * list must not be touched after it is returned, because the next rent hands out that same object.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace myfpsmodd
{
    // lends out temporary lists so the unit scanning code doesnt create a whole new list thats like the size of the whole battle
    internal static class ListPool
    {
        private static Stack< List< Unit > > unitLists = new Stack< List< Unit > >( 32 );
        private static Stack< List< Transform > > transformLists = new Stack< List< Transform > >( 32 );

        // rent one out, make sure u give it back with the matching return call or the pool slowly empties n its the old behaviour again
        public static List< Unit > RentUnitList()
        {
            if ( unitLists.Count > 0 )
            {
                List< Unit > list = unitLists.Pop();
                // Cleared on rent as well as on return, so a list is empty when it is handed out.
                list.Clear();
                return list;
            }

            return new List< Unit >( 32 );
        }

        public static void ReturnUnitList( List< Unit > list )
        {
            // A null list is ignored, and a list that reached 2048 entries is dropped instead of
            // pooled, so its large backing array is not kept around.
            if ( list == null || list.Count >= 2048 ) return; // honestly a list this big cant be a normal battle so just throw it away
            list.Clear();
            // Once 32 lists are pooled, further returns are left to the garbage collector.
            if ( unitLists.Count < 32 ) unitLists.Push( list ); // dont keep like infinite old stuff around
        }

        public static List< Transform > RentTransformList()
        {
            if ( transformLists.Count > 0 )
            {
                List< Transform > list = transformLists.Pop();
                list.Clear();
                return list;
            }

            return new List< Transform >( 32 );
        }

        /// <summary>
        /// Same rules as the unit pool: null or 2048 entries and up are dropped, and at most 32 are
        /// kept.
        /// </summary>
        public static void ReturnTransformList( List< Transform > list )
        {
            if ( list == null || list.Count >= 2048 ) return; // honestly a list this big cant be a normal battle so just throw it away
            list.Clear();
            if ( transformLists.Count < 32 ) transformLists.Push( list ); // dont keep like infinite old stuff around
        }
    }
}
