/*
 * Runs the firmware loader against the device and checks how each load ends, what it wrote and
 * which requests it sent. Load chains the steps the loader needs: GetPlatformId compares the
 * image's platform with the device's; then StartLoading reports states and written byte counts and
 * asks for a programming login, after which ContinueLoadAfterSecurityLogin resumes the load. The
 * report callback turns each ending (finished, failed or mismatched) into one string for Await.
 * Start lets a test change the device before the session connects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;
using Xunit;

namespace Obtanix.Xcp.Tests
{
    /// <summary>Job firmware load, and the checks that stop a load.</summary>
    public class FirmwareTests
    {
        /// <summary>
        /// A 40-byte softboot that counts up and a 100-byte application that counts down, so
        /// written memory can be compared byte for byte.
        /// </summary>
        private static readonly byte[] Softboot = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
        private static readonly byte[] Application = Enumerable.Range(0, 100).Select(i => (byte)(255 - i)).ToArray();

        private static Stubs.Firmware Image(string platformId = "DEMO-PLATFORM")
        {
            // The softboot goes to 0x8000 and the single application block to 0x9000.
            return new Stubs.Firmware(platformId, 0x8000, Softboot, new KeyValuePair<uint, byte[]>(0x9000, Application));
        }

        /// <summary>
        /// Loads as the example does and returns how it ended. A failed programming login is
        /// recorded among the states and the load goes on regardless, so the device must refuse it.
        /// </summary>
        private static string Load(Rig rig, Stubs.Firmware firmware, List<string> states, List<int> written, string password = "calibrate")
        {
            // Declared first so that the callbacks built below can refer to the loader they belong
            // to.
            FirmwareLoader loader = null;
            return rig.Await<string>(report =>
            {
                loader = new FirmwareLoader(() => report("finished"), failure => report("failed: " + failure));
                // On a platform mismatch only the last callback runs, so StartLoading is never
                // called.
                loader.GetPlatformId(firmware, new Network(rig.Session), rig.Session,
                    () => loader.StartLoading(states.Add, factory =>
                    {
                        var login = factory.CreateSecurityLoginOperation();
                        // Level 1 is the one named Calibration in the Rig's security descriptor.
                        login.Level = rig.Sid.SecurityDescriptor.SecurityLevels.First(l => l.Number == 1);
                        login.Password = password;
                        login.Login(loader.ContinueLoadAfterSecurityLogin, failure =>
                        {
                            states.Add("login failed: " + failure);
                            // The login failure is therefore the first recorded state, which
                            // WrongPasswordLeavesProgrammingLocked checks.
                            loader.ContinueLoadAfterSecurityLogin();
                        });
                    }, written.Add, () => { }),
                    () => report("mismatched"));
            });
        }

        private static Rig Start(Action<XcpSlave> setUp)
        {
            var rig = new Rig();
            // setUp runs before Start, so the device is configured before the session connects.
            setUp(rig.Device);
            return rig.Start();
        }

        [Fact]
        public void ProtectedLoadLogsInProgramsTheDeviceAndDisconnects()
        {
            // Calibration and programming are both protected, so the load needs the programming
            // login.
            using (var rig = Start(d => d.ProtectedResources = XcpSlave.CalPag | XcpSlave.Pgm))
            {
                var states = new List<string>();
                var written = new List<int>();
                // A status query that failed is asked again at the next load.
                rig.Bus.InterceptNext(request => request[0] == 0xFD, new byte[] { 0xFE, 0x20 });
                Assert.Equal("failed: GetStatus for Xcp Security failed.", Load(rig, Image(), states, written));
                // Counted after the failed load, so the step check sees only the second load.
                var answered = rig.Device.Requests.Length;

                Assert.Equal("finished", Load(rig, Image(), states, written));

                // Keeps only these request codes, each once, in the order each first appears, so
                // the check covers the order of these steps and nothing else.
                var steps = new byte[] { 0xF8, 0xF7, 0xCC, 0xF0, 0xD2, 0xD1, 0xD0, 0xC8, 0xCF };
                Assert.Equal(steps, rig.RequestsSince(answered).Where(steps.Contains).Distinct());
                Assert.Equal(Softboot, rig.Device.Memory.Skip(0x8000).Take(Softboot.Length));
                Assert.Equal(Application, rig.Device.Memory.Skip(0x9000).Take(Application.Length));
                Assert.Contains("Verifying application...", states);
                // The last reported count is the total of 140 bytes: 40 of softboot plus 100 of
                // application.
                Assert.Equal(Softboot.Length + Application.Length, written.Last());
                rig.WaitFor("disposed");
            }
        }

        [Fact]
        public void LoadStopsForAnotherPlatformOrADeviceThatCannotProgram()
        {
            using (var rig = new Rig().Start())
            {
                // Another platform id takes the mismatch path, and the load does not start.
                Assert.Equal("mismatched", Load(rig, Image("OTHER-PLATFORM"), new List<string>(), new List<int>()));
            }
            using (var rig = Start(d => d.SupportsProgramming = false))
            {
                var answered = rig.Device.Requests.Length;
                // The refusal comes before the request with code 0xCC is ever sent.
                Assert.Equal("failed: The device does not support application loading.", Load(rig, Image(), new List<string>(), new List<int>()));
                Assert.DoesNotContain((byte)0xCC, rig.RequestsSince(answered));
            }
            using (var rig = Start(d => d.SupportsMasterBlockModePgm = false))
            {
                var states = new List<string>();
                Assert.Equal("failed: The device does not support application loading.", Load(rig, Image(), states, new List<int>()));
                // Here the refusal comes after the softboot state was reported, and 0xD1 is never
                // sent at all.
                Assert.Equal("Starting softboot...", states.Last());
                Assert.DoesNotContain((byte)0xD1, rig.Device.Requests);
            }
        }

        [Fact]
        public void WrongPasswordLeavesProgrammingLocked()
        {
            using (var rig = Start(d => d.ProtectedResources = XcpSlave.CalPag | XcpSlave.Pgm))
            {
                var states = new List<string>();
                var answered = rig.Device.Requests.Length;

                // The wrong password fails the login, the load continues anyway, and the device
                // refuses the programming step.
                Assert.Equal("failed: Error preparing programming.", Load(rig, Image(), states, new List<int>(), "develop"));
                Assert.Equal("login failed: Error unlocking XCP resource Pgm.  Please verify that your password is correct and that you are using the correct security library.", states[0]);
                Assert.DoesNotContain((byte)0xD2, rig.RequestsSince(answered));
                // The application area of device memory is left all zero.
                Assert.All(rig.Device.Memory.Skip(0x9000).Take(Application.Length), b => Assert.Equal(0, b));
            }
        }
    }
}
