using System;
using System.Collections.Generic;

namespace ZalvaTix
{
    // Which pool slot each wanted badge goes into. The pool and the wanted lists are
    // matched index to index against `slots`. `poolOwners` holds the owner of every badge
    // in the pool; zero marks one that lost its window and is parked, waiting to be
    // adopted. A window keeps the slot it already has, a parked badge is taken over
    // before any other free one, and only when every slot is taken is a new slot index
    // handed out. Slots nothing claims are listed in `spare` and left where they are.
    internal static class BadgeSlots
    {
        internal static void Assign(
            IList<IntPtr> poolOwners, IList<IntPtr> poolFrames,
            IList<IntPtr> wantOwners, IList<IntPtr> wantFrames,
            IList<int> slots, IList<int> spare)
        {
            // Both output lists are cleared first, so whatever the caller passes in is discarded.
            slots.Clear();
            spare.Clear();
            int n = poolOwners.Count;
            bool[] taken = n > 0 ? new bool[n] : null;
            // Every wanted badge starts unassigned at -1, and the three passes below fill it in
            // order of preference.
            for (int i = 0; i < wantOwners.Count; i++) slots.Add(-1);

            // A pool badge with the same owner and frame keeps its slot, so a window's badge stays
            // where it was between calls.
            for (int i = 0; i < wantOwners.Count; i++)
                for (int j = 0; j < n; j++)
                    if (!taken[j] && poolOwners[j] == wantOwners[i] && poolFrames[j] == wantFrames[i])
                    { slots[i] = j; taken[j] = true; break; }

            // A badge that found no match adopts a parked one (owner zero) before any other free
            // slot.
            for (int i = 0; i < wantOwners.Count; i++)
                if (slots[i] < 0)
                    for (int j = 0; j < n; j++)
                        if (!taken[j] && poolOwners[j] == IntPtr.Zero)
                        { slots[i] = j; taken[j] = true; break; }

            int growAt = n;          // a slot index this call makes, and numbers on from here
            for (int i = 0; i < wantOwners.Count; i++)
            {
                if (slots[i] >= 0) continue;
                // Any free slot is used as it stands before a new one is made.
                for (int j = 0; j < n; j++)
                    if (!taken[j]) { slots[i] = j; taken[j] = true; break; }
                // With a pool of 3 all taken, the next two unplaced badges get new slots 3 and 4.
                if (slots[i] < 0) slots[i] = growAt++;
            }

            // Indices are listed in ascending order.
            for (int j = 0; j < n; j++) if (!taken[j]) spare.Add(j);
        }
    }
}
