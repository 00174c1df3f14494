// Stand-in for the guest-screen app: records each start (its process id) in GuestScreenApp.log beside the
// folder it is installed in, then stays running as the app would, for two minutes at most.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class Program
{
    static void Main()
    {
        var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "GuestScreenApp.log");
        File.AppendAllText(log, Process.GetCurrentProcess().Id + Environment.NewLine);
        Thread.Sleep(TimeSpan.FromMinutes(2));
    }
}
