// Stand-in for the CAN bus with one controller on it: an XCP slave with its own memory, identification,
// seed & key protection, block transfer, programming and a small event block.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obtanix.Can;

namespace Stubs
{
    /// <summary>
    /// Answers XCP requests sent on its command id with frames on its response id, little-endian,
    /// MAX_CTO 8. Keys are checked by the rules of the stand-in seed &amp; key libraries.
    /// </summary>
    public class XcpSlave : ICanChannel
    {
        public const byte CalPag = 0x01;
        public const byte Pgm = 0x10;
        public const uint EventStateAddress = 0x2000;
        public const uint EventArrayAddress = 0x2010;
        public const uint EventSelectorAddress = 0x2100;
        public const uint EventCommandAddress = 0x2104;
        public const byte ClearSelectedEvent = 1;
        public const byte ClearAllEvents = 2;
        public const int EventSize = 5;

        private const int MaxCto = 8;
        private const byte MaxBlockSize = 2;
        private const byte MinSeparationTime = 1;
        private const uint IdentificationAddress = 0xF000;
        private const byte ErrCmdSynch = 0x00, ErrCmdUnknown = 0x20, ErrCmdSyntax = 0x21, ErrOutOfRange = 0x22,
            ErrAccessLocked = 0x25, ErrSequence = 0x29;

        /// <summary>The password the device keeps for each security level.</summary>
        public static readonly IDictionary<int, string> Passwords = new Dictionary<int, string> { { 1, "calibrate" }, { 2, "develop" } };

        private readonly object _lock = new object();
        private readonly Random _random = new Random();
        private readonly List<byte> _requests = new List<byte>();
        private bool _connected;
        private byte _locked;
        private uint _mta;
        private byte[] _seed;
        private int _seedPosition;
        private byte _seedResource;
        private readonly List<byte> _key = new List<byte>();
        private int _keyLength;
        private bool _prepared;
        private bool _programming;
        private byte _blockCommand;
        private int _blockRemaining;
        private bool _blockRefused;
        private uint _blockStart;

        public XcpSlave(uint commandId, uint responseId)
        {
            CommandId = commandId;
            ResponseId = responseId;
            ProtectedResources = CalPag;
            _locked = CalPag;
            WriteEvents(new[] { new short[] { 11, 0x101, 3 }, new short[] { 12, 0x205, 1 }, new short[] { 13, 0x302, 7 } }, 1);
        }

        public event Action<ICanChannel, ReceivedFrameInfo> MessageReceived;

        public uint CommandId { get; private set; }
        public uint ResponseId { get; private set; }
        public byte[] Memory { get; } = new byte[0x10000];
        public string Identification { get; set; } = "DEMO_ECU";
        public string PlatformId { get; set; } = "DEMO-PLATFORM";
        /// <summary>A device that stops answering ignores every request.</summary>
        public bool IsAnswering { get; set; } = true;
        /// <summary>The resources locked at connect and again by the level-0 key.</summary>
        public byte ProtectedResources { get; set; }
        public bool SupportsProgramming { get; set; } = true;
        public bool SupportsMasterBlockModePgm { get; set; } = true;
        public int SeedLength { get; set; } = 4;

        /// <summary>The command byte of every request answered so far.</summary>
        public byte[] Requests
        {
            get { lock (_lock) return _requests.ToArray(); }
        }

        public void Send(uint identifier, byte[] data)
        {
            List<byte[]> replies;
            lock (_lock)
            {
                if (identifier != CommandId || !IsAnswering || (!_connected && data[0] != 0xFF))
                    return;
                _requests.Add(data[0]);
                replies = Process(data);
            }
            foreach (var reply in replies)
                if (MessageReceived != null)
                    MessageReceived(this, new ReceivedFrameInfo(ResponseId, reply));
        }

        /// <summary>Frames are answered at once, so none wait to be cleared.</summary>
        public void Clear()
        {
        }

        /// <summary>Writes the event block: state (change counter, count) and one record per event.</summary>
        public void WriteEvents(short[][] events, int changeCounter)
        {
            WriteInteger(EventStateAddress, changeCounter, 4);
            WriteInteger(EventStateAddress + 4, events.Length, 2);
            for (var i = 0; i < events.Length; i++)
            {
                var record = (uint)(EventArrayAddress + i * EventSize);
                WriteInteger(record, events[i][0], 2);
                WriteInteger(record + 2, events[i][1], 2);
                Memory[record + 4] = (byte)events[i][2];
            }
        }

        private List<byte[]> Process(byte[] request)
        {
            switch (request[0])
            {
                case 0xFF: // CONNECT
                    // Byte 1 of CONNECT carries the XCP connect mode (normal or user-defined),
                    // which this stub ignores, so every CONNECT resets the session in the same
                    // way.
                    _connected = true;
                    _locked = ProtectedResources;
                    _seed = null;
                    _key.Clear();
                    _prepared = _programming = false;
                    _blockRemaining = 0;
                    return Reply(0xFF, (byte)(CalPag | (SupportsProgramming ? Pgm : 0)), 0xC0, MaxCto, MaxCto, 0, 1, 1);
                case 0xFC: // SYNCH
                    return Error(ErrCmdSynch);
                case 0xFB: // GET_COMM_MODE_INFO: master block mode
                    return Reply(0xFF, 0, 0x01, 0, MaxBlockSize, MinSeparationTime, 0, 0x10);
                case 0xFD: // GET_STATUS
                    return Reply(0xFF, 0, _locked, 0, 0, 0);
                case 0xFA: // GET_ID: the id is read by UPLOAD from the MTA set here
                    return GetId(request[1]);
                case 0xF6: // SET_MTA
                    // XCP puts an address extension in byte 3 of SET_MTA and SHORT_UPLOAD, which
                    // this stub ignores, so every address falls into the one 64 KiB Memory array.
                    _mta = ReadUInt32(request, 4);
                    return Reply(0xFF);
                case 0xF5: // UPLOAD
                    return Upload(request[1]);
                case 0xF4: // SHORT_UPLOAD
                    if (request[1] > MaxCto - 1)
                        return Error(ErrCmdSyntax);
                    _mta = ReadUInt32(request, 4);
                    return Upload(request[1]);
                case 0xF0: // DOWNLOAD
                    return StartBlock(request, 0xEF, (_locked & CalPag) != 0 && !_prepared);
                case 0xEF: // DOWNLOAD_NEXT
                case 0xCA: // PROGRAM_NEXT
                    return ContinueBlock(request);
                case 0xF8: // GET_SEED
                    return GetSeed(request[1], request[2]);
                case 0xF7: // UNLOCK
                    return Unlock(request);
                case 0xCC: // PROGRAM_PREPARE
                    if ((_locked & Pgm) != 0)
                        return Error(ErrAccessLocked);
                    _prepared = true;
                    return Reply(0xFF);
                case 0xD2: // PROGRAM_START
                    if (!SupportsProgramming)
                        return Error(ErrCmdUnknown);
                    if ((_locked & Pgm) != 0)
                        return Error(ErrAccessLocked);
                    _programming = true;
                    _prepared = false;
                    return Reply(0xFF, 0, (byte)(SupportsMasterBlockModePgm ? 0x01 : 0), MaxCto, MaxBlockSize, MinSeparationTime, 0);
                case 0xD1: // PROGRAM_CLEAR
                    // XCP puts the clear mode (absolute or functional access) in byte 1 of
                    // PROGRAM_CLEAR, which this stub ignores, so it always fills range bytes from
                    // the MTA with 0xFF.
                    var range = ReadUInt32(request, 4);
                    if (!_programming)
                        return Error(ErrSequence);
                    if (_mta + range > Memory.Length)
                        return Error(ErrOutOfRange);
                    for (var i = 0; i < range; i++)
                        Memory[_mta + i] = 0xFF;
                    return Reply(0xFF);
                case 0xD0: // PROGRAM
                    return _programming ? StartBlock(request, 0xCA, false) : Error(ErrSequence);
                case 0xC8: // PROGRAM_VERIFY
                    return _programming ? Reply(0xFF) : Error(ErrSequence);
                case 0xCF: // PROGRAM_RESET: answers, then restarts and waits for a new CONNECT
                    if (!_programming)
                        return Error(ErrSequence);
                    _connected = false;
                    return Reply(0xFF);
                default:
                    return Error(ErrCmdUnknown);
            }
        }

        private List<byte[]> GetId(byte type)
        {
            var id = type == 0x01 ? Identification : type == 0x80 ? PlatformId : null;
            if (id == null)
                return Error(ErrOutOfRange);
            var bytes = Encoding.ASCII.GetBytes(id);
            Array.Copy(bytes, 0, Memory, IdentificationAddress, bytes.Length);
            _mta = IdentificationAddress;
            return Reply(0xFF, 0, 0, 0, (byte)bytes.Length, (byte)(bytes.Length >> 8), 0, 0);
        }

        /// <summary>Sends n bytes from the MTA, seven to a packet (slave block mode).</summary>
        private List<byte[]> Upload(int count)
        {
            if (_mta + count > Memory.Length)
                return Error(ErrOutOfRange);
            var replies = new List<byte[]>();
            do
            {
                var part = Math.Min(count, MaxCto - 1);
                replies.Add(new byte[] { 0xFF }.Concat(Memory.Skip((int)_mta).Take(part)).ToArray());
                _mta += (uint)part;
                count -= part;
            }
            while (count > 0);
            return replies;
        }

        /// <summary>
        /// DOWNLOAD or PROGRAM: the first packet names the whole block; the rest follows in NEXT
        /// packets and the block is answered once, after its last packet.
        /// </summary>
        private List<byte[]> StartBlock(byte[] request, byte nextCommand, bool refused)
        {
            int total = request[1];
            if (total > MaxBlockSize * (MaxCto - 2))
                return Error(ErrOutOfRange);
            _blockCommand = nextCommand;
            _blockRemaining = total;
            _blockRefused = refused;
            _blockStart = _mta;
            if (refused)
            {
                // The rest of a refused block is dropped without answer.
                _blockRemaining -= Math.Min(total, MaxCto - 2);
                return Error(ErrAccessLocked);
            }
            return WriteBlockData(request);
        }

        private List<byte[]> ContinueBlock(byte[] request)
        {
            if (_blockRemaining == 0 || request[0] != _blockCommand || request[1] != _blockRemaining)
                return _blockRefused ? new List<byte[]>() : Error(ErrSequence);
            if (_blockRefused)
            {
                _blockRemaining -= Math.Min(_blockRemaining, MaxCto - 2);
                return new List<byte[]>();
            }
            return WriteBlockData(request);
        }

        private List<byte[]> WriteBlockData(byte[] request)
        {
            var part = Math.Min(_blockRemaining, MaxCto - 2);
            if (_mta + part > Memory.Length)
                return Error(ErrOutOfRange);
            Array.Copy(request, 2, Memory, _mta, part);
            _mta += (uint)part;
            _blockRemaining -= part;
            if (_blockRemaining > 0)
                return new List<byte[]>();
            if (_blockStart <= EventCommandAddress && EventCommandAddress < _mta)
                RunEventCommand(Memory[EventCommandAddress]);
            return Reply(0xFF);
        }

        private List<byte[]> GetSeed(byte mode, byte resource)
        {
            if (mode == 0)
            {
                if ((_locked & resource) == 0)
                    return Reply(0xFF, 0);
                _seed = new byte[SeedLength];
                _random.NextBytes(_seed);
                _seedPosition = 0;
                _seedResource = resource;
                _key.Clear();
            }
            else if (_seed == null)
            {
                return Error(ErrSequence);
            }
            var remaining = _seed.Length - _seedPosition;
            var part = Math.Min(remaining, MaxCto - 2);
            var reply = new byte[] { 0xFF, (byte)remaining }.Concat(_seed.Skip(_seedPosition).Take(part)).ToArray();
            _seedPosition += part;
            return new List<byte[]> { reply };
        }

        /// <summary>
        /// Collects the key over UNLOCK packets. The level-0 key locks the protected resources again;
        /// a standard or level &amp; password key for the pending seed unlocks its resource.
        /// </summary>
        private List<byte[]> Unlock(byte[] request)
        {
            int remaining = request[1];
            if (_key.Count == 0)
                _keyLength = remaining;
            else if (remaining != _keyLength - _key.Count)
            {
                _key.Clear();
                return Error(ErrSequence);
            }
            _key.AddRange(request.Skip(2).Take(Math.Min(remaining, MaxCto - 2)));
            if (_key.Count < _keyLength)
                return Reply(0xFF, _locked);

            var key = _key.ToArray();
            _key.Clear();
            if (key.Length > 0 && key[0] == 0 && key.Length == (_seed == null ? 1 : _seed.Length + 1))
                _locked = ProtectedResources;
            else if (_seed == null)
                return Error(ErrSequence);
            else if (key.SequenceEqual(StandardKey(_seed, _seedResource)) || IsPasswordKey(key))
                _locked &= (byte)~_seedResource;
            else
            {
                // After a wrong key this stub drops the seed but stays connected, unlike the XCP
                // standard, under which the slave answers ERR_ACCESS_LOCKED and goes to the
                // disconnected state.
                _seed = null;
                return Error(ErrAccessLocked);
            }
            _seed = null;
            return Reply(0xFF, _locked);
        }

        private static byte[] StandardKey(byte[] seed, byte resource)
        {
            return seed.Select((b, i) => (byte)(b ^ (0x5A + resource + i))).ToArray();
        }

        private bool IsPasswordKey(byte[] key)
        {
            string password;
            if (key.Length != _seed.Length + 1 || !Passwords.TryGetValue(key[0], out password))
                return false;
            var hash = key[0];
            foreach (var c in Encoding.ASCII.GetBytes(password))
                hash = (byte)(hash * 31 + c);
            return key.Skip(1).SequenceEqual(_seed.Select((b, i) => (byte)(b ^ (hash + _seedResource + i))));
        }

        /// <summary>Clears the selected event or all of them and moves the change counter.</summary>
        private void RunEventCommand(byte command)
        {
            var count = (int)ReadInteger(EventStateAddress + 4, 2);
            var events = Enumerable.Range(0, count).Select(i => (uint)(EventArrayAddress + i * EventSize))
                .Select(a => new short[] { (short)ReadInteger(a, 2), (short)ReadInteger(a + 2, 2), Memory[a + 4] }).ToList();
            if (command == ClearAllEvents)
                events.Clear();
            else if (command == ClearSelectedEvent)
                events.RemoveAll(e => e[0] == ReadInteger(EventSelectorAddress, 4));
            else
                return;
            WriteEvents(events.ToArray(), (int)ReadInteger(EventStateAddress, 4) + 1);
        }

        private long ReadInteger(uint address, int byteCount)
        {
            long value = 0;
            for (var i = byteCount - 1; i >= 0; i--)
                value = (value << 8) | Memory[address + i];
            return byteCount == 2 ? (short)value : (int)value;
        }

        private void WriteInteger(uint address, long value, int byteCount)
        {
            for (var i = 0; i < byteCount; i++)
                Memory[address + i] = (byte)(value >> (8 * i));
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            return BitConverter.ToUInt32(data, offset);
        }

        private static List<byte[]> Reply(params byte[] reply)
        {
            return new List<byte[]> { reply };
        }

        private static List<byte[]> Error(byte code)
        {
            return Reply(0xFE, code);
        }
    }
}
