namespace RE4Company
{
    // Native Update callers can restart the scanner while it is running, and a
    // successful rescan refreshes its deadline. Gate by frame, not a bool and
    // not by caller type: an earlier frame cannot create unstaggered work later.
    public sealed class FrameGate
    {
        /// <summary>
        /// Starting at -1 lets frame 0 enter.
        /// </summary>
        private int lastFrame = -1;
        public bool Enter(int frame)
        {
            // Only the first call in a given frame gets true. Later calls in that frame are
            // refused.
            if (lastFrame == frame) return false;
            lastFrame = frame; return true;
        }
    }
}
