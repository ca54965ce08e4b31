/*
 * Tests trial counting and passcode registration. Each test instance points the XDG data and
 * config variables at its own temporary folder, so every Fact starts with no trial counter,
 * license or machine identity from earlier runs. The tests then drive TrialUsage and Licensing
 * only through files in Licensing.DataPath.
 */
using System;
using System.IO;
using Xunit;

namespace ObsaZa.Tests {
    public class LicensingTests {
        /// <summary>
        /// xUnit builds a new instance for each Fact, so each test gets a new random folder. The
        /// assertion confirms that Licensing.DataPath really follows XDG_DATA_HOME; without that,
        /// the tests would use the real user's data.
        /// </summary>
        public LicensingTests() {
            string temp = Path.Combine(Path.GetTempPath(), "ObsaZa.Tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config"));
            Assert.StartsWith(temp, Licensing.DataPath);
        }

        [Fact]
        public void TrialAllowsFiveCalculationsThenRefuses() {
            string[] messages = {
                "4 free trial calculations remain.", "3 free trial calculations remain.", "2 free trial calculations remain.",
                "1 free trial calculation remains.", "Last trial calculation completed. You can print this result; register to calculate another."
            };
            // With an empty data folder the trial starts full. Each of the five Consume calls
            // succeeds and counts down 4, 3, 2, 1, 0, and the singular wording appears at 1. The
            // sixth call is refused with 0 left.
            Assert.Equal(5, TrialUsage.Remaining);
            for (int i = 0; i < 5; i++) {
                int remaining; string message;
                Assert.True(TrialUsage.Consume(out remaining, out message));
                Assert.Equal(4 - i, remaining);
                Assert.Equal(messages[i], message);
                Assert.Equal(4 - i, TrialUsage.Remaining);
            }
            int left; string refusal;
            Assert.False(TrialUsage.Consume(out left, out refusal));
            Assert.Equal(0, left);
            Assert.StartsWith("All five trial calculations have been used", refusal);
            Assert.Equal(0, TrialUsage.Remaining);
        }

        [Fact]
        public void DamagedTrialCounterIsRefused() {
            Directory.CreateDirectory(Licensing.DataPath);
            // Four bytes that are not a valid counter must lock the trial at zero rather than
            // reset it to five.
            File.WriteAllBytes(Path.Combine(Licensing.DataPath, "trial_usage_2026.dat"), new byte[] { 1, 2, 3, 4 });
            int remaining; string message;
            Assert.False(TrialUsage.Consume(out remaining, out message));
            Assert.Equal(0, remaining);
            Assert.Contains("could not be read", message);
            Assert.Equal(0, TrialUsage.Remaining);
        }

        [Fact]
        public void RegistrationRefusesBadPasscodes() {
            // Eight characters fail the length and format rule.
            Assert.Equal("Enter a nine-character passcode: cms followed by six digits.", Licensing.Activate("cms12345").Message);
            Directory.CreateDirectory(Licensing.DataPath);
            // A fixed identity makes Licensing.UserId predictable. The passcode cms000000 has the
            // right shape but does not match that identity. After the refusal no license file may
            // exist, and Load must fall back to the demo edition.
            File.WriteAllText(Path.Combine(Licensing.DataPath, "machine_identity.txt"), "0123456789abcdef0123456789abcdef");
            LicenseInfo refused = Licensing.Activate("cms000000");
            Assert.False(refused.Activated);
            Assert.Equal("Passcode does not match this computer's User ID (" + Licensing.UserId + ").", refused.Message);
            Assert.False(File.Exists(Licensing.LicensePath));
            Assert.Equal("demo", Licensing.Load().Edition);
        }
    }
}
