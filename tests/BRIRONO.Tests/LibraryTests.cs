/*
 * Unit tests for library code that needs no native engine: Settings persistence and auth
 * splitting, password scoring and salted hashing on Company and User, SynchronizationHelper on a
 * thread with no context, and binary message and enum text round trips. Settings tests first touch
 * TestSettingsDir, whose static constructor redirects the config folder before any Settings call
 * can resolve it.
 */
using System;
using System.IO;
using System.Linq;
using BRIRONO.Conference.Framework.ClientCommLib;
using BRIRONO.Shared.UtilityLib;
using Xunit;

namespace BRIRONO.Tests
{
    /// <summary>
    /// Points the settings folder (ApplicationData) at a temporary one for the whole test run.
    /// </summary>
    internal static class TestSettingsDir
    {
        /// <summary>
        /// A new GUID per run keeps runs apart and away from leftover folders. The "N" format gives
        /// 32 hex digits without dashes.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "brirono-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs once, before Root is first read or Use is first called. On Unix, .NET resolves
        /// ApplicationData from XDG_CONFIG_HOME, so this must happen before Settings first looks up
        /// that folder.
        /// </summary>
        static TestSettingsDir()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        /// <summary>
        /// The body is empty on purpose: calling it only forces the static constructor to run.
        /// </summary>
        public static void Use() { }

        public static string SavedFileText()
        {
            // Single throws if zero files or more than one file match, so exactly one saved
            // settings file must exist anywhere below Root.
            string file = Directory.GetFiles(Root, "*BRIRONO_CF_App.json", SearchOption.AllDirectories).Single();
            return File.ReadAllText(file);
        }
    }

    public class SettingsTests
    {
        /// <summary>
        /// Runs before every test in the class, so the redirect is in place before Save or Load.
        /// </summary>
        public SettingsTests() { TestSettingsDir.Use(); }

        [Fact]
        public void SavedSettingsLoadBackWithTheAuthEncrypted()
        {
            var s = new Settings { KioCallUrl = "ws://127.0.0.1:1/ws", ShowStats = true };
            s.LastAuthUser = "bob";
            s.LastAuthPass = "s3cret-pw";
            s.Save();

            string text = TestSettingsDir.SavedFileText();
            // Neither the user name nor the password may appear as plain text in the saved file.
            Assert.DoesNotContain("s3cret-pw", text);
            Assert.DoesNotContain("bob", text);

            var loaded = Settings.Load();
            Assert.Equal("ws://127.0.0.1:1/ws", loaded.KioCallUrl);
            Assert.True(loaded.ShowStats);
            Assert.Equal("bob", loaded.LastAuthUser);
            Assert.Equal("s3cret-pw", loaded.LastAuthPass);
            // LastAuth joins the user and the password with a newline.
            Assert.Equal("bob\ns3cret-pw", loaded.LastAuth);
        }

        [Fact]
        public void AuthWithoutPasswordPartGivesEmptyPassword()
        {
            // With no newline, the whole string is the user and the password is empty. Setting the
            // password afterwards rebuilds LastAuth as "user\npass".
            var s = new Settings { LastAuth = "bob" };
            Assert.Equal("bob", s.LastAuthUser);
            Assert.Equal(string.Empty, s.LastAuthPass);
            s.LastAuthPass = "pw";
            Assert.Equal("bob\npw", s.LastAuth);
        }

        [Fact]
        public void LastCameraSkipsMonitorsAndNone()
        {
            var s = new Settings();
            s.SelectedVideoDevice = "cam1";
            s.SelectedVideoDevice = BrironoCFApi.VIDDEVICE_PRIMARY_MONITOR;
            // Setting the none id changes neither remembered value. The monitor id is remembered
            // only as the last video device, never as the last camera.
            s.SelectedVideoDevice = BrironoCFApi.VIDDEVICE_NONE;
            Assert.Equal("cam1", s.LastSelectedCamera);
            Assert.Equal(BrironoCFApi.VIDDEVICE_PRIMARY_MONITOR, s.LastSelectedVideoDevice);

            s.SelectedVideoDevice = "cam2";
            Assert.Equal(BrironoCFApi.VIDDEVICE_PRIMARY_MONITOR, s.LastSelectedVideoDevice);
            Assert.Equal("cam1", s.LastSelectedCamera);
        }
    }

    public class DbMetaTests
    {
        /// <summary>
        /// With a minimum length of 6, "abc" (3 chars) is Invalid and "abcdef" (exactly 6) is
        /// VeryWeak. The last two rows show a non-None CharCheck fixing the score of twelve
        /// repeated letters at VeryWeak or Invalid, whatever the length.
        /// </summary>
        [Theory]
        [InlineData(PasswordCharCheck.None, "abc", PasswordScore.Invalid)]
        [InlineData(PasswordCharCheck.None, "abcdef", PasswordScore.VeryWeak)]
        [InlineData(PasswordCharCheck.None, "abcdefghij", PasswordScore.Weak)]
        [InlineData(PasswordCharCheck.None, "Abcdef1", PasswordScore.Medium)]
        [InlineData(PasswordCharCheck.None, "Abcdefghi1!", PasswordScore.VeryStrong)]
        [InlineData(PasswordCharCheck.VeryWeak, "aaaaaaaaaaaa", PasswordScore.VeryWeak)]
        [InlineData(PasswordCharCheck.Invalid, "aaaaaaaaaaaa", PasswordScore.Invalid)]
        internal void PasswordScoreFollowsThePolicy(PasswordCharCheck check, string password, PasswordScore expected)
        {
            // Only the minimum length and the character check are set. Every other policy field
            // keeps its default.
            var company = new Company { PasswordPolicy_MinLength = 6, PasswordPolicy_CharCheck = check };
            Assert.Equal(expected, company.GetPasswordScore(password));
        }

        [Fact]
        public void UserAuthChecksTheSaltedHash()
        {
            var user = new User();
            user.SetPass("correct horse");
            Assert.True(user.Auth("correct horse"));
            // Dropping one character must fail, so the check compares against the whole password.
            Assert.False(user.Auth("correct hors"));

            var other = new User();
            other.SetPass("correct horse");
            // The same password gives different hashes for two users, so each SetPass call picks
            // its own salt.
            Assert.NotEqual(user.PassHash, other.PassHash);
        }
    }

    public class SynchronizationHelperTests
    {
        [Fact]
        public void HelperMadeOnAThreadWithoutAContextRunsItsActions()
        {
            SynchronizationHelper helper = null;
            // A newly started thread has no SynchronizationContext, and it has ended before the
            // helper is used.
            var thread = new System.Threading.Thread(() => helper = new SynchronizationHelper());
            thread.Start();
            thread.Join();

            bool sent = false;
            // The flag is checked right after the call, so Invoke must run the action before it
            // returns.
            helper.Invoke(() => sent = true);
            Assert.True(sent);
            using (var posted = new System.Threading.ManualResetEventSlim())
            {
                // InvokeAsync may run the action elsewhere, so the test waits up to 5 seconds for
                // the event.
                helper.InvokeAsync(posted.Set);
                Assert.True(posted.Wait(5000));
            }
        }
    }

    public class MessageTests
    {
        [Fact]
        public void InCallPingRoundTripsItsChannel()
        {
            // Casting the result of FromBinary shows that the command byte picks
            // InCallPingBinaryMessage when the message is decoded.
            var back = (InCallPingBinaryMessage)BinaryMessageBase.FromBinary(new InCallPingBinaryMessage(0x0102030405060708L).ToBinary());
            Assert.Equal(0x0102030405060708L, back.ChannelId);

            byte[] none = new InCallPingBinaryMessage(null).ToBinary();
            // A null channel is written as the command byte alone.
            Assert.Equal(new byte[] { (byte)BinaryMessageCommand.InCallPing }, none);
            Assert.Null(((InCallPingBinaryMessage)BinaryMessageBase.FromBinary(none)).ChannelId);

            // Empty input gives a message whose command is Invalid, and no exception is thrown.
            Assert.Equal(BinaryMessageCommand.Invalid, BinaryMessageBase.FromBinary(new byte[0]).Command);
        }

        [Fact]
        public void TerminateReasonHasItsText()
        {
            Assert.Equal("Username and/or Password are incorrect.", TerminateReason.InvalidCredentials.GetStringValue());
            // This pins the enum's numeric value as well as its text.
            Assert.Equal(4006, (int)TerminateReason.InvalidCredentials);
            // Unknown has no text, so GetStringValue gives an empty string.
            Assert.Equal(string.Empty, TerminateReason.Unknown.GetStringValue());
        }
    }
}
