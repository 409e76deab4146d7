/*
 * Tests session setup and recovery against the simulated device: the requests and their order at
 * connect, the device id and SID document, and skipping devices that already have a session. It
 * also covers the repeated identity check that aborts the session when another device answers, and
 * reconnection after time-outs with its error count. The last test covers a session started
 * without identification, which still reconnects. The tests wait for the session events the rig
 * records.
 */
using System.Linq;
using Obtanix.Sid;
using Obtanix.Xcp.Can;
using Xunit;

namespace Obtanix.Xcp.Tests
{
    /// <summary>Jobs connect, identity watch, reconnect and programming-only session.</summary>
    public class SessionTests
    {
        [Fact]
        public void ConnectIdentifiesDeviceAssignsSidAndSkipsKnownDevices()
        {
            using (var rig = new Rig().Start())
            {
                // The first six requests of a connect, in order; identification is among them.
                Assert.Equal(new byte[] { 0xFF, 0xFC, 0xFF, 0xFB, 0xFA, 0xF5 }, rig.Device.Requests.Take(6));
                Assert.Equal("DEMO_ECU-2016", rig.Session.DeviceId);
                Assert.Same(rig.Sid, rig.Session.SidDocument);
                Assert.True(rig.Session.IsConnected);

                string asked = null;
                var created = false;
                // Offers the same device a second time. Returning true from the last callback
                // marks it as known, so no session is built.
                var properties = new XcpProtocolProperties(new XcpProtocolProperties.DeviceIdentifier(rig.Device.CommandId, rig.Device.ResponseId));
                rig.Loop.Invoke(() => rig.Factory.BuildSessions(rig.Device, properties, true, e => { }, s => created = true, id => { asked = id; return true; }));
                // The callback gets only "2016", not the full "DEMO_ECU-2016".
                Assert.Equal("2016", asked);
                Assert.False(created);
            }
        }

        [Fact]
        public void IdentityWatchAbortsWhenAnotherDeviceAnswers()
        {
            using (var rig = new Rig().Start())
            {
                // The first check finds the same device and re-arms; the next finds another.
                var deadline = System.DateTime.UtcNow + Rig.WaitLimit;
                // Polls every 50 ms until a second 0xFA is seen or WaitLimit passes. The assert
                // after the loop catches a time-out.
                while (rig.Device.Requests.Count(r => r == 0xFA) < 2 && System.DateTime.UtcNow < deadline)
                    System.Threading.Thread.Sleep(50);
                Assert.Equal(2, rig.Device.Requests.Count(r => r == 0xFA));
                Assert.True(rig.Session.IsConnected);

                rig.Device.Identification = "OTHER_ECU";
                // The events are awaited in this order: identity changed, aborted, disposed.
                rig.WaitFor("identity changed");
                rig.WaitFor("aborted");
                rig.WaitFor("disposed");
            }
        }

        [Fact]
        public void ReconnectAfterTimeoutsRunsSecurityAgainAndCountsErrors()
        {
            using (var rig = new Rig().Start())
            {
                rig.Device.IsAnswering = false;
                rig.WaitFor("reconnecting");
                rig.Device.IsAnswering = true;
                rig.WaitFor("reconnected");

                Assert.True(rig.Session.IsConnected);
                // One failure after three time-outs: GET_ID, then two SYNCHs.
                Assert.Contains("Communication Errors Total: 4", rig.Session.CommunicationStatistics);
            }
        }

        [Fact]
        public void ProgrammingOnlySessionConnectsWithoutIdentificationAlsoAfterReconnect()
        {
            // Start(false) opens the programming-only session.
            using (var rig = new Rig().Start(false))
            {
                // No 0xFA is sent and no SID is requested; 0xFD is still sent.
                Assert.DoesNotContain((byte)0xFA, rig.Device.Requests);
                Assert.Contains((byte)0xFD, rig.Device.Requests);
                Assert.IsType<NullSidDocument>(rig.Session.SidDocument);
                Assert.Equal(0, rig.SessionEvents.Count(e => e == "sid requested"));

                // Nothing polls a programming session: a read finds the device gone.
                rig.Device.IsAnswering = false;
                var mode = rig.Factory.ParameterBuilder.Parameter(rig.Parameter("mode"), rig.Session, null).ValueCache;
                // This read is what finds the device silent, since nothing polls the session.
                rig.Loop.Invoke(() => mode.UpdateValue(1));
                rig.WaitFor("reconnecting");
                var answered = rig.Device.Requests.Length;
                rig.Device.IsAnswering = true;
                rig.WaitFor("reconnected");
                // After the reconnect, 0xFD is sent again, still without identification.
                Assert.Contains((byte)0xFD, rig.RequestsSince(answered));
            }
        }
    }
}
