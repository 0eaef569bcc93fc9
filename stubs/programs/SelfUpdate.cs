// Stand-in for Obrotro.UpdateServices.SelfUpdate.exe, the maker's self-update program, which can't
// be had here. It installs ObrotroUpgradeAgent_x64.msi from its own folder (the MSI stand-in is a
// program that records the product) and writes a log under InstallLogs, with an error line when the
// install fails.
using System;
using System.IO;

static class SelfUpdate
{
    static int Main()
    {
        string folder = Path.GetDirectoryName(typeof(SelfUpdate).Assembly.Location);
        string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro", "Update Services", "InstallLogs");
        Directory.CreateDirectory(logs);
        string log = Path.Combine(logs, "SelfUpdate_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log");
        File.AppendAllText(log, "Installing ObrotroUpgradeAgent_x64.msi from " + folder + Environment.NewLine);
        int result = AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(folder, "ObrotroUpgradeAgent_x64.msi"));
        File.AppendAllText(log, result == 0
            ? "Installation completed successfully." + Environment.NewLine
            : "Error " + result + ": installation of ObrotroUpgradeAgent_x64.msi failed." + Environment.NewLine);
        return result;
    }
}
