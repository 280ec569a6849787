using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using DemoVelviVikCTL04_KT02;
using Xunit;

namespace DemoVelviVikCTL04_KT02.Tests
{
    /// <summary>
    /// ObjectX3's jobs against the controller's stand-in on 127.0.0.1, one test at a time.
    /// </summary>
    public class ObjectX3Tests : IDisposable
    {
        private readonly ControllerStandIn standIn = new ControllerStandIn(IPAddress.Loopback);
        private readonly ObjectX3 obj = new ObjectX3();

        public ObjectX3Tests()
        {
            obj.enableLog = false;
            standIn.Start();
        }

        public void Dispose()
        {
            obj.Velvivik_Disconnect();
            standIn.Stop();
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(20);
            }
        }

        private static List<string> Collect(Func<string[]> poll, string expected)
        {
            List<string> items = new List<string>();
            WaitFor(() => { items.AddRange(poll()); return items.Contains(expected); });
            return items;
        }

        private void ConnectAndWaitForChannels()
        {
            Assert.True(obj.Velvivik_Connect("127.0.0.1"));
            WaitFor(() => standIn.Registered(18904) && standIn.Registered(18905) && standIn.Connected(18903));
        }

        private bool StandInGot(string line)
        {
            return standIn.Received.Contains(line);
        }

        [Fact]
        public void DiscoveryFindsTheController()
        {
            List<VelvivikController> found = new List<VelvivikController>();
            Configurator.Find(VelvivikControllerType.VelvivikPPKOPController, IPAddress.Loopback, c => found.Add(c), false);
            Configurator.Find(VelvivikControllerType.VelvivikCTL04AccessCtrl, IPAddress.Loopback, c => found.Add(c), false);

            VelvivikController controller = Assert.Single(found);
            Assert.IsType<CL04_CT01>(controller);
            Assert.Equal(IPAddress.Loopback, controller.IP);
            Assert.Equal(standIn.MAC, controller.MAC);
        }

        [Fact]
        public void ConnectStartsSessionWithToday()
        {
            Assert.False(obj.Velvivik_Connect("not an address"));
            Assert.True(obj.Velvivik_Connect("127.0.0.1"));

            DateTime today = DateTime.Now;
            string date = today.Day.ToString("X2") + today.Month.ToString("X2") + (today.Year % 100).ToString("X2");
            WaitFor(() => standIn.Received.Any(l => l.StartsWith("18902 <- Call UDP CNFG_STARTS_SESSION ") && l.Substring(l.LastIndexOf(' ') + 9, 6) == date));
        }

        [Fact]
        public void ConnectAgainReopensEveryChannel()
        {
            for (int round = 1; round <= 5; round++)
            {
                Assert.True(obj.Velvivik_Connect("127.0.0.1"));
                WaitFor(() => standIn.Received.Count(l => l.StartsWith("18904 <- Call")) == round && standIn.Received.Count(l => l.StartsWith("18905 <- Call")) == round);
                Assert.Equal(standIn.FirmwareVersion, obj.ReadFirmwareVersion());
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RegisterAndUnregisterCard(bool oldProtocol)
        {
            obj.useOldProtocol = oldProtocol;
            Assert.False(obj.Velvivik_RegisterCard("1001"));
            Assert.False(obj.Velvivik_UnregisterCard("1001"));
            Assert.True(obj.Velvivik_Connect("127.0.0.1"));

            Assert.True(obj.Velvivik_RegisterCard("1001"));
            WaitFor(() => standIn.Cards.ContainsKey(1001));
            Assert.True(obj.Velvivik_UnregisterCard("1001"));
            WaitFor(() => standIn.Cards.IsEmpty);
        }

        [Fact]
        public void LockAndUnlock()
        {
            Assert.False(obj.Velvivik_Unlock(1));
            Assert.False(obj.Velvivik_Lock(0));
            Assert.True(obj.Velvivik_Connect("127.0.0.1"));

            Assert.True(obj.Velvivik_Unlock(1));
            Assert.True(obj.Velvivik_Lock(0));
            WaitFor(() => StandInGot("18902 <- Call CONTROL CHANGE_CONFIG 010108")
                && StandInGot("18902 <- Call CONTROL CHANGE_CONFIG 010008")
                && StandInGot("18902 <- Call CONTROL CHANGE_CONFIG 020008"));
        }

        [Fact]
        public void ControllerClosesTheConnectionThenConnectAgain()
        {
            ConnectAndWaitForChannels();
            WaitFor(() => standIn.Connected(18902));

            standIn.Stop();
            WaitFor(() => !obj.Connected);
            Assert.False(obj.Velvivik_Lock(0));

            standIn.Start();
            Assert.True(obj.Velvivik_Connect("127.0.0.1"));
            WaitFor(() => standIn.Received.Count(l => l.StartsWith("18904 <- Call")) == 2 && standIn.Registered(18904));
            standIn.Present(2002, 1);
            Assert.Single(Collect(obj.Velvivik_GetIdentificationData, "[D]:2002 [S]:00000000000007D2 [V]:IN [R]:1 [I]:127.0.0.1"));
        }

        [Fact]
        public void VerificationAutoPermitGivesPassage()
        {
            ConnectAndWaitForChannels();
            obj.Velvivik_RegisterCard("1001");
            WaitFor(() => standIn.Cards.ContainsKey(1001));

            standIn.Present(1001, 1);

            List<string> verification = Collect(obj.Velvivik_GetVerificationData, "[D]:1001 [S]:00000000000003E9 [V]:IN [R]:1 [I]:127.0.0.1");
            Collect(obj.Velvivik_GetRegistrationData, "[00000000000003E9]: Passaggio");
            Assert.Single(verification);
            Assert.True(StandInGot("18905 <- Return ID_CONTROL CHANGE_CONFIG 010101E903000000000000"));
        }

        [Fact]
        public void VerificationProhibitGivesRefusal()
        {
            obj.enableAutoVerification = false;
            ConnectAndWaitForChannels();
            obj.Velvivik_RegisterCard("1001");
            WaitFor(() => standIn.Cards.ContainsKey(1001));

            standIn.Present(1001, 2);
            Collect(obj.Velvivik_GetVerificationData, "[D]:1001 [S]:00000000000003E9 [V]:OUT [R]:2 [I]:127.0.0.1");
            obj.Prohibit();

            Collect(obj.Velvivik_GetRegistrationData, "[00000000000003E9]: Rifiutata");
            Assert.True(StandInGot("18905 <- Return ID_CONTROL CHANGE_CONFIG 020100E903000000000000"));
        }

        [Fact]
        public void UnregisteredCardIsUnknownWithoutVerification()
        {
            ConnectAndWaitForChannels();

            standIn.Present(2002, 1);

            Collect(obj.Velvivik_GetRegistrationData, "[00000000000007D2]: Sconosciuta");
            Assert.Empty(obj.Velvivik_GetVerificationData());
            Assert.DoesNotContain(standIn.Sent, l => l.StartsWith("18905 -> Call"));
        }

        [Fact]
        public void IdentificationOfPresentedCard()
        {
            ConnectAndWaitForChannels();

            standIn.Present(2002, 1);

            Collect(obj.Velvivik_GetIdentificationData, "[D]:2002 [S]:00000000000007D2 [V]:IN [R]:1 [I]:127.0.0.1");
        }

        [Fact]
        public void InvalidReaderSetsLastError()
        {
            Assert.True(obj.Velvivik_Connect("127.0.0.1"));

            obj.ModifyReaderStatus(5, 1);

            WaitFor(() => obj.Velvivik_GetLastError() == 3);
        }

        [Fact]
        public void KeepAliveIsRaised()
        {
            Assert.True(obj.Velvivik_Connect("127.0.0.1"));
            ManualResetEventSlim keepAlive = new ManualResetEventSlim();
            obj.EventoKeepAlive += message => keepAlive.Set();

            Assert.True(keepAlive.Wait(10000));
        }

        [Fact]
        public void ReadFirmwareVersion()
        {
            Assert.True(obj.Velvivik_Connect("127.0.0.1"));

            Assert.Equal(standIn.FirmwareVersion, obj.ReadFirmwareVersion());
        }

        [Fact]
        public void DateTimeAndRelayCommands()
        {
            Assert.True(obj.Velvivik_Connect("127.0.0.1"));

            obj.SetDateTime(new DateTime(2026, 12, 13, 13, 45, 30));
            obj.ActivateRelay(3, 5);
            obj.SetRelayForManualUse();

            WaitFor(() => StandInGot("18902 <- Call CONTROL CNFG_READERS 1E2D0D070D0C1A")
                && StandInGot("18902 <- Call CONTROL SET_FACTORY_CONFIG 030105")
                && StandInGot("18902 <- Call UDP SET_FACTORY_CONFIG 030100000000000000")
                && StandInGot("18902 <- Call UDP SET_FACTORY_CONFIG 040100000000000000"));
        }

        [Fact]
        public void MonitorAcknowledgesRecordAfterLock()
        {
            Assert.True(obj.Velvivik_Connect("127.0.0.1"));
            Assert.True(obj.ConnectMonitor());
            WaitFor(() => standIn.Connected(18906));

            obj.Velvivik_Lock(1);

            WaitFor(() => standIn.Sent.Any(l => l.StartsWith("18906 -> Call DATA CHANGE_CONFIG 0076")) && StandInGot("18906 <- Return DATA CHANGE_CONFIG 00"));
        }

        [Fact]
        public void DisconnectOnce()
        {
            Assert.True(obj.Velvivik_Connect("127.0.0.1"));

            Assert.True(obj.Velvivik_Disconnect());
            Assert.False(obj.Connected);
            Assert.False(obj.Velvivik_Disconnect());
        }

        [Fact]
        public void Class1ConnectsUnlocksAndDisconnects()
        {
            Class1 wrapper = new Class1();
            wrapper.Init();
            wrapper.obj.enableLog = false;

            Assert.True(wrapper.Connect("127.0.0.1"));
            Assert.True(wrapper.TUnlock());
            WaitFor(() => StandInGot("18902 <- Call CONTROL CHANGE_CONFIG 010108") && StandInGot("18902 <- Call CONTROL CHANGE_CONFIG 020108"));
            Assert.True(wrapper.Disconnect("127.0.0.1"));
            Assert.False(wrapper.obj.Connected);
        }

        [Fact]
        public void Class1BeforeInit()
        {
            Class1 wrapper = new Class1();

            Assert.False(wrapper.TUnlock());
            Assert.False(wrapper.Disconnect("127.0.0.1"));
            Assert.True(wrapper.ConnectMonitor("127.0.0.1"));
            WaitFor(() => standIn.Connected(18906));
        }
    }
}
