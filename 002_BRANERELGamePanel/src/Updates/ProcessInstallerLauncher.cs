/*
 * Starts the installer at setupPath hidden, with its own folder as working directory, passing /S
 * and a /LOG path, and returns without waiting for it to finish.
 */
using System.Diagnostics;
using BRANEREL.Install;

namespace BRANEREL.GamePanel.Updates;

public sealed class ProcessInstallerLauncher : IInstallerLauncher
{
    public void Launch(string setupPath, string logPath)
    {
        var info = new ProcessStartInfo(setupPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(setupPath)
        };
        info.ArgumentList.Add("/S");
        info.ArgumentList.Add("/LOG=" + logPath);
        // Only the process handle is disposed; the installer keeps running, and a null result from
        // Process.Start is simply ignored.
        Process.Start(info)?.Dispose();
    }
}
