using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace Syromex.AntiPiracy.Tests
{
    /// <summary>
    /// Every test drives the one process-wide AntiPiracyMgr, so they run one after another and each
    /// waits for the event of the check it started.
    /// </summary>
    public class AntiPiracyMgrTests
    {
        readonly AntiPiracyMgr mgr = AntiPiracyMgr.Instance;

        /// <summary>
        /// Runs start and returns the first CheckPiracy event it raised, or null when none came.
        /// </summary>
        AntiPiracyEventArgs FirstEvent(Action start)
        {
            AntiPiracyEventArgs received = null;
            using (var done = new ManualResetEventSlim())
            {
                AntiPiracyCallback handler = (sender, e) =>
                {
                    received = received ?? e;
                    done.Set();
                };
                mgr.CheckPiracy += handler;
                try
                {
                    start();
                    done.Wait(TimeSpan.FromSeconds(40));
                }
                finally
                {
                    mgr.CheckPiracy -= handler;
                }
            }
            return received;
        }

        static IntPtr Pinned(string text, out GCHandle handle)
        {
            handle = GCHandle.Alloc(Encoding.ASCII.GetBytes(text), GCHandleType.Pinned);
            return handle.AddrOfPinnedObject();
        }

        [Fact]
        public void RoutineReturnsTheCrc32OfTheBuffer()
        {
            var buffer = Pinned("123456789", out var handle);
            try
            {
                Assert.Equal(0xCBF43926L, (long)mgr.Routine(1, buffer, (IntPtr)9, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            }
            finally
            {
                handle.Free();
            }
        }

        [Fact]
        public void TamperCallbackRaisesPiracyWithTheNativeDetails()
        {
            // OnCallback drops an event that comes less than three seconds after the one before.
            Thread.Sleep(3100);
            var buffer = Pinned("123456789", out var handle);
            try
            {
                var e = FirstEvent(() => mgr.Routine(1, buffer, (IntPtr)9, (IntPtr)1234, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
                Assert.Equal(AntiPiracyResult.Piracy, e.Result);
                Assert.Equal((uint)AntiPiracyErrorCode.HashVerify, e.ErrorCode);
                Assert.Equal("libSymeLia.so", e.ModelName);
                Assert.Equal(1234u, e.Crc32_a);
                Assert.Equal(0xCBF43926u, e.NewCrc32);
                Assert.Equal(9u, e.BufferLength);
            }
            finally
            {
                handle.Free();
            }
        }

        [Fact]
        public void OfflineKeyIsRefusedAndDroppedOnANewIdentity()
        {
            // Without an app key the check stays offline; this only sets the identity.
            mgr.DoOnlineCheck("", "", AccountType.RegCode, "alice", "1", "", "");

            var e = FirstEvent(() => mgr.LoadOfflineKey("saved", new byte[32], 1));
            Assert.Equal(AntiPiracyResult.Piracy, e.Result);
            Assert.Equal((uint)AntiPiracyErrorCode.SignatureError, e.ErrorCode);
            Assert.NotNull(mgr.ServerKey);

            FirstEvent(() => mgr.OnlineCheck("", "", AccountType.RegCode, "bob", "1"));
            Assert.Null(mgr.ServerKey);
        }
    }
}
