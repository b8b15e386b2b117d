/*
 * Declares the delegate that probes a panel on a port for an expected version within a timeout,
 * and the host operations that the uninstaller calls through one interface, so the uninstall
 * command can pick either the real or the dry-run implementation; every operation except the
 * service check reports progress through a log callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BRANEREL.Install;

public delegate Task<bool> PanelProbe(
    int port, string expectedVersion, TimeSpan timeout, CancellationToken ct);

/// <summary>
/// Opérations système demandant les droits administrateur : service Windows, pare-feu, raccourci et
/// entrée « Programmes et fonctionnalités ».
/// </summary>
public interface IHostOps
{
    bool IsServiceInstalled();
    void StopService(Action<string> log);
    void CreateOrUpdateService(string exePath, Action<string> log);
    void DeleteService(Action<string> log);
    void StartService(Action<string> log);
    void OpenFirewall(int port, int? previousPort, Action<string> log);
    void RemoveFirewallRules(string installDir, Action<string> log);
    void RegisterUninstaller(InstallOptions options, Action<string> log);
    void UnregisterUninstaller(Action<string> log);
    void CreateShortcut(int port, Action<string> log);
    void RemoveShortcut(Action<string> log);
}
