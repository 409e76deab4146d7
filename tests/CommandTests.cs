/*
 * Xunit tests drive XCP command objects over in-memory streams and check the outcome of each.
 * Reply wraps raw reply argument bytes in a little-endian MemoryDataStream for ReadReplyArguments,
 * and Request captures the bytes that WriteRequestTo puts into a fresh stream. Every test builds
 * its commands with one shared default protocol configuration. Each test then asserts either the
 * encoded request bytes or the state a command parsed from its replies.
 */
using System;
using System.Linq;
using Obtanix.Sid;
using Obtanix.Utility;
using Obtanix.Xcp.Command;
using Xunit;

namespace Obtanix.Xcp.Tests
{
    /// <summary>The command rules that carry real risk.</summary>
    public class CommandTests
    {
        private static readonly XcpApplicationProtocolConfiguration Configuration = new XcpApplicationProtocolConfiguration();

        private static MemoryDataStream Reply(params byte[] arguments)
        {
            return new MemoryDataStream(arguments, true, true);
        }

        /// <summary>
        /// EncodedData returns every written byte whatever the Position, so the array is exactly
        /// the encoded request.
        /// </summary>
        private static byte[] Request(Command.Command command)
        {
            var stream = new MemoryDataStream(true, false);
            command.WriteRequestTo(stream);
            return stream.EncodedData;
        }

        [Fact]
        public void UploadCollectsItsReplyOverSeveralPackets()
        {
            // Ten bytes are expected. The first reply carries seven, so FinishedReading must stay
            // false. The second carries the last three plus a trailing 0 that must not count,
            // because Data must end up exactly 10 bytes long.
            var upload = new Upload(10, Configuration);
            upload.ReadReplyArguments(null, Reply(1, 2, 3, 4, 5, 6, 7));
            Assert.False(upload.FinishedReading);
            upload.ReadReplyArguments(null, Reply(8, 9, 10, 0));

            Assert.True(upload.FinishedReading);
            Assert.Equal(10, upload.Data.Length);
            // Reading Data back byte by byte must give 1 to 10 in order, so the two packets must
            // be joined without gap or overlap.
            Assert.Equal(Enumerable.Range(1, 10).Select(i => (byte)i), Enumerable.Range(0, 10).Select(i => upload.Data.ReadUInt8()).ToArray());
        }

        [Fact]
        public void DownloadAnnouncesTheWholeBlockAndDownloadNextWhatRemains()
        {
            // Download must start with 0xF0 and announce 9, the whole block, though only six bytes
            // follow. DownloadNext must start with 0xEF and announce 3, the bytes left (9 − 6), at
            // 0x1000 + 6 = 0x1006. Neither request carries the address.
            Assert.Equal(new byte[] { 0xF0, 9, 1, 2, 3, 4, 5, 6 }, Request(new Download(new byte[] { 1, 2, 3, 4, 5, 6 }, 9, 0x1000, Configuration)));
            Assert.Equal(new byte[] { 0xEF, 3, 7, 8, 9 }, Request(new DownloadNext(new byte[] { 7, 8, 9 }, 3, 0x1006, Configuration)));
        }

        [Fact]
        public void SynchTakesErrCmdSynchAsItsAnswer()
        {
            var synch = new Synch(Configuration);
            // ErrCmdSynch counts as Synch's answer, but ErrCmdBusy must not.
            Assert.True(synch.CanHandleError(ErrorCode.ErrCmdSynch, Reply()));
            Assert.False(synch.CanHandleError(ErrorCode.ErrCmdBusy, Reply()));
        }

        [Fact]
        public void MinimumSeparationTimeCountsTenthsOfMilliseconds()
        {
            var commModeInfo = new GetCommModeInfo(Configuration);
            // Both replies hold 25 at index 4. Read as tenths of milliseconds, that is 25 × 0.1 ms
            // = 2.5 ms, which both assertions expect.
            commModeInfo.ReadReplyArguments(null, Reply(0, 0x01, 0, 2, 25, 0, 0x10));
            var programStart = new ProgramStart(Configuration);
            programStart.ReadReplyArguments(null, Reply(0, 0x01, 8, 2, 25, 0));

            Assert.Equal(TimeSpan.FromMilliseconds(2.5), commModeInfo.MinimumSeperationTime);
            Assert.Equal(TimeSpan.FromMilliseconds(2.5), programStart.MinimumSeperationTime);
        }
    }
}
