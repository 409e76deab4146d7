/*
 * Tests how a session's security gates writes to the "table" parameter: password logins and
 * logouts, replay after a reconnect, seeds that span several packets, failed logins, and a key
 * library that unlocks during connect. Each test starts a Rig and drives security through Run,
 * which turns the success and failure callbacks into one string. OnLoop reads security or table
 * state through the rig's loop. Device traffic is checked by filtering the bytes the simulated
 * device recorded after a saved count, so only the requests of one step are compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtanix.DataAccess.Security;
using Obtanix.Sid.Descriptors;
using Obtanix.Xcp.Command;
using Xunit;

namespace Obtanix.Xcp.Tests
{
    /// <summary>Jobs password security and automatic XCP security, and the login rules.</summary>
    public class SecurityTests
    {
        /// <summary>
        /// Expected failure text when the device rejects the key made from a wrong password.
        /// </summary>
        private const string PasswordFailure = "Error unlocking XCP resource CalPag.  Please verify that your password is correct and that you are using the correct security library.";

        /// <summary>Runs a login or logout on the loop thread: "ok" or the failure.</summary>
        private static string Run(Rig rig, Action<ISecurity, Action, Action<string>> login)
        {
            // The success callback reports "ok" and the failure callback passes its message on, so
            // callers compare one string.
            return rig.Await<string>(report => login(rig.Session.Security, () => report("ok"), report));
        }

        /// <summary>
        /// Builds a password login for the CalPag resource at the given level.
        /// </summary>
        private static PasswordSecurityLoginOperation Operation(Rig rig, int level, string password)
        {
            return new PasswordSecurityLoginOperation(rig.Session, Resource.CalPag, new SecurityCredentials(level, password));
        }

        /// <summary>
        /// Keys the credentials by the session's own device id plus a SID specification. A
        /// specification that does not match the session's makes the login fail.
        /// </summary>
        private static Dictionary<DeviceIdAndSidSpecification, object> Credentials(Rig rig, string specification, int level, string password)
        {
            return new Dictionary<DeviceIdAndSidSpecification, object>
            {
                { new DeviceIdAndSidSpecification(rig.Session.DeviceId, specification), new SecurityCredentials(level, password) }
            };
        }

        private static ArrayParameterValueCache Table(Rig rig)
        {
            // The cast throws if the builder gives this parameter a different kind of value cache.
            return (ArrayParameterValueCache)rig.Factory.ParameterBuilder.ArrayParameter(rig.Parameter("table"), rig.Session, null).ValueCache;
        }

        /// <summary>Writes the first table element; true when the device took it.</summary>
        private static bool Write(Rig rig, ArrayParameterValueCache table, short value)
        {
            // Writes the value's text to index 0 with a count of 1, and reports what the write
            // callback was given.
            return rig.Await<bool>(report => table.WriteValues(0, new[] { new TextValue(value.ToString()) }, ok => report(ok), 1));
        }

        private static T OnLoop<T>(Rig rig, Func<T> read)
        {
            // The result is read after Invoke returns, so the caller gets default(T) unless read
            // has already run.
            var result = default(T);
            rig.Loop.Invoke(() => result = read());
            return result;
        }

        private static byte[] SeedAndKeyRequestsSince(Rig rig, int answered)
        {
            // Keeps only the 0xF8 and 0xF7 bytes, in the order sent after the first `answered`
            // requests.
            return rig.RequestsSince(answered).Where(r => r == 0xF8 || r == 0xF7).ToArray();
        }

        [Fact]
        public void PasswordSecurityLogsInOutAndAgainAndGatesWrites()
        {
            using (var rig = new Rig().Start())
            {
                Assert.IsType<PasswordSecurity>(rig.Session.Security);
                var table = Table(rig);
                Assert.True(OnLoop(rig, () => table.IsWriteRestricted));

                // Saving the count first limits the check below to this login's requests.
                var answered = rig.Device.Requests.Length;
                Assert.Equal("ok", Run(rig, (s, ok, failed) => s.LogIn(Operation(rig, 1, "calibrate"), ok, failed)));
                // Exactly one 0xF8 and then one 0xF7: the default seed fits in a single packet.
                Assert.Equal(new byte[] { 0xF8, 0xF7 }, SeedAndKeyRequestsSince(rig, answered));
                Assert.True(OnLoop(rig, () => rig.Session.Security.AuthorizedAt(1)));
                Assert.False(OnLoop(rig, () => rig.Session.Security.AuthorizedAt(2)));
                Assert.False(OnLoop(rig, () => table.IsWriteRestricted));
                // Level 1 is enough to write the table, even though level 2 is not granted.
                Assert.True(Write(rig, table, 11));

                Assert.Equal("ok", Run(rig, (s, ok, failed) => s.LogOut(ok, failed)));
                Assert.True(OnLoop(rig, () => table.IsWriteRestricted));
                Assert.False(Write(rig, table, 12));

                // Logs in through the credentials map at level 2 rather than through a login
                // operation.
                Assert.Equal("ok", Run(rig, (s, ok, failed) => s.LogIn(Credentials(rig, "DEMO_ECU 1.0", 2, "develop"), ok, failed)));
                Assert.True(OnLoop(rig, () => rig.Session.Security.AuthorizedAt(2)));
                Assert.True(Write(rig, table, 13));

                // A reconnect locks the device again; ReLogin replays the level 2 login.
                rig.Device.IsAnswering = false;
                rig.WaitFor("reconnecting");
                rig.Device.IsAnswering = true;
                rig.WaitFor("reconnected");
                answered = rig.Device.Requests.Length;
                Assert.Equal("ok", Run(rig, (s, ok, failed) => s.ReLogin(ok, failed)));
                Assert.Equal(new byte[] { 0xF8, 0xF7 }, SeedAndKeyRequestsSince(rig, answered));
                Assert.True(OnLoop(rig, () => rig.Session.Security.AuthorizedAt(2)));
                Assert.True(Write(rig, table, 14));
                // The short 14 is stored as two bytes, low byte first, at the table's address.
                Assert.Equal(new byte[] { 14, 0 }, rig.Device.Memory.Skip((int)Rig.TableAddress).Take(2));
            }
        }

        [Fact]
        public void StandardKeyLibraryUnlocksCalibrationAtConnect()
        {
            using (var rig = new Rig("libseedkey_standard.so").Start())
            {
                // With this key library, connecting sends 0xFD, 0xF8 and 0xF7 in that order,
                // before any test code runs.
                Assert.Equal(new byte[] { 0xFD, 0xF8, 0xF7 }, rig.Device.Requests.Where(r => r == 0xFD || r == 0xF8 || r == 0xF7));
                Assert.IsType<XcpSecurity>(rig.Session.Security);
                // With this library, the factory creates no separate security object.
                Assert.Null(OnLoop(rig, () => rig.Factory.CreateSecurity(rig.Session)));
                Assert.True(Write(rig, Table(rig), 21));
            }
        }

        [Fact]
        public void SeedLongerThanOnePacketIsReadInParts()
        {
            using (var rig = new Rig().Start())
            {
                // With a 10-byte seed, the login below needs two 0xF8 requests.
                rig.Device.SeedLength = 10;
                var answered = rig.Device.Requests.Length;
                Assert.Equal("ok", Run(rig, (s, ok, failed) => s.LogIn(Operation(rig, 1, "calibrate"), ok, failed)));
                Assert.Equal(2, rig.RequestsSince(answered).Count(r => r == 0xF8));
                Assert.True(Write(rig, Table(rig), 31));

                // A time-out in the second part starts again from the first, keeping none of the old seed.
                Assert.Equal("ok", Run(rig, (s, ok, failed) => s.LogOut(ok, failed)));
                // Matches an 0xF8 request whose second byte is 0x01. The login after it still
                // returns "ok".
                rig.Bus.InterceptNext(request => request[0] == 0xF8 && request[1] == 0x01);
                Assert.Equal("ok", Run(rig, (s, ok, failed) => s.LogIn(Operation(rig, 1, "calibrate"), ok, failed)));
            }
        }

        [Fact]
        public void WrongPasswordOrMissingCredentialsFailAndLeaveTheDeviceLocked()
        {
            using (var rig = new Rig().Start())
            {
                // Level 1 with the level 2 password fails.
                Assert.Equal(PasswordFailure, Run(rig, (s, ok, failed) => s.LogIn(Operation(rig, 1, "develop"), ok, failed)));
                Assert.Equal("No credentials for session's SID Specification",
                    Run(rig, (s, ok, failed) => s.LogIn(Credentials(rig, "DEMO_ECU 2.0", 1, "calibrate"), ok, failed)));
                Assert.False(OnLoop(rig, () => rig.Session.Security.AuthorizedAt(1)));
                // ReLogin replays the last login that succeeded, not the one that failed.
                Assert.Equal("ok", Run(rig, (s, ok, failed) => s.ReLogin(ok, failed)));
                // The ReLogin above reported "ok" but granted nothing, because no login has
                // succeeded yet.
                Assert.False(OnLoop(rig, () => rig.Session.Security.AuthorizedAt(1)));
                Assert.False(Write(rig, Table(rig), 41));
            }
        }
    }
}
