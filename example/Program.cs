using System;
using System.Threading;

namespace Syromex.AntiPiracy.Example
{
    /// <summary>
    /// Runs one licence check as a host program would and prints its outcome on one line.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Arguments: app key, app secret, user, pid.
        /// </summary>
        static void Main(string[] args)
        {
            var mgr = AntiPiracyMgr.Instance;
            using (var done = new ManualResetEventSlim())
            {
                mgr.CheckPiracy += (sender, e) =>
                {
                    Console.WriteLine("Result={0} ErrorCode={1} ErrorNumber={2} Message={3}", e.Result, (AntiPiracyErrorCode)e.ErrorCode, e.ErrorNumber, e.Message);
                    done.Set();
                };
                mgr.OnlineCheck(args[0], args[1], AccountType.RegCode, args[2], args[3]);
                if (!done.Wait(mgr.Timeout + TimeSpan.FromSeconds(5)))
                {
                    Console.WriteLine("No outcome within the timeout.");
                }
            }
            mgr.Dispose();
        }
    }
}
