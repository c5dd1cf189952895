// Stand-in, not part of the product: plays the EFB application and its update installers, which
// the restart tool waits for, restarts and runs. What it does depends on the name it is
// started under:
// - a name holding "Update_a.b.c.d" (an installer): records the build number c as
//   InstallationSuccess and the folder above its own Updates folder as DataFolder under
//   HKLM\SOFTWARE\MelnoRix\EFB2\Server or \Client, then runs for about a second;
// - any other name (the program): runs for a few seconds, then ends, as when it is closed.
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace MelnoRix.Efb.StandIn
{
    static class StandIn
    {
        static void Main()
        {
            var file = Process.GetCurrentProcess().MainModule.FileName;
            var name = Path.GetFileName(file);
            var match = Regex.Match(name, @"Update_(\d+)\.(\d+)\.(\d+)\.(\d+)");
            if (!match.Success)
            {
                Thread.Sleep(3000);
                return;
            }

            // The component comes from the name by the same rule as the restart tool's.
            var lowerName = name.ToLowerInvariant();
            var componentName = lowerName.Contains("server") ? "Server" : lowerName.Contains("client") ? "Client" : "";
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MelnoRix\EFB2\" + componentName))
            {
                key.SetValue("InstallationSuccess", match.Groups[3].Value);
                key.SetValue("DataFolder", Path.GetDirectoryName(Path.GetDirectoryName(file)));
                key.Flush();
            }
            Thread.Sleep(1000);
        }
    }
}
