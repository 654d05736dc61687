/*
 * Counts the payment transactions running in the process. Begin and End must be called in pairs,
 * IsBusy is true while any is running, and an unmatched End resets the count to zero.
 */
using System.Threading;

namespace IxviRo.Parochos
{
    // Process-wide counter of payment transactions in progress.
    public static class EftActivity
    {
        private static int _active;

        public static bool IsBusy
        {
            get { return Thread.VolatileRead(ref _active) > 0; }
        }

        public static void Begin()
        {
            Interlocked.Increment(ref _active);
        }

        public static void End()
        {
            if (Interlocked.Decrement(ref _active) < 0)
                Interlocked.Exchange(ref _active, 0);
        }
    }
}
