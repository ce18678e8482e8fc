using System.Collections.Generic;

namespace ZalvaTix
{
    // What a document window's frame says about the slide area, from its root window's
    // class and its children's classes and visibility.
    internal static class FrameLayout
    {
        internal static SlideArea Judge(string rootClass, List<string> childClasses, List<bool> childVisible)
        {
            // The presenter window hosts a document window of its own; it is not an editor.
            if (rootClass == "PodiumParent") return SlideArea.NotAnEditor;
            bool found = false;
            for (int i = 0; i < childClasses.Count && i < childVisible.Count; i++)
            {
                if (childClasses[i] != "MDIClient") continue;
                if (childVisible[i]) return SlideArea.OnScreen;
                found = true;
            }
            // A hidden MDIClient is a full-page view; none at all is a layout we cannot read.
            return found ? SlideArea.Hidden : SlideArea.Unreadable;
        }

        // An unreadable frame is still drawn on, so the indicators keep drawing rather than
        // all disappearing.
        internal static bool DrawsOurChrome(SlideArea area)
        {
            return area == SlideArea.OnScreen || area == SlideArea.Unreadable;
        }
    }
}
