// Stand-in for ValdeToerOne.exe, the program that DOneUpdater updates. It does the host's
// part only: it starts DOneUpdater.exe from its own folder with one argument.
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ValdeToerOne
{
    static class Program
    {
        static void Main()
        {
            var folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            Process.Start(new ProcessStartInfo(Path.Combine(folder, "DOneUpdater.exe"), "update"));
        }
    }
}
