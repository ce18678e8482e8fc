using System.Threading;

namespace ZalvaTix
{
    // One update check at a time. A check that arrives while another runs is recorded
    // (`Ask`) and repeated once the running one exits.
    internal sealed class CheckGate
    {
        /// <summary>
        /// Bit flags: Ask can be set on top of Running.
        /// </summary>
        private const int Idle = 0, Running = 1, Ask = 2;
        private int state;

        // A check begins if the gate is free. A forced check starts with its repeat
        // already requested.
        internal bool Enter(bool force)
        {
            // A forced check stores Running|Ask, so its Exit returns true and it runs once more.
            return Interlocked.CompareExchange(ref state, force ? Running | Ask : Running, Idle) == Idle;
        }

        // Returning false means nothing is running and whoever asked should start;
        // returning true records the request for the running check to repeat.
        internal bool Join()
        {
            int s;
            do
            {
                s = Volatile.Read(ref state);
                if (s == Idle) return false;
            } while (Interlocked.CompareExchange(ref state, s | Ask, s) != s);
            return true;
        }

        internal bool Asked { get { return (Volatile.Read(ref state) & Ask) != 0; } }

        // Clears a pending repeat request; true if there was one.
        internal bool TakeAsked()
        {
            int s;
            do
            {
                s = Volatile.Read(ref state);
                if ((s & Ask) == 0) return false;
            } while (Interlocked.CompareExchange(ref state, s & ~Ask, s) != s);
            return true;
        }

        // True if the caller should go around again.
        internal bool Exit()
        {
            // The gate is set Idle and Ask is read in one step, so a Join racing the exit is never
            // lost.
            return (Interlocked.Exchange(ref state, Idle) & Ask) != 0;
        }
    }
}
