// Stand-in for the VDA setup (VDAWorkstationSetup, VDAServerSetup), the maker's installer, which
// can't be had here. It logs its switches under InstallLogs and exits with the code in
// STANDIN_SETUP_EXIT_CODE (0 by default). With 3, "partial success, reboot needed", it leaves its
// resume copy, XenDesktopSetup\XenDesktopVDASetup.exe; that copy, when run, finishes: it exits 0
// and removes itself.
using System;
using System.IO;

static class VdaSetup
{
    static int Main(string[] args)
    {
        string data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string self = typeof(VdaSetup).Assembly.Location;
        string resumeCopy = Path.Combine(data, "Obrotro", "XenDesktopSetup", "XenDesktopVDASetup.exe");
        bool resuming = string.Equals(Path.GetFullPath(self), Path.GetFullPath(resumeCopy));
        int exitCode = resuming ? 0 : int.Parse(Environment.GetEnvironmentVariable("STANDIN_SETUP_EXIT_CODE") ?? "0");
        if (resuming)
        {
            File.Delete(self);
        }
        else if (exitCode == 3)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(resumeCopy));
            File.Copy(self, resumeCopy, true);
        }

        string logs = Path.Combine(data, "Obrotro", "Update Services", "InstallLogs");
        Directory.CreateDirectory(logs);
        File.AppendAllText(Path.Combine(logs, "VdaSetup.log"), string.Format("{0:s} {1} {2} exit code {3}{4}",
            DateTime.Now, Path.GetFileName(self), string.Join(" ", args), exitCode, Environment.NewLine));
        return exitCode;
    }
}
