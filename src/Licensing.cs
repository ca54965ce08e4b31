/*
 * Decides whether the desktop calculator runs registered or as a limited trial. Licensing derives
 * a six-digit User ID from a machine identifier and computes the passcode that matches it. It
 * checks entered passcodes and stores an accepted one in a text file under the per-user local data
 * folder, and Load verifies that file again at each start. TrialUsage keeps a count of used
 * calculations in a file encrypted with Windows DPAPI for the current user. The count is capped at
 * Limit, and a lock serializes reads and increments.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ObsaZa {
    /// <summary>
    /// Result of a verification or load; the field defaults describe an unactivated demo state, and
    /// the methods below fill in UserId and Message.
    /// </summary>
    internal sealed class LicenseInfo {
        public bool Activated;
        public string Edition = "demo";
        public string Customer = "";
        public string Expires = "";
        public string Message = "";
        public string UserId = "";
    }

    internal static class Licensing {
        /// <summary>
        /// Root folder for everything persisted: registration file, fallback machine identity,
        /// trial counter and the WebView2 profile.
        /// </summary>
        public static string DataPath {
            get {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LANRERIA Incorporated", "IxveMex Ambulance Calculator 2026");
            }
        }
        public static string LicensePath { get { return Path.Combine(DataPath, "cms_registration.txt"); } }
        /// <summary>
        /// Recomputed on every read, so the registry or identity file is consulted each time.
        /// </summary>
        public static string UserId { get { return GetUserId(); } }

        /// <summary>
        /// Prefers the Windows MachineGuid. If that is absent or unreadable, it falls back to a
        /// random GUID kept in machine_identity.txt. If that file cannot be used, it falls back to
        /// machine name plus user name, so some source string always exists before hashing.
        /// </summary>
        private static string GetUserId() {
            string source = "";
            try {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    source = Convert.ToString(k == null ? null : k.GetValue("MachineGuid")) ?? "";
            } catch { }
            if (String.IsNullOrWhiteSpace(source)) {
                string path = Path.Combine(DataPath, "machine_identity.txt");
                try {
                    Directory.CreateDirectory(DataPath);
                    if (File.Exists(path)) source = File.ReadAllText(path).Trim();
                    // A missing, blank or too-short stored value is replaced by a fresh
                    // 32-hex-digit GUID and written back, so later calls reuse it.
                    if (source.Length < 8) {
                        source = Guid.NewGuid().ToString("N");
                        File.WriteAllText(path, source, Encoding.UTF8);
                    }
                } catch {
                    source = Environment.MachineName + "|" + Environment.UserName;
                }
            }
            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("IxveMex-Ambulance-2026|" + source));
            // Takes the first four hash bytes as an unsigned integer in machine byte order.
            uint value = BitConverter.ToUInt32(hash, 0);
            // Modulo 900000 plus 100000 keeps the result within 100000–999999, so it always has
            // six digits; for example 4000000 % 900000 = 400000, plus 100000 gives 500000.
            return (100000u + (value % 900000u)).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits the ID into three two-digit pairs, adds 17, 13 and 11 to them in turn, keeps the
        /// last two digits of each and prefixes cms. For 123456 the pairs 12, 34 and 56 become 29,
        /// 47 and 67, giving cms294767; a pair of 95 wraps to (95+17)%100 = 12.
        /// </summary>
        internal static string ExpectedPasscode(string userId) {
            // Throws rather than returning, so callers must pass a valid ID; GetUserId output
            // always satisfies this.
            if (userId == null || userId.Length != 6 || !Regex.IsMatch(userId, "^[0-9]{6}$"))
                throw new ArgumentException("User ID must contain six digits.");
            int[] weights = { 17, 13, 11 };
            var code = new StringBuilder("cms");
            for (int i = 0; i < 3; i++) {
                int pair = Int32.Parse(userId.Substring(i * 2, 2), System.Globalization.CultureInfo.InvariantCulture);
                code.Append(((pair + weights[i]) % 100)
                    .ToString("D2", System.Globalization.CultureInfo.InvariantCulture));
            }
            return code.ToString();
        }

        /// <summary>
        /// Format failures and mismatches come back with Activated false and an explanatory
        /// Message, and only a match yields the pro edition. Surrounding whitespace and letter case
        /// are ignored.
        /// </summary>
        public static LicenseInfo Verify(string passcode) {
            string userId = UserId;
            var info = new LicenseInfo { UserId = userId };
            string normalized = (passcode ?? "").Trim();
            // The format check runs first, so ExpectedPasscode is compared only with plausible
            // input; CMS123456 passes here because of IgnoreCase.
            if (!Regex.IsMatch(normalized, "^cms[0-9]{6}$", RegexOptions.IgnoreCase)) {
                info.Message = "Enter a nine-character passcode: cms followed by six digits.";
                return info;
            }
            string expected = ExpectedPasscode(userId);
            if (!String.Equals(normalized, expected, StringComparison.OrdinalIgnoreCase)) {
                info.Message = "Passcode does not match this computer's User ID (" + userId + ").";
                return info;
            }
            return new LicenseInfo {
                UserId = userId,
                Edition = "pro",
                Customer = "This computer",
                Expires = "",
                Activated = true,
                Message = "Successful Registration — Full Calculator activated on this computer."
            };
        }

        /// <summary>
        /// Checks the stored passcode against the current User ID instead of taking the file at its
        /// word, so a file that does not match gives an unactivated result with a mismatch message.
        /// A missing file or a read error falls through to the demo defaults.
        /// </summary>
        public static LicenseInfo Load() {
            try {
                if (File.Exists(LicensePath)) {
                    return Verify(File.ReadAllText(LicensePath, Encoding.UTF8));
                }
            } catch { }
            return new LicenseInfo {
                Edition = "demo",
                UserId = UserId,
                Message = "Five free individual calculations. Enter your cms + six-digit passcode to activate unlimited use."
            };
        }

        /// <summary>
        /// The passcode is saved only after Verify succeeds, trimmed and lower-cased, so Load's
        /// case-insensitive check matches it later.
        /// </summary>
        public static LicenseInfo Activate(string passcode) {
            LicenseInfo info = Verify(passcode);
            if (!info.Activated)
                return info;
            try {
                Directory.CreateDirectory(DataPath);
                File.WriteAllText(LicensePath, passcode.Trim().ToLowerInvariant(), Encoding.UTF8);
            } catch (Exception exc) {
                // A write failure returns a fresh unactivated result, so the caller does not
                // switch to registered even though the passcode was right.
                return new LicenseInfo { UserId = UserId, Message = "Correct passcode, but registration could not be saved: " + exc.Message };
            }
            return info;
        }
    }

    /// <summary>
    /// The counter file holds the used count as ASCII digits, encrypted per Windows user with a
    /// fixed entropy value. Gate makes Remaining and Consume's read-then-write atomic within this
    /// process.
    /// </summary>
    internal static class TrialUsage {
        public const int Limit = 5;
        private static readonly object Gate = new object();

        private static string CounterPath {
            get { return Path.Combine(Licensing.DataPath, "trial_usage_2026.dat"); }
        }

        private static byte[] Entropy {
            get { return Encoding.UTF8.GetBytes("LANRERIA-IxveMex-Ambulance-2026-Trial-v1"); }
        }

        /// <summary>
        /// Returns true with used 0 when no file exists. A decryption failure, non-digit text, or a
        /// value outside 0..Limit returns false and leaves used at Limit, so failures count as an
        /// exhausted trial.
        /// </summary>
        private static bool Read(out int used, out string error) {
            used = Limit;
            error = "";
            try {
                if (!File.Exists(CounterPath)) { used = 0; return true; }
                byte[] protectedBytes = File.ReadAllBytes(CounterPath);
                byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                string text = Encoding.ASCII.GetString(plainBytes);
                int parsed;
                // NumberStyles.None rejects signs, spaces and separators, so only plain digits
                // parse.
                if (!Int32.TryParse(text, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed) || parsed < 0 || parsed > Limit)
                    throw new InvalidDataException("Trial data is invalid.");
                used = parsed;
                return true;
            } catch (Exception exc) {
                error = "The trial counter could not be read. Please register or contact support. " + exc.Message;
                return false;
            }
        }

        public static int Remaining {
            get {
                int used; string ignored;
                // An unreadable counter reports zero remaining.
                lock (Gate) return Read(out used, out ignored) ? Limit - used : 0;
            }
        }

        /// <summary>
        /// Refuses when the counter is unreadable or already at Limit; otherwise it writes the
        /// count plus one and reports what remains. For example, used 3 becomes 4 and reports 1
        /// remaining.
        /// </summary>
        public static bool Consume(out int remaining, out string message) {
            lock (Gate) {
                int used; string error;
                if (!Read(out used, out error)) {
                    remaining = 0; message = error; return false;
                }
                if (used >= Limit) {
                    remaining = 0;
                    message = "All five trial calculations have been used. Register to calculate more estimates.";
                    return false;
                }
                try {
                    Directory.CreateDirectory(Licensing.DataPath);
                    int next = used + 1;
                    byte[] plain = Encoding.ASCII.GetBytes(next.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(CounterPath, protectedBytes);
                    remaining = Limit - next;
                    message = remaining == 0 ? "Last trial calculation completed. You can print this result; register to calculate another."
                        : remaining == 1 ? "1 free trial calculation remains." : remaining + " free trial calculations remain.";
                    return true;
                } catch (Exception exc) {
                    // Nothing was written, so remaining reflects the unchanged count.
                    remaining = Limit - used;
                    message = "Unable to save trial usage; no calculation was consumed. " + exc.Message;
                    return false;
                }
            }
        }
    }
}
