/*
 * Tests the activation checks of Licensing through the ActivationId string value under the current
 * user's product key. The tests save, overwrite and restore that value in place, so they touch the
 * real registry of whoever runs them.
 */
using Microsoft.Win32;
using MitaTec;
using Xunit;

namespace MitaTec.Tests
{
    /// <summary>
    /// The activation dialog's check. Each test puts back the ActivationId it found.
    /// </summary>
    public class LicensingTests
    {
        private static RegistryKey ProductKey()
        {
            // CreateSubKey opens the key writable and creates it when absent, so the tests also
            // run where it never existed.
            return Registry.CurrentUser.CreateSubKey(@"Software\mitatec.net\MitaTec Downloader");
        }

        private static void Restore(RegistryKey key, object saved)
        {
            // A null saved value means there was none, and false keeps DeleteValue from throwing
            // when the value is already gone.
            if (saved == null)
                key.DeleteValue("ActivationId", false);
            else
                key.SetValue("ActivationId", saved, RegistryValueKind.String);
        }

        [Fact]
        public void CheckKeyRefusesKeysNotInTheListAndKeepsTheStoredId()
        {
            var key = ProductKey();
            var saved = key.GetValue("ActivationId");
            try
            {
                key.SetValue("ActivationId", "stored-before", RegistryValueKind.String);

                Assert.False(Licensing.CheckKey(""));
                Assert.False(Licensing.CheckKey("  abcd-1234-efgh-5678 "));
                // A refused key must leave the id that was stored before it untouched.
                Assert.Equal("stored-before", ProductKey().GetValue("ActivationId"));
            }
            finally
            {
                Restore(key, saved);
            }
        }

        [Fact]
        public void CheckActivationIsFalseWithoutAnIdAndWithOneNotInTheList()
        {
            var key = ProductKey();
            var saved = key.GetValue("ActivationId");
            try
            {
                key.DeleteValue("ActivationId", false);
                Assert.False(Licensing.CheckActivation());

                key.SetValue("ActivationId", "0123456789abcdef", RegistryValueKind.String);
                Assert.False(Licensing.CheckActivation());
            }
            finally
            {
                Restore(key, saved);
            }
        }
    }
}
