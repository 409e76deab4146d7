// The start: does the host program's part. It builds the XCP session on the stand-in CAN bus,
// answers SidRequested with its own SID, then runs the commands read from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Firmware;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;
using Obtanix.Xcp;
using Obtanix.Xcp.Can;
using Stubs;

namespace Example
{
    /// <summary>
    /// Holds the state shared by Main, Connect and the command handlers. Every library call goes
    /// through _loop.Invoke, while the console thread only reads input, waits and prints.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The same id pair builds both the device and the DeviceIdentifier in Connect, so the
        /// session looks for the device on the ids it actually uses.
        /// </summary>
        private const uint CommandId = 0x7E0;
        private const uint ResponseId = 0x7E8;
        /// <summary>
        /// Bounds both the wait for a connection and every Await. After it passes, the command
        /// prints "no answer" even though the work it started may still finish later.
        /// </summary>
        private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(10);

        private static MessageLoop _loop;
        private static XcpSlave _device;
        private static ApplicationProtocolFactory _factory;
        private static SidDocument _sid;
        /// <summary>
        /// Set by the --programming flag. BuildSessions receives its negation.
        /// </summary>
        private static bool _programming;
        /// <summary>
        /// Set by the BuildSessions callback and read by every command. It is replaced when Connect
        /// runs again after a load.
        /// </summary>
        private static ISession _session;
        private static IUpdateGroup _updateGroup;
        /// <summary>
        /// Basic and structure parameters, keyed by name. Connect fills this and _arrays by indexer
        /// assignment, so a second Connect replaces entries instead of throwing on duplicate names.
        /// </summary>
        private static readonly Dictionary<string, IBasicParameterValueCache> _values = new Dictionary<string, IBasicParameterValueCache>();
        /// <summary>
        /// Array parameters, keyed by name. A name is in exactly one of the two maps.
        /// </summary>
        private static readonly Dictionary<string, IArrayParameterValueCache> _arrays = new Dictionary<string, IArrayParameterValueCache>();

        /// <summary>
        /// Flags are matched as exact strings anywhere in args. The exit code is 1 when no device
        /// connects within WaitLimit and 0 after a normal quit.
        /// </summary>
        private static int Main(string[] args)
        {
            _programming = args.Contains("--programming");
            _loop = new MessageLoop();
            _device = new XcpSlave(CommandId, ResponseId);
            // Marks programming as protected on the device before any session is built.
            if (args.Contains("--protect-pgm"))
                _device.ProtectedResources |= XcpSlave.Pgm;
            _factory = new ApplicationProtocolFactory(_loop);
            // --standard-key only chooses which seed-and-key library CreateSid names.
            _sid = CreateSid(args.Contains("--standard-key"));

            if (!Connect())
                return 1;
            string line;
            // Stops at end of input or at a line whose trimmed text is "quit".
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Empty entries are dropped, so "read  mode" gives two words and a blank line
                // gives none.
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                // An exception from a command, such as "read" with no name or a non-numeric login
                // level, is printed and the loop goes on.
                try
                {
                    Console.WriteLine(RunCommand(words));
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            // The session is disposed through the loop, like every other library call.
            _loop.Invoke(() => _session.Dispose());
            return 0;
        }

        /// <summary>Builds the session and its parameters; true once it is connected.</summary>
        private static bool Connect()
        {
            // Set by the Connected handler, also on a reconnect, and waited on by the console
            // thread below.
            var connected = new ManualResetEventSlim();
            var properties = new XcpProtocolProperties(new XcpProtocolProperties.DeviceIdentifier(CommandId, ResponseId));
            // The session callback stores the session and attaches the handlers. Failures only
            // print a message, so a failed build shows up as the timeout below.
            _loop.Invoke(() => _factory.BuildSessions(_device, properties, !_programming,
                e => Console.WriteLine("connect failed: " + e.Message),
                session =>
                {
                    _session = session;
                    session.SidRequested += AssignSid;
                    session.Connected += (s, isReconnect) => { Console.WriteLine(isReconnect ? "reconnected" : "connected"); connected.Set(); };
                    session.Reconnecting += s => Console.WriteLine("reconnecting...");
                    session.DeviceIdentityChanged += s => Console.WriteLine("device identity changed");
                    session.Aborted += s => Console.WriteLine("session aborted");
                },
                id => false));
            // Main exits with 1 on this result, and Load reports that the device did not come
            // back.
            if (!connected.Wait(WaitLimit))
            {
                Console.WriteLine("error: no device answered");
                return false;
            }

            // Security is assigned only when the factory returns one. RunCommand treats a null
            // Security as "no login". Each SID parameter gets a value cache that is stored by name
            // and added to one update group, which lets refresh update them all with a single
            // call.
            _loop.Invoke(() =>
            {
                var security = _factory.CreateSecurity(_session);
                if (security != null)
                    _session.Security = security;
                _updateGroup = _factory.CreateUpdateGroup(_session, 5);
                foreach (var descriptor in _sid.Parameters)
                {
                    IUpdateValue value;
                    // Array types become array parameters. Every other type, including the
                    // structure, becomes a basic parameter.
                    if (descriptor.DataTypeDescriptor is IArrayDescriptor)
                        value = _arrays[descriptor.Name] = _factory.ParameterBuilder.ArrayParameter(descriptor, _session, null).ValueCache;
                    else
                        value = _values[descriptor.Name] = _factory.ParameterBuilder.Parameter(descriptor, _session, null).ValueCache;
                    _updateGroup.Add(value);
                }
            });
            Console.WriteLine("device: " + _session.DeviceId);
            return true;
        }

        /// <summary>
        /// Only the one SID built by CreateSid is offered. A session whose application id does not
        /// match it is left without a SID document.
        /// </summary>
        private static void AssignSid(ISession session)
        {
            if (_sid.Identifier.Equals(session.ApplicationId))
                session.SidDocument = _sid;
            else
                Console.WriteLine("no SID for " + session.ApplicationId);
        }

        private static string RunCommand(string[] words)
        {
            var security = _session.Security;
            // The login commands are rejected here because the switch below would call into a null
            // security object.
            if (security == null && new[] { "login", "logout", "relogin" }.Contains(words[0]))
                return "this session has no login";
            switch (words[0])
            {
                case "read":
                    return Read(words[1]);
                case "write":
                    return Write(words);
                case "refresh":
                    // One result is expected per parameter. Every one-shot handler is attached
                    // before Update, so each value reports once.
                    return Await(_values.Count + _arrays.Count, report =>
                    {
                        foreach (var name in _values.Keys.Concat(_arrays.Keys))
                            OnValueUpdated(name, report);
                        _updateGroup.Update();
                    });
                case "events":
                case "event":
                    return Events(words);
                case "login":
                    // The credentials are keyed by the device id and the SID specification.
                    // words[1] is parsed as the level number and words[2] is the password.
                    var credentials = new Dictionary<DeviceIdAndSidSpecification, object>
                    {
                        { new DeviceIdAndSidSpecification(_session.DeviceId, _sid.Specification), new SecurityCredentials(int.Parse(words[1]), words[2]) }
                    };
                    // Success and failure each report once, so either one completes the Await.
                    return Await(1, report => security.LogIn(credentials, () => report("logged in"), report));
                case "logout":
                    // Logging out is refused unless the current login used credentials.
                    if (!security.IsLoggedInWithCredentials)
                        return "not logged in";
                    return Await(1, report => security.LogOut(() => report("logged out"), report));
                case "relogin":
                    return Await(1, report => security.ReLogin(() => report("logged in again"), report));
                case "load":
                    return Load(words);
                case "stats":
                    return _session.CommunicationStatistics;
                default:
                    return "unknown command: " + words[0];
            }
        }

        /// <summary>
        /// The one-shot handler is attached before UpdateValue, so the first update after the
        /// request is the one reported.
        /// </summary>
        private static string Read(string name)
        {
            if (!_values.ContainsKey(name) && !_arrays.ContainsKey(name))
                return "unknown parameter: " + name;
            return Await(1, report =>
            {
                // GetValueOrDefault yields null for an array name, so ?? falls back to _arrays.
                // The cast gives both sides of ?? the same type.
                OnValueUpdated(name, report);
                ((IUpdateValue)_values.GetValueOrDefault(name) ?? _arrays[name]).UpdateValue(1);
            });
        }

        /// <summary>Reports the parameter's value the next time it is updated.</summary>
        private static void OnValueUpdated(string name, Action<string> report)
        {
            // The variable starts as null so the lambda can refer to itself and unsubscribe after
            // its first report.
            Action updated = null;
            IBasicParameterValueCache value;
            if (_values.TryGetValue(name, out value))
            {
                updated = () => { value.ValueUpdated -= updated; report(name + " = " + (value.Value != null ? value.Value.ToString() : "read failed")); };
                value.ValueUpdated += updated;
                return;
            }
            var array = _arrays[name];
            updated = () =>
            {
                array.ValueUpdated -= updated;
                // The array size comes from the SID descriptor with the same name. For "table" it
                // is 10, so ten values are printed, separated by spaces.
                var size = ((IArrayDescriptor)_sid.Parameters.First(p => p.Name == name).DataTypeDescriptor).Size;
                report(name + " = " + (array.IsValued ? string.Join(" ", Enumerable.Range(0, size).Select(i => array.GetElementValue((uint)i))) : "read failed"));
            };
            array.ValueUpdated += updated;
        }

        private static string Write(string[] words)
        {
            // Fewer than three words, or an unknown name, gives the usage text.
            var descriptor = _sid.Parameters.FirstOrDefault(p => p.Name == words[1]);
            if (descriptor == null || words.Length < 3)
                return "usage: write NAME VALUE, or write NAME INDEX VALUE...";
            if (descriptor.DataTypeDescriptor is IArrayDescriptor)
            {
                // The element type is taken from the concrete ArrayDescriptor so that each value
                // can be test-encoded below.
                var elementType = ((ArrayDescriptor)descriptor.DataTypeDescriptor).DeviceDataType;
                var values = words.Skip(3).Select(w => new TextValue(w)).ToArray();
                uint index;
                // uint plus int is computed as long, so a large index cannot wrap. With table's
                // size of 10, "write table 8 1 2" passes because 8+2=10, while "write table 9 1 2"
                // fails because 11>10.
                if (!uint.TryParse(words[2], out index) || values.Length == 0 || index + values.Length > ((IArrayDescriptor)descriptor.DataTypeDescriptor).Size
                    || !values.All(v => Encodes(elementType, v)))
                    return "invalid index or values";
                return Await(1, report => _arrays[descriptor.Name].WriteValues(index, values, ok => report(ok ? "written" : "write failed"), 1));
            }
            // A structure's fields are given as one comma-separated value.
            var text = words[2];
            // "1,2,3" becomes one TextValue of three parts, matching the calibration structure's
            // three fields. Text without a comma stays a single value.
            var value = text.Contains(",") ? new TextValue(text.Split(',').Select(t => new TextValue(t)).ToArray()) : new TextValue(text);
            if (!descriptor.CanParse(value))
                return "invalid value: " + text;
            return Await(1, report => _values[descriptor.Name].WriteValue(value, ok => report(ok ? "written" : "write failed"), 1));
        }

        /// <summary>
        /// Tries to encode the value into a scratch stream. Any exception means the value does not
        /// fit the type.
        /// </summary>
        private static bool Encodes(IDataTypeDescriptor type, TextValue value)
        {
            try
            {
                type.WriteValueToStream(value, new MemoryDataStream(true, true));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A new event parameter reads the whole list once, so each command prints the list as the
        /// device holds it then.
        /// </summary>
        private static string Events(string[] words)
        {
            // CreateSid adds exactly one event status block, so index 0 is "faults".
            var descriptor = _sid.EventStatuses[0];
            var events = _factory.ParameterBuilder.EventStatusParameter(descriptor, _session);
            EventStatusDescriptor.CommandDescriptor command = null;
            // "events" reads the list. "event" needs a command name from the descriptor, and
            // otherwise prints "usage: event clear|clearall [ID]".
            if (words[0] == "event" && (words.Length < 2 || (command = descriptor.Commands.FirstOrDefault(c => c.Name == words[1])) == null))
                return "usage: event " + string.Join("|", descriptor.Commands.Select(c => c.Name)) + " [ID]";
            return Await(1, report =>
            {
                // The first status change completes the Await with the event count and one value
                // per line. The parameter object is new for each command, so handlers do not
                // accumulate.
                events.StatusChanged += e => report(e.Values.Count + " events" + string.Concat(e.Values.Select(v => "\n  " + v)));
                if (command == null)
                    events.UpdateValue();
                else if (words.Length > 2)
                    events.RunCommand(command, int.Parse(words[2]));
                else
                    events.RunCommand(command);
            });
        }

        private static string Load(string[] words)
        {
            FirmwareLoader loader = null;
            var network = new Network(_session);
            // Softboot is 40 bytes valued 0..39. The application is 100 bytes valued 255 down to
            // 156, placed at 0x9000.
            var softboot = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
            var application = Enumerable.Range(0, 100).Select(i => (byte)(255 - i)).ToArray();
            var firmware = new Firmware("DEMO-PLATFORM", 0x8000, softboot, new KeyValuePair<uint, byte[]>(0x9000, application));
            var result = Await(1, report =>
            {
                // Completion and failure both feed report. The loader is also captured by the
                // login callback, which resumes it after a successful login.
                loader = new FirmwareLoader(() => report("load finished"), failure => report("load failed: " + failure));
                // The platform check runs first. Loading starts only if the firmware matches, and
                // otherwise the mismatch message is the single result.
                loader.GetPlatformId(firmware, network, _session,
                    () => loader.StartLoading(
                        state => Console.WriteLine("  " + state),
                        loginFactory => LogInForProgramming(loginFactory, words, loader, report),
                        byteCount => Console.WriteLine("  " + byteCount + " bytes written"),
                        () => { }),
                    () => report("the firmware is not for this device's platform"));
            });
            // The device resets after loading, so Connect runs again to rebuild the session and
            // replace every parameter cache.
            if (result == "load finished")
            {
                Console.WriteLine(result);
                return Connect() ? "session rebuilt after the device reset" : "the device did not come back";
            }
            return result;
        }

        /// <summary>
        /// Without a level and password this reports a message, and that message ends the Await as
        /// the load's result.
        /// </summary>
        private static void LogInForProgramming(IProgrammingSecurityLoginOperationFactory loginFactory, string[] words, IFirmwareLoader loader, Action<string> report)
        {
            if (words.Length < 3)
            {
                report("programming is protected: load LEVEL PASSWORD");
                return;
            }
            var login = loginFactory.CreateSecurityLoginOperation();
            // The level is looked up by number. An unknown number leaves Level null.
            login.Level = _sid.SecurityDescriptor.SecurityLevels.FirstOrDefault(l => l.Number == int.Parse(words[1]));
            login.Password = words[2];
            login.Login(loader.ContinueLoadAfterSecurityLogin, failure => report("login failed: " + failure));
        }

        /// <summary>Starts the work on the loop thread and waits until it reports count results.</summary>
        private static string Await(int count, Action<Action<string>> start)
        {
            // Collects reported texts until exactly count have arrived. Results that arrive after
            // that do not extend the wait.
            var results = new List<string>();
            var done = new ManualResetEventSlim();
            _loop.Invoke(() => start(text =>
            {
                results.Add(text);
                if (results.Count == count)
                    done.Set();
            }));
            // The results are joined with newlines. A timeout gives "no answer".
            return done.Wait(WaitLimit) ? string.Join("\n", results) : "no answer";
        }

        /// <summary>The example device's SID: its parameters, event block, security levels and library.</summary>
        private static SidDocument CreateSid(bool standardKey)
        {
            // The bit counts fix each field's size: 1, 2 and 4 bytes.
            var int8 = new IntegerDescriptor(8, false);
            var int16 = new IntegerDescriptor(16, true);
            var int32 = new IntegerDescriptor(32, true);
            var sid = new SidDocument
            {
                Identifier = new ApplicationIdentifier("DEMO_ECU", ".sid"),
                Specification = "DEMO_ECU 1.0",
                SupportsSecurity = true,
                SecurityDescriptor = new SecurityDescriptor(new SecurityLevelDescriptor(1, "Calibration"), new SecurityLevelDescriptor(2, "Development")),
                XcpApplicationProtocolConfiguration = new XcpApplicationProtocolConfiguration
                {
                    SeedAndKeyFunctionDllPath = Path.Combine(AppContext.BaseDirectory, standardKey ? "libseedkey_standard.so" : "libseedkey_password.so")
                },
            };
            // The addresses do not overlap. Mode uses 0x1000, speed 0x1002–0x1003, distance
            // 0x1004–0x1007, calibration's 4+4+2 bytes use 0x1010–0x1019, and table's 10×2 bytes
            // use 0x1020–0x1033.
            sid.Parameters.Add(new ParameterDescriptor("mode", int8, 0x1000));
            sid.Parameters.Add(new ParameterDescriptor("speed", int16, 0x1002));
            sid.Parameters.Add(new ParameterDescriptor("distance", int32, 0x1004));
            sid.Parameters.Add(new ParameterDescriptor("calibration", new StructureDescriptor(new IDataTypeDescriptor[] { int32, int32, int16 }), 0x1010, 0, 2));
            sid.Parameters.Add(new ParameterDescriptor("table", new ArrayDescriptor(int16, 10, null), 0x1020, 0, 1));
            // The addresses and command codes come from XcpSlave's constants, so the SID and the
            // device agree on them.
            sid.EventStatuses.Add(new EventStatusDescriptor
            {
                Name = "faults",
                IsSelectionSupported = true,
                StateCommunicationProperties = new CommunicationProperties(XcpSlave.EventStateAddress),
                CommunicationProperties = new CommunicationProperties(XcpSlave.EventArrayAddress),
                SelectorCommunicationProperties = new CommunicationProperties(XcpSlave.EventSelectorAddress),
                CommandCommunicationProperties = new CommunicationProperties(XcpSlave.EventCommandAddress),
                Attributes = new[]
                {
                    new EventStatusDescriptor.AttributeDescriptor("id", false, int16),
                    new EventStatusDescriptor.AttributeDescriptor("code", false, int16),
                    new EventStatusDescriptor.AttributeDescriptor("occurrences", false, int8),
                    new EventStatusDescriptor.AttributeDescriptor("unit", true, int8),
                },
                Commands = new[]
                {
                    new EventStatusDescriptor.CommandDescriptor("clear", false, new TextValue(XcpSlave.ClearSelectedEvent.ToString()), int8),
                    new EventStatusDescriptor.CommandDescriptor("clearall", true, new TextValue(XcpSlave.ClearAllEvents.ToString()), int8),
                },
            });
            return sid;
        }
    }
}
