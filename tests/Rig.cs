/*
 * Builds one connected session over InterceptingChannel and gives the tests helpers to wait on it.
 * The constructor sets up the device, a SID document with two security levels, a seed-and-key
 * library path and four parameters at fixed addresses. Start hands out the SID on SidRequested,
 * waits for the connected event, then installs security. Session events are queued as strings, so
 * WaitFor can block on them from the test thread, while Await and WaitUntilIdle post work to the
 * message loop and are bounded by WaitLimit. Dispose disposes the session on the loop before the
 * loop itself.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Xcp;
using Obtanix.Xcp.Can;
using Stubs;
using Xunit;

namespace Obtanix.Xcp.Tests
{
    /// <summary>
    /// Joins the plug-in to the stand-in bus as the example does: a message loop, the device, the
    /// factory, a session and the SID that answers SidRequested.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// Bounds every wait, so a test fails instead of hanging.
        /// </summary>
        public static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Mode is one byte at 0x1000, speed two bytes at 0x1002, calibration ten bytes from 0x1010
        /// and the table twenty bytes from 0x1020, so no two overlap.
        /// </summary>
        public const uint ModeAddress = 0x1000, SpeedAddress = 0x1002, CalibrationAddress = 0x1010, TableAddress = 0x1020;

        public readonly MessageLoop Loop = new MessageLoop();
        public readonly XcpSlave Device = new XcpSlave(0x7E0, 0x7E8);
        public readonly InterceptingChannel Bus;
        public readonly ApplicationProtocolFactory Factory;
        public readonly SidDocument Sid;
        /// <summary>
        /// Filled on the loop thread and taken on the test thread.
        /// </summary>
        public readonly BlockingCollection<string> SessionEvents = new BlockingCollection<string>();
        public ISession Session;

        /// <summary>
        /// The seed-and-key library is looked for next to the test assembly.
        /// </summary>
        public Rig(string library = "libseedkey_password.so")
        {
            Factory = new ApplicationProtocolFactory(Loop);
            Bus = new InterceptingChannel(Device);
            var int16 = new IntegerDescriptor(16, true);
            var int32 = new IntegerDescriptor(32, true);
            Sid = new SidDocument
            {
                Identifier = new ApplicationIdentifier("DEMO_ECU", ".sid"),
                Specification = "DEMO_ECU 1.0",
                SupportsSecurity = true,
                SecurityDescriptor = new SecurityDescriptor(new SecurityLevelDescriptor(1, "Calibration"), new SecurityLevelDescriptor(2, "Development")),
                XcpApplicationProtocolConfiguration = new XcpApplicationProtocolConfiguration
                {
                    SeedAndKeyFunctionDllPath = Path.Combine(AppContext.BaseDirectory, library),
                    MaxResponseTime = TimeSpan.FromMilliseconds(200),
                },
            };
            Sid.Parameters.Add(new ParameterDescriptor("mode", new IntegerDescriptor(8, false), ModeAddress));
            Sid.Parameters.Add(new ParameterDescriptor("speed", int16, SpeedAddress));
            Sid.Parameters.Add(new ParameterDescriptor("calibration", new StructureDescriptor(new IDataTypeDescriptor[] { int32, int32, int16 }), CalibrationAddress));
            Sid.Parameters.Add(new ParameterDescriptor("table", new ArrayDescriptor(int16, 10, null), TableAddress, 0, 1));
        }

        /// <summary>Builds the session and waits until it is connected.</summary>
        public Rig Start(bool interfaceDescriptionRequired = true)
        {
            var properties = new XcpProtocolProperties(new XcpProtocolProperties.DeviceIdentifier(Device.CommandId, Device.ResponseId));
            // A build failure only queues failed, so the WaitFor below skips it and then fails
            // after WaitLimit.
            Loop.Invoke(() => Factory.BuildSessions(Bus, properties, interfaceDescriptionRequired, e => SessionEvents.Add("failed"), session =>
            {
                Session = session;
                // Answers every SidRequested with the Rig's SID.
                session.SidRequested += s => { SessionEvents.Add("sid requested"); s.SidDocument = Sid; };
                session.Connected += (s, isReconnect) => SessionEvents.Add(isReconnect ? "reconnected" : "connected");
                session.Reconnecting += s => SessionEvents.Add("reconnecting");
                session.DeviceIdentityChanged += s => SessionEvents.Add("identity changed");
                session.Aborted += s => SessionEvents.Add("aborted");
                session.Disposed += s => SessionEvents.Add("disposed");
            }, id => false));
            WaitFor("connected");
            // Security is set only after connecting. If CreateSecurity returns null,
            // Session.Security is left as it was.
            Loop.Invoke(() =>
            {
                var security = Factory.CreateSecurity(Session);
                if (security != null)
                    Session.Security = security;
            });
            return this;
        }

        /// <summary>Waits for the session event, skipping those before it.</summary>
        public void WaitFor(string sessionEvent)
        {
            string next;
            // Every event before the wanted one is taken and dropped, so a later WaitFor for a
            // dropped event cannot find it.
            while (SessionEvents.TryTake(out next, WaitLimit))
                if (next == sessionEvent)
                    return;
            Assert.Fail("no " + sessionEvent);
        }

        /// <summary>Starts the work on the loop thread and waits for the first result it reports.</summary>
        public T Await<T>(Action<Action<T>> start)
        {
            var results = new BlockingCollection<T>();
            // start gets results.Add as its callback. Only the first result is taken; any later
            // ones stay unread.
            Loop.Invoke(() => start(results.Add));
            T result;
            Assert.True(results.TryTake(out result, WaitLimit), "no result");
            return result;
        }

        /// <summary>Waits until the session's connection has nothing left to run.</summary>
        public void WaitUntilIdle()
        {
            var connection = ((Session)Session).Connection;
            var deadline = DateTime.UtcNow + WaitLimit;
            var idle = false;
            while (!idle && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
                // HasPendingExchanges is read on the loop thread every 20 ms until it is false or
                // the deadline passes.
                Loop.Invoke(() => idle = !connection.HasPendingExchanges);
            }
            Assert.True(idle, "the connection stayed busy");
        }

        public ParameterDescriptor Parameter(string name)
        {
            return Sid.Parameters.First(p => p.Name == name);
        }

        /// <summary>
        /// The requests the device answered after the given count, less an identity check (GET_ID,
        /// UPLOAD) that fell between them.
        /// </summary>
        public byte[] RequestsSince(int count)
        {
            var requests = Device.Requests.Skip(count).ToArray();
            // Drops each 0xFA request and the one right after it; for example, 0xF4, 0xFA, 0xF5,
            // 0xF6 becomes 0xF4, 0xF6.
            return requests.Where((r, i) => r != 0xFA && (i == 0 || requests[i - 1] != 0xFA)).ToArray();
        }

        public void Dispose()
        {
            // Session is null if Start never ran or never connected. The session is disposed on
            // the loop before the loop stops.
            if (Session != null)
                Loop.Invoke(() => Session.Dispose());
            Loop.Dispose();
        }
    }
}
