/*
 * Drives a session's connection directly on the message loop and checks, through the names the
 * callbacks append to a list, the order in which queued operations finish, what Abort drops, and
 * that repeated failure raises CommunicationFailed. Each test queues its work inside one
 * Loop.Invoke, so nothing starts until all of it is queued. It then waits with WaitUntilIdle or on
 * an event.
 */
using System.Collections.Generic;
using Obtanix.Xcp.Command;
using Obtanix.Xcp.Operation;
using Xunit;

namespace Obtanix.Xcp.Tests
{
    /// <summary>How the connection orders, aborts and ends the operations of a session.</summary>
    public class ConnectionTests
    {
        /// <summary>
        /// Wraps one GetStatus command. The callback appends the name, plus " failed" when
        /// DidSucceed is false, so one assertion on the list checks both the order and the outcome.
        /// </summary>
        private static XcpOperation GetStatus(Rig rig, List<string> finished, string name)
        {
            return new SingleCommandOperation(new GetStatus(rig.Sid.XcpApplicationProtocolConfiguration),
                operation => finished.Add(name + (operation.DidSucceed ? "" : " failed")));
        }

        [Fact]
        public void WaitingOperationsRunOneAfterAnotherByPriority()
        {
            using (var rig = new Rig().Start())
            {
                var finished = new List<string>();
                rig.Loop.Invoke(() =>
                {
                    var connection = ((Session)rig.Session).Connection;
                    // The first operation starts at once because the connection is idle, so its
                    // priority of 50 has no effect and the rest wait. Lower numbers run sooner: 2,
                    // 2, then 9. The two with equal priority keep the order they were queued in.
                    connection.Execute(GetStatus(rig, finished, "first"), 50);
                    connection.Execute(GetStatus(rig, finished, "late"), 9);
                    connection.Execute(GetStatus(rig, finished, "urgent"), 2);
                    connection.Execute(GetStatus(rig, finished, "urgent too"), 2);
                });
                rig.WaitUntilIdle();

                Assert.Equal(new[] { "first", "urgent", "urgent too", "late" }, finished);
            }
        }

        [Fact]
        public void AbortDropsAWaitingOperationAndTheCallbackOfTheRunningOne()
        {
            using (var rig = new Rig().Start())
            {
                var finished = new List<string>();
                // Counts the requests so far, so RequestsSince sees only the traffic of this test.
                var answered = rig.Device.Requests.Length;
                var connection = ((Session)rig.Session).Connection;
                rig.Loop.Invoke(() =>
                {
                    var running = GetStatus(rig, finished, "running");
                    var waiting = GetStatus(rig, finished, "waiting");
                    // Without a priority, running starts at once and the other two queue behind
                    // it.
                    connection.Execute(running);
                    connection.Execute(waiting);
                    connection.Execute(GetStatus(rig, finished, "next"));
                    // Aborting waiting removes it from the queue. Aborting running cannot recall
                    // its sent request, so only its callback is dropped and next follows after the
                    // reply. That is why two status requests appear but only next is listed.
                    connection.Abort(waiting);
                    connection.Abort(running);
                });
                rig.WaitUntilIdle();

                // The running request still got its answer before the next one was sent.
                Assert.Equal(new[] { "next" }, finished);
                Assert.Equal(new byte[] { 0xFD, 0xFD }, rig.RequestsSince(answered));

                // One that waits out a busy error has nothing in flight and ends at its abort.
                rig.Sid.XcpApplicationProtocolConfiguration.MinBusyDelay = System.TimeSpan.FromSeconds(5);
                // The next status request never reaches the device and gets this error reply
                // instead. With the five-second minimum delay set above, busy is left waiting to
                // retry.
                rig.Bus.InterceptNext(request => request[0] == 0xFD, new byte[] { 0xFE, 0x10 });
                var busy = GetStatus(rig, finished, "busy");
                rig.Loop.Invoke(() =>
                {
                    connection.Execute(busy);
                    connection.Execute(GetStatus(rig, finished, "after busy"));
                });
                // The error passes the transport channel, then the reader: one posted call each.
                rig.Loop.Invoke(() => { });
                // Posted after the two empty calls, so busy is already waiting when it is aborted
                // and its callback never adds a name.
                rig.Loop.Invoke(() => connection.Abort(busy));
                rig.WaitUntilIdle();
                Assert.Equal(new[] { "next", "after busy" }, finished);
            }
        }

        [Fact]
        public void FailurePastTheRetryLimitIsPassedOn()
        {
            using (var rig = new Rig().Start())
            {
                var failed = new System.Threading.ManualResetEventSlim();
                // The device stops answering, so every attempt runs past MaxResponseTime until the
                // retry limit is passed.
                rig.Device.IsAnswering = false;
                rig.Loop.Invoke(() =>
                {
                    var connection = ((Session)rig.Session).Connection;
                    // Subscribed on the loop thread before Execute, so the event cannot fire
                    // before the handler is attached.
                    connection.CommunicationFailed += failed.Set;
                    connection.Execute(GetStatus(rig, new List<string>(), "lost"));
                });

                // Wait returns false after WaitLimit, which fails the test if the event never
                // came.
                Assert.True(failed.Wait(Rig.WaitLimit));
            }
        }
    }
}
