// Stand-in for shutdown.exe, the Windows command that restarts the machine, which is not restarted
// here. It records the request in shutdown-requests.log beside itself and prints it.
using System;
using System.IO;

static class Shutdown
{
    static void Main(string[] args)
    {
        string line = string.Format("{0:s} shutdown.exe {1}", DateTime.Now, string.Join(" ", args));
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shutdown-requests.log"), line + Environment.NewLine);
        Console.WriteLine(line + " (recorded; the machine is not restarted)");
    }
}
