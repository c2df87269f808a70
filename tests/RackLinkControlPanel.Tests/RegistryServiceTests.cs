/*
 * Tests RegistryService against the real registry, writing under HKLM\SOFTWARE\ASIO and the
 * current Run value. HKLM writes normally require elevated rights. Each test records the prior
 * state and restores it in a finally block.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using RackLinkControlPanel.Services;
using Xunit;

namespace RackLinkControlPanel.Tests;

[Collection(AppDirectoryCollection.Name)]
public sealed class RegistryServiceTests
{
    [Fact]
    public void AsioDevicesAreTheSortedSubkeysOfTheAsioKey()
    {
        bool hadAsioKey;
        // Whether the ASIO key already existed decides the cleanup: delete only the test subkeys,
        // or delete the whole key.
        using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ASIO")) hadAsioKey = existing != null;
        try
        {
            using (RegistryKey asio = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ASIO"))
            {
                // Zeta is created before Alpha, so a sorted result shows real sorting rather than
                // creation order.
                asio.CreateSubKey("RackLink Test Zeta").Dispose();
                asio.CreateSubKey("RackLink Test Alpha").Dispose();
            }

            string[] devices = RegistryService.GetAsioDevices()
                .Where(name => name.StartsWith("RackLink Test", StringComparison.OrdinalIgnoreCase)).ToArray();

            Assert.Equal(new[] { "RackLink Test Alpha", "RackLink Test Zeta" }, devices, StringComparer.OrdinalIgnoreCase);
        }
        finally
        {
            if (hadAsioKey)
            {
                using (RegistryKey asio = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ASIO", true))
                {
                    asio.DeleteSubKey("RackLink Test Zeta", false);
                    asio.DeleteSubKey("RackLink Test Alpha", false);
                }
            }
            else
            {
                // The key did not exist before the test, so the whole tree it created is removed.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ASIO", false);
            }
        }
    }

    [Fact]
    public void LaunchWithWindowsWritesTheQuotedExePathAndDeletesIt()
    {
        // The existing Run value is saved so the user's own launch setting comes back even if an
        // assertion fails.
        object savedRunValue = AppDirectoryCollection.ReadRunValue();
        try
        {
            RegistryService.SetLaunchWithWindows(true);
            Assert.True(RegistryService.IsLaunchWithWindowsEnabled());
            // The value should be the service assembly's location wrapped in double quotes.
            Assert.Equal("\"" + typeof(RegistryService).Assembly.Location + "\"", AppDirectoryCollection.ReadRunValue());

            RegistryService.SetLaunchWithWindows(false);
            Assert.False(RegistryService.IsLaunchWithWindowsEnabled());
        }
        finally
        {
            AppDirectoryCollection.RestoreRunValue(savedRunValue);
        }
    }
}
