/*
 * Runs the program's entry point with console output captured, then checks what it left behind: an
 * encrypted end date under a machine-wide registry key, a marker file in the system directory, and
 * the result of IsExpired. A static constructor points the Mono registry at a fresh temp folder
 * before any test touches Registry. Dispose removes the key's parent and the marker after each
 * test, so every test starts with neither present.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Trial.Tests
{
    public class TrialTests : IDisposable
    {
        /// <summary>
        /// Dispose deletes the parent Software\Contoso, which takes this subkey with it.
        /// </summary>
        const string SubKeyPath = @"Software\Contoso\Widget";
        static readonly string MarkerPath = Path.Combine(Environment.SystemDirectory, "sysContosoWidget.oem");

        static TrialTests()
        {
            // Mono keeps HKLM in files: give the tests a registry of their own.
            string registry = Path.Combine(Path.GetTempPath(), "trial-tests-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        public void Dispose()
        {
            // Passing false keeps this from throwing when a test stored nothing.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Contoso", false);
            File.Delete(MarkerPath);
        }

        /// <summary>
        /// Main's string[] is passed as the single element of an object array, so reflection binds
        /// it to one parameter and does not spread it. Console.Out is restored in finally even if
        /// Main throws.
        /// </summary>
        static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(TrialControl).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Assumes a run already created the key; it opens the key read-only and returns the
        /// decrypted text.
        /// </summary>
        static string StoredEndDate()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SubKeyPath))
                return TrialControl.Decrypt((string)key.GetValue("TrialVerEndDate"));
        }

        /// <summary>
        /// Uses the current culture's short date format, the form the stored end date is compared
        /// against.
        /// </summary>
        static string ShortDateIn(int days)
        {
            return DateTime.Today.AddDays(days).ToShortDateString();
        }

        [Theory]
        [InlineData("")]
        [InlineData("-h")]
        [InlineData("Contoso Widget")]
        public void WrongArgumentsPrintUsageAndStoreNothing(string args)
        {
            // RemoveEmptyEntries turns "" into zero arguments and "Contoso Widget" into two.
            string output = Run(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal("Usage: Trial [Manufacturer] [ProductName] [Trial Days]", output.Trim());
            Assert.Null(Registry.LocalMachine.OpenSubKey(SubKeyPath));
            Assert.False(File.Exists(MarkerPath));
        }

        [Fact]
        public void StartsTrial()
        {
            Run("Contoso", "Widget", "30");

            Assert.Equal(ShortDateIn(30), StoredEndDate());
            Assert.True(File.Exists(MarkerPath));
            Assert.False(TrialControl.IsExpired("Contoso", "Widget"));
        }

        [Fact]
        public void NegativeDaysStoreNothing()
        {
            Run("Contoso", "Widget", "-1");

            Assert.Null(Registry.LocalMachine.OpenSubKey(SubKeyPath));
            Assert.False(File.Exists(MarkerPath));
        }

        [Fact]
        public void SecondRunRecreatesMarkerButKeepsEndDate()
        {
            Run("Contoso", "Widget", "30");
            // Only the marker is removed, and the registry value stays.
            File.Delete(MarkerPath);

            // A different day count on the second run must not move the end date set by the first.
            Run("Contoso", "Widget", "10");

            Assert.True(File.Exists(MarkerPath));
            Assert.Equal(ShortDateIn(30), StoredEndDate());
        }

        [Fact]
        public void SecondRunWithoutRegistryValueExpires()
        {
            Run("Contoso", "Widget", "30");
            // The key must be opened writable (true) for DeleteValue to succeed.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SubKeyPath, true))
                key.DeleteValue("TrialVerEndDate");

            // The marker is still present but the value is gone, and this run is expected to store
            // the expired text.
            Run("Contoso", "Widget", "30");

            Assert.Equal("Already Expired", StoredEndDate());
            Assert.True(TrialControl.IsExpired("Contoso", "Widget"));
        }

        /// <summary>
        /// Zero and 32 days both lie outside the accepted range, so the run is expected to store
        /// the expired text instead of a date.
        /// </summary>
        [Theory]
        [InlineData("0")]
        [InlineData("32")]
        public void TrialOutsideItsDaysExpires(string days)
        {
            Run("Contoso", "Widget", days);

            Assert.True(TrialControl.IsExpired("Contoso", "Widget"));
            Assert.Equal("Already Expired", StoredEndDate());
        }

        [Fact]
        public void UnknownProductOrUnreadableValueIsExpired()
        {
            // With no key at all, the product counts as expired.
            Assert.True(TrialControl.IsExpired("Contoso", "Widget"));

            // A value that isn't encrypted text also counts as expired.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SubKeyPath))
                key.SetValue("TrialVerEndDate", "not a trial");
            Assert.True(TrialControl.IsExpired("Contoso", "Widget"));
        }

        [Fact]
        public void EncryptionRoundTripsAndRefusesEmpty()
        {
            Assert.Equal("Contoso", TrialControl.Decrypt(TrialControl.Encrypt("Contoso")));
            // Empty input raises ArgumentNullException, not ArgumentException, in both directions.
            Assert.Throws<ArgumentNullException>(() => TrialControl.Encrypt(""));
            Assert.Throws<ArgumentNullException>(() => TrialControl.Decrypt(""));
        }
    }
}
