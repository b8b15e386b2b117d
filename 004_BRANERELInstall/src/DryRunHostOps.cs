/*
 * Stands in for the host operations with versions that change nothing: each method only hands one
 * "[simulation]" line describing the operation to the caller's log callback. No registry, service,
 * firewall or shortcut is touched, so it runs without administrator rights.
 */
using System;

namespace BRANEREL.Install;

/// <summary>Simulation : décrit chaque opération système sans la faire (aucun droit administrateur requis).</summary>
public sealed class DryRunHostOps : IHostOps
{
    /// <summary>
    /// Always false, because the simulation never inspects the machine.
    /// </summary>
    public bool IsServiceInstalled() => false;
    public void StopService(Action<string> log) => log("[simulation] Arrêt du service BRANEREL GamePanel…");
    public void CreateOrUpdateService(string exePath, Action<string> log) =>
        log($"[simulation] Création du service Windows (démarrage automatique) : {exePath}");
    public void DeleteService(Action<string> log) => log("[simulation] Suppression du service BRANEREL GamePanel.");
    public void StartService(Action<string> log) => log("[simulation] Démarrage du service BRANEREL GamePanel…");
    /// <summary>
    /// The closing clause appears only when a previous port exists and differs. For example, 8443
    /// with 8080 before ends ", fermeture du port 8080."; with null or 8443 before, it ends with a
    /// plain period.
    /// </summary>
    public void OpenFirewall(int port, int? previousPort, Action<string> log) =>
        log($"[simulation] Ouverture du port {port} (TCP) dans le pare-feu Windows" +
            (previousPort is { } p && p != port ? $", fermeture du port {p}." : "."));
    public void RemoveFirewallRules(string installDir, Action<string> log) =>
        log($"[simulation] Suppression des règles du pare-feu de {installDir}.");
    public void RegisterUninstaller(InstallOptions options, Action<string> log) =>
        log($"[simulation] Ajout à « Applications et fonctionnalités » : {options.InstallDir}");
    public void UnregisterUninstaller(Action<string> log) =>
        log("[simulation] Retrait de « Applications et fonctionnalités ».");
    public void CreateShortcut(int port, Action<string> log) =>
        log($"[simulation] Raccourci du menu Démarrer vers https://localhost:{port}");
    public void RemoveShortcut(Action<string> log) => log("[simulation] Suppression du raccourci du menu Démarrer.");
}
