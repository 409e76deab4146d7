/*
 * Checks reading and writing of single parameters, the ten-element table and update groups against
 * device memory, and the requests each one sends. Value and Table build caches from the Rig's
 * parameter descriptors. Each test writes device memory directly, reads through a cache with
 * Await, and compares values, memory and RequestsSince. Tests that need writes to succeed clear
 * ProtectedResources first; the default locked device makes writes fail. The last tests queue work
 * on the loop thread to check priorities and aborted reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Obtanix.Xcp.Tests
{
    /// <summary>Jobs read a value, write a value, arrays and update group; the read rules.</summary>
    public class ParameterTests
    {
        /// <summary>
        /// Returns the value cache of a parameter built on the session from the Rig descriptor of
        /// that name.
        /// </summary>
        private static IBasicParameterValueCache Value(Rig rig, string name)
        {
            return rig.Factory.ParameterBuilder.Parameter(rig.Parameter(name), rig.Session, null).ValueCache;
        }

        private static IArrayParameterValueCache Table(Rig rig)
        {
            return rig.Factory.ParameterBuilder.ArrayParameter(rig.Parameter("table"), rig.Session, null).ValueCache;
        }

        /// <summary>
        /// Turns numbers into text values, the form that WriteValue and WriteValues take.
        /// </summary>
        private static TextValue[] Texts(params int[] numbers)
        {
            return numbers.Select(n => new TextValue(n.ToString())).ToArray();
        }

        /// <summary>
        /// Space-separated text of elements 0 to 9 as the cache reports them.
        /// </summary>
        private static string Elements(IArrayParameterValueCache array)
        {
            return string.Join(" ", Enumerable.Range(0, 10).Select(i => array.GetElementValue((uint)i)));
        }

        private static short[] TableInDevice(Rig rig)
        {
            // Reads the table straight from device memory: ten 16-bit values two bytes apart,
            // starting at TableAddress.
            return Enumerable.Range(0, 10).Select(i => BitConverter.ToInt16(rig.Device.Memory, (int)Rig.TableAddress + 2 * i)).ToArray();
        }

        private static byte[] Calibration(int first, int second, short third)
        {
            // Lays out the calibration structure as the device holds it: two 4-byte ints then a
            // 2-byte short, ten bytes in all.
            return BitConverter.GetBytes(first).Concat(BitConverter.GetBytes(second)).Concat(BitConverter.GetBytes(third)).ToArray();
        }


        [Fact]
        public void ReadValueTakesShortUploadWhenItFitsOneReplyElseSetMtaAndUpload()
        {
            using (var rig = new Rig().Start())
            {
                rig.Device.Memory[Rig.ModeAddress] = 200;
                BitConverter.GetBytes((short)-300).CopyTo(rig.Device.Memory, Rig.SpeedAddress);
                Calibration(100000, -2, 515).CopyTo(rig.Device.Memory, Rig.CalibrationAddress);
                var answered = rig.Device.Requests.Length;

                // Each read is awaited in turn. Mode (one byte) and speed (two bytes) take one
                // request each, while the ten-byte calibration takes two.
                var read = new[] { "mode", "speed", "calibration" }.Select(name => Value(rig, name)).Select(value =>
                    rig.Await<string>(done => { value.ValueUpdated += () => done(value.Value + ""); value.UpdateValue(1); })).ToArray();
                Assert.Equal(new[] { "200", "-300", "[100000, -2, 515]" }, read);
                Assert.Equal(new byte[] { 0xF4, 0xF4, 0xF6, 0xF5 }, rig.RequestsSince(answered));
            }
        }

        [Fact]
        public void WriteValueDownloadsInBlocksToAnUnlockedDeviceAndFailsOnALockedOne()
        {
            // 65536 needs more than 16 bits, so the second field must really be written as 32
            // bits.
            var calibration = new TextValue(Texts(-7, 65536, 300));
            using (var rig = new Rig())
            {
                rig.Device.ProtectedResources = 0;
                rig.Start();
                var value = Value(rig, "calibration");
                var answered = rig.Device.Requests.Length;
                // The write reports true after one address request and two data requests.
                Assert.True(rig.Await<bool>(done => value.WriteValue(calibration, ok => done(ok), 1)));
                Assert.Equal(new byte[] { 0xF6, 0xF0, 0xEF }, rig.RequestsSince(answered));
                Assert.Equal(Calibration(-7, 65536, 300), rig.Device.Memory.Skip((int)Rig.CalibrationAddress).Take(10));
                // The cache holds the written value with no read, since no read request follows
                // the write.
                Assert.Equal("[-7, 65536, 300]", value.Value.ToString());
            }
            using (var rig = new Rig().Start())
            {
                // The default device is locked, so the write reports false and the ten bytes stay
                // zero.
                Assert.False(rig.Await<bool>(done => Value(rig, "calibration").WriteValue(calibration, ok => done(ok), 1)));
                Assert.Equal(new byte[10], rig.Device.Memory.Skip((int)Rig.CalibrationAddress).Take(10));
            }
        }

        [Fact]
        public void ArrayReadsAllElementsAndWritesFromABeginIndexInBlocks()
        {
            using (var rig = new Rig())
            {
                rig.Device.ProtectedResources = 0;
                rig.Start();
                for (var i = 0; i < 10; i++)
                    BitConverter.GetBytes((short)(i * 11 - 20)).CopyTo(rig.Device.Memory, Rig.TableAddress + 2 * i);
                var table = Table(rig);
                Assert.Equal("-20 -9 2 13 24 35 46 57 68 79", rig.Await<string>(done => { table.ValueUpdated += () => done(Elements(table)); table.UpdateValue(1); }));

                // Writes elements 3 to 5 only; the others keep their values in the device and in
                // the cache.
                Assert.True(rig.Await<bool>(done => table.WriteValues(3, Texts(-1, 500, 7), ok => done(ok), 1)));
                Assert.Equal(new short[] { -20, -9, 2, -1, 500, 7, 46, 57, 68, 79 }, TableInDevice(rig));
                Assert.Equal("-20 -9 2 -1 500 7 46 57 68 79", Elements(table));

                // Twenty bytes do not fit one block of twelve: the write goes on in a second block.
                var answered = rig.Device.Requests.Length;
                // One address request, then the data pair of requests repeated for the second
                // block.
                Assert.True(rig.Await<bool>(done => table.WriteValues(0, Texts(9, 8, 7, 6, 5, 4, 3, 2, 1, 0), ok => done(ok), 1)));
                Assert.Equal(new byte[] { 0xF6, 0xF0, 0xEF, 0xF0, 0xEF }, rig.RequestsSince(answered));
                Assert.Equal(new short[] { 9, 8, 7, 6, 5, 4, 3, 2, 1, 0 }, TableInDevice(rig));
            }
        }

        [Fact]
        public void FailedArrayWriteReadsTheArrayBack()
        {
            using (var rig = new Rig().Start())
            {
                // Element 9 (byte offset 18) is set to -5, so the read-back after the failed write
                // can be seen.
                BitConverter.GetBytes((short)-5).CopyTo(rig.Device.Memory, Rig.TableAddress + 18);
                var table = Table(rig);
                var happened = new List<string>();
                rig.Loop.Invoke(() =>
                {
                    table.ValueUpdated += () => happened.Add("updated");
                    // On the locked device the write fails, then the cache reads the array back
                    // and raises ValueUpdated, in that order.
                    table.WriteValues(0, Texts(1, 2, 3), ok => happened.Add(ok ? "written" : "failed"), 1);
                });
                rig.WaitUntilIdle();

                Assert.Equal(new[] { "failed", "updated" }, happened);
                // The cache shows the device contents, not the values that were meant to be
                // written.
                Assert.Equal("0 0 0 0 0 0 0 0 0 -5", Elements(table));
            }
        }

        [Fact]
        public void UpdateGroupReadsItsValuesAtItsPriority()
        {
            using (var rig = new Rig().Start())
            {
                var updated = new List<string>();
                rig.Loop.Invoke(() =>
                {
                    // The priority-9 group is created first and the priority-2 group second; the
                    // lower number runs sooner.
                    var later = rig.Factory.CreateUpdateGroup(rig.Session, 9);
                    var sooner = rig.Factory.CreateUpdateGroup(rig.Session, 2);
                    var busy = Value(rig, "calibration");
                    var mode = Value(rig, "mode");
                    var speed = Value(rig, "speed");
                    var table = Table(rig);
                    busy.ValueUpdated += () => updated.Add("busy");
                    mode.ValueUpdated += () => updated.Add("mode");
                    speed.ValueUpdated += () => updated.Add("speed");
                    table.ValueUpdated += () => updated.Add("table");
                    later.Add(mode);
                    sooner.Add(speed);
                    sooner.Add(table);

                    // The connection is busy with the first read while both groups queue theirs.
                    busy.UpdateValue(50);
                    // Both groups queue behind the running read. Speed and table run before mode
                    // even though their group was updated later.
                    later.Update();
                    sooner.Update();
                });
                rig.WaitUntilIdle();

                Assert.Equal(new[] { "busy", "speed", "table", "mode" }, updated);
            }
        }

        [Fact]
        public void AnAbortedReadNeverReportsItsLateReply()
        {
            using (var rig = new Rig().Start())
            {
                rig.Device.Memory[Rig.ModeAddress] = 42;
                var mode = Value(rig, "mode");
                var updates = 0;
                var answered = rig.Device.Requests.Length;
                // A more urgent read aborts the running one and reads again; a less urgent is ignored.
                rig.Loop.Invoke(() =>
                {
                    mode.ValueUpdated += () => updates++;
                    // Priority 9 starts the read. Priority 2 is more urgent, so it aborts that
                    // read and starts again. Priority 5 is less urgent than the running 2 and is
                    // ignored. The result is two requests and one update.
                    mode.UpdateValue(9);
                    mode.UpdateValue(2);
                    mode.UpdateValue(5);
                });
                rig.WaitUntilIdle();
                Assert.Equal(new byte[] { 0xF4, 0xF4 }, rig.RequestsSince(answered));
                Assert.Equal(1, updates);
                // The value comes from the second read.
                Assert.Equal("42", mode.Value.ToString());

                var speed = Value(rig, "speed");
                answered = rig.Device.Requests.Length;
                rig.Loop.Invoke(() =>
                {
                    speed.ValueUpdated += () => updates++;
                    // Aborted in the same loop call just after starting. The request is already
                    // sent, but its reply is never reported, so Value stays null.
                    speed.UpdateValue(1);
                    ((DataAccess.BasicParameterValueCache)speed).AbortReadRequest();
                });
                rig.WaitUntilIdle();
                Assert.Equal(new byte[] { 0xF4 }, rig.RequestsSince(answered));
                Assert.Equal(1, updates);
                Assert.Null(speed.Value);
            }
        }
    }
}
