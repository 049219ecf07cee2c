using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace Syromex.AntiPiracy.Tests
{
    /// <summary>
    /// Starts the licence server stand-in on a free port and points ANTIPIRACY_SERVER at it before
    /// the guard is first used.
    /// </summary>
    public sealed class LicenceServerFixture : IDisposable
    {
        public const string AppKey = "test-key";
        public const string AppSecret = "test-secret";

        readonly string port;
        Process process;

        public LicenceServerFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            Environment.SetEnvironmentVariable("ANTIPIRACY_SERVER", "http://127.0.0.1:" + port);
            Start();
        }

        public void Start()
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "LicenceServer.dll"), port, AppKey, AppSecret })
            {
                info.ArgumentList.Add(arg);
            }
            process = Process.Start(info);
            // The first line says that it listens.
            process.StandardOutput.ReadLine();
        }

        public void Stop()
        {
            // WaitForExit makes Stop return only after the process is gone, so a following Start
            // can bind the port again.
            process.Kill();
            process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// Every test drives the one process-wide AntiPiracyMgr, so they run one after another and each
    /// waits for the event of the check it started.
    /// </summary>
    public class AntiPiracyMgrTests : IClassFixture<LicenceServerFixture>
    {
        const string AppKey = LicenceServerFixture.AppKey;
        const string AppSecret = LicenceServerFixture.AppSecret;

        readonly LicenceServerFixture server;
        readonly AntiPiracyMgr mgr;

        public AntiPiracyMgrTests(LicenceServerFixture server)
        {
            this.server = server;
            mgr = AntiPiracyMgr.Instance;
        }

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
                    // Keeps the first event if the handler fires again before it is removed. Set
                    // lets the Wait below return early.
                    received = received ?? e;
                    done.Set();
                };
                mgr.CheckPiracy += handler;
                try
                {
                    start();
                    // The result of Wait is not checked. After 40 seconds without an event,
                    // received stays null, and a test that reads its fields then fails.
                    done.Wait(TimeSpan.FromSeconds(40));
                }
                finally
                {
                    // Removing the handler in finally, even when start throws, keeps it from
                    // seeing the events of later tests on the shared manager.
                    mgr.CheckPiracy -= handler;
                }
            }
            return received;
        }

        static IntPtr Pinned(string text, out GCHandle handle)
        {
            // Pinning stops the GC from moving the bytes while native code reads them through the
            // raw address; the caller must Free the handle. ASCII gives one byte a char, so
            // "123456789" is 9 bytes.
            handle = GCHandle.Alloc(Encoding.ASCII.GetBytes(text), GCHandleType.Pinned);
            return handle.AddrOfPinnedObject();
        }

        [Fact]
        public void RoutineReturnsTheCrc32OfTheBuffer()
        {
            var buffer = Pinned("123456789", out var handle);
            try
            {
                // 0xCBF43926 is the standard CRC-32 check value for the ASCII bytes "123456789",
                // with 9 as the buffer length.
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
                // 1234 is passed as the expected checksum and does not match the buffer's real
                // CRC. The asserts show it coming back as Crc32_a, with the computed CRC as
                // NewCrc32.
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

            // The key is refused with SignatureError, yet ServerKey is still set, as NotNull
            // shows. This lets the later Null check prove that a new identity clears it.
            var e = FirstEvent(() => mgr.LoadOfflineKey("saved", new byte[32], 1));
            Assert.Equal(AntiPiracyResult.Piracy, e.Result);
            Assert.Equal((uint)AntiPiracyErrorCode.SignatureError, e.ErrorCode);
            Assert.NotNull(mgr.ServerKey);

            // Switching the user from alice to bob is the only change, so the cleared ServerKey
            // comes from the new identity.
            FirstEvent(() => mgr.OnlineCheck("", "", AccountType.RegCode, "bob", "1"));
            Assert.Null(mgr.ServerKey);
        }

        [Fact]
        public void OnlineCheckIsRefusedByTheServer()
        {
            var e = FirstEvent(() => mgr.OnlineCheck(AppKey, AppSecret, AccountType.RegCode, "alice", 1));
            Assert.Equal(AntiPiracyResult.Piracy, e.Result);
            Assert.Equal(40001u, e.ErrorCode);
        }

        [Fact]
        public void DoOnlineCheckWithAWrongSecretFailsWithTheServersMessage()
        {
            var result = AntiPiracyResult.Success;
            var e = FirstEvent(() => result = mgr.DoOnlineCheck(AppKey, "wrong", AccountType.RegCode, "alice", 1));
            Assert.Equal(AntiPiracyResult.Failure, result);
            Assert.Equal("sign does not match", e.Message);
        }

        [Fact]
        public void WidAndWafWithoutUidOrFuncIdFailWithArgumentError()
        {
            // WID has an empty uid and WAF an empty funcId, so each lacks one of the two fields
            // those account types need.
            var wid = FirstEvent(() => mgr.OnlineCheck(AppKey, AppSecret, AccountType.WID, "alice", "1", "", "func"));
            var waf = FirstEvent(() => mgr.OnlineCheckWAF(AppKey, AppSecret, AccountType.WAF, "alice", "1", "uid", "", "sign"));
            foreach (var e in new[] { wid, waf })
            {
                Assert.Equal(AntiPiracyResult.Failure, e.Result);
                Assert.Equal((uint)AntiPiracyErrorCode.ArgumentError, e.ErrorCode);
            }
        }

        [Fact]
        public void UnreachableServerFailsWithTheTransportStatus()
        {
            server.Stop();
            try
            {
                var e = FirstEvent(() => mgr.OnlineCheck(AppKey, AppSecret, AccountType.RegCode, "carol", "1"));
                Assert.Equal(AntiPiracyResult.Failure, e.Result);
                // .NET 10 reports a refused connection as UnknownError, where .NET Framework said
                // ConnectFailure; either way the status of the WebException is the code.
                Assert.Equal((uint)Assert.IsType<WebException>(e.GetException()).Status, e.ErrorCode);
            }
            finally
            {
                server.Start();
            }
        }
    }
}
