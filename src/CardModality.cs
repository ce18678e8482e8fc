using System;
using System.Collections.Generic;

namespace ZalvaTix
{
    // While one card is asking, the other open cards are switched off.
    internal static class CardModality
    {
        // Collects every enabled card frame other than `owner`.
        internal static void Choose(IList<IntPtr> frames, IList<bool> enabled,
            IntPtr owner, IList<IntPtr> toDisable)
        {
            if (frames == null || enabled == null || toDisable == null) return;
            // The shorter list sets the count, so lists of different lengths do not throw.
            for (int i = 0; i < frames.Count && i < enabled.Count; i++)
            {
                IntPtr h = frames[i];
                // Null handles and the owner are skipped. toDisable is only appended to, never
                // cleared.
                if (h != IntPtr.Zero && h != owner && enabled[i]) toDisable.Add(h);
            }
        }
    }
}
