/*
 * Builds an event status parameter over four device memory areas (state block, event array,
 * selector and command) and checks what it reads and when. Listed attaches a one-shot
 * StatusChanged handler before starting the work, so the returned text is the list as it stands
 * after that work. The request sequences from RequestsSince show which reads and writes each step
 * took, and device memory shows what a command changed. The tests cover a full read, clearing a
 * selected event, skipping or retrying the array read, and the guards on selected commands.
 */
using System;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Sid.Descriptors;
using Stubs;
using Xunit;

namespace Obtanix.Xcp.Tests
{
    /// <summary>Job event status: the state block, the event array and the commands.</summary>
    public class EventTests
    {
        /// <summary>
        /// An unsigned 8-bit type and a signed 16-bit type, used for the attributes and the command
        /// values.
        /// </summary>
        private static readonly IntegerDescriptor Int8 = new IntegerDescriptor(8, false), Int16 = new IntegerDescriptor(16, true);
        /// <summary>
        /// Clear is the command that acts on a selected event, as SelectedCommandGuards shows. Its
        /// value is the device's ClearSelectedEvent number written as text.
        /// </summary>
        private static readonly EventStatusDescriptor.CommandDescriptor Clear =
            new EventStatusDescriptor.CommandDescriptor("clear", false, new TextValue(XcpSlave.ClearSelectedEvent.ToString()), Int8);
        private static readonly EventStatusDescriptor.CommandDescriptor ClearAll =
            new EventStatusDescriptor.CommandDescriptor("clearall", true, new TextValue(XcpSlave.ClearAllEvents.ToString()), Int8);

        /// <summary>
        /// Each listed event shows three numbers, so of the four attributes the one flagged true
        /// (unit) is left out of Values.
        /// </summary>
        private static IEventStatusParameter Events(Rig rig, bool isSelectionSupported = true)
        {
            var descriptor = new EventStatusDescriptor
            {
                Name = "faults",
                IsSelectionSupported = isSelectionSupported,
                StateCommunicationProperties = new CommunicationProperties(XcpSlave.EventStateAddress),
                CommunicationProperties = new CommunicationProperties(XcpSlave.EventArrayAddress),
                SelectorCommunicationProperties = new CommunicationProperties(XcpSlave.EventSelectorAddress),
                CommandCommunicationProperties = new CommunicationProperties(XcpSlave.EventCommandAddress),
                Attributes = new[]
                {
                    new EventStatusDescriptor.AttributeDescriptor("id", false, Int16),
                    new EventStatusDescriptor.AttributeDescriptor("code", false, Int16),
                    new EventStatusDescriptor.AttributeDescriptor("occurrences", false, Int8),
                    new EventStatusDescriptor.AttributeDescriptor("unit", true, Int8),
                },
                Commands = new[] { Clear, ClearAll },
            };
            // Built on the session, so its reads and writes go through the same connection as the
            // other work of each test.
            return rig.Factory.ParameterBuilder.EventStatusParameter(descriptor, rig.Session);
        }

        /// <summary>Starts the work and returns the event list that the next StatusChanged reports.</summary>
        private static string Listed(Rig rig, IEventStatusParameter events, Action start)
        {
            return rig.Await<string>(done =>
            {
                Action<IEventStatusParameter> changed = null;
                // The handler removes itself first, so changes caused by later work cannot call
                // done again; only the first report counts.
                changed = e => { events.StatusChanged -= changed; done(string.Join(" ", e.Values)); };
                events.StatusChanged += changed;
                // Runs after the subscription, inside Await on the loop thread, so the report
                // cannot come before the handler is attached.
                start();
            });
        }


        private static int DeviceEventCount(Rig rig)
        {
            // The device's event count, read as a signed 16-bit value four bytes past the start of
            // the state block.
            return BitConverter.ToInt16(rig.Device.Memory, (int)XcpSlave.EventStateAddress + 4);
        }

        [Fact]
        public void EventsAreReadAndASelectedOneIsCleared()
        {
            using (var rig = new Rig())
            {
                // Clears every protected resource so the selector and command writes succeed; the
                // default device stays locked, which SelectedCommandGuards relies on.
                rig.Device.ProtectedResources = 0;
                rig.Start();
                var events = Events(rig);
                Assert.Equal("{11, 257, 3} {12, 517, 1} {13, 770, 7}", Listed(rig, events, events.UpdateValue));

                var answered = rig.Device.Requests.Length;
                // Runs Clear on id 12, the second event, and expects the next StatusChanged to
                // list only the other two.
                Assert.Equal("{11, 257, 3} {13, 770, 7}", Listed(rig, events, () => events.RunCommand(Clear, 12)));
                // Selector, command, then the state and the array that moved.
                Assert.Equal(new byte[] { 0xF6, 0xF0, 0xF6, 0xF0, 0xF4, 0xF6, 0xF5 }, rig.RequestsSince(answered));
                // The selector holds the chosen id as a 32-bit value.
                Assert.Equal(12, BitConverter.ToInt32(rig.Device.Memory, (int)XcpSlave.EventSelectorAddress));
            }
        }

        [Fact]
        public void TheArrayIsReadOnlyWhenTheCounterMovedAndEventsRemain()
        {
            using (var rig = new Rig().Start())
            {
                var events = Events(rig);
                // An array read that failed is made again at the next update, though the counter stayed.
                rig.Bus.InterceptNext(request => request[0] == 0xF5 && request[1] == 3 * XcpSlave.EventSize, new byte[] { 0xFE, 0x22 });
                // An empty handler is attached and the result of this update is not checked.
                rig.Loop.Invoke(() => { events.StatusChanged += e => { }; events.UpdateValue(); });
                rig.WaitUntilIdle();
                // This update reads the array again although the counter did not move, and it
                // lists all three events.
                Listed(rig, events, events.UpdateValue);
                Assert.Equal(3, events.Values.Count);

                var changes = 0;
                var answered = rig.Device.Requests.Length;
                // The counter is unchanged and the array was already read, so only one request
                // goes out and StatusChanged is not raised.
                rig.Loop.Invoke(() => { events.StatusChanged += e => changes++; events.UpdateValue(); });
                rig.WaitUntilIdle();
                Assert.Equal(new byte[] { 0xF4 }, rig.RequestsSince(answered));
                Assert.Equal(0, changes);

                // Writes no events with a count of five. The counter moves, but with no events
                // left the array read is skipped and the list comes back empty.
                rig.Device.WriteEvents(new short[0][], 5);
                answered = rig.Device.Requests.Length;
                Assert.Equal("", Listed(rig, events, events.UpdateValue));
                Assert.Equal(new byte[] { 0xF4 }, rig.RequestsSince(answered));
            }
        }

        [Fact]
        public void SelectedCommandGuards()
        {
            using (var rig = new Rig().Start())
            {
                // The locked device refuses the selector, so the command would clear the wrong event.
                var answered = rig.Device.Requests.Length;
                // Only the selector and command requests are sent, and the count staying at three
                // shows that nothing was cleared.
                rig.Loop.Invoke(() => Events(rig).RunCommand(Clear, 12));
                rig.WaitUntilIdle();
                Assert.Equal(new byte[] { 0xF6, 0xF0 }, rig.RequestsSince(answered));
                Assert.Equal(3, DeviceEventCount(rig));

                // Without selection support, a selected command throws at once on the loop thread,
                // and the exception comes out of Invoke.
                Assert.Throws<InvalidOperationException>(() => rig.Loop.Invoke(() => Events(rig, false).RunCommand(Clear, 12)));
            }
        }
    }
}
