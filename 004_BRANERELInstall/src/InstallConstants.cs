using System;
using System.IO;
using System.Reflection;

namespace BRANEREL.Install;

/// <summary>Valeurs partagées par l'installateur et le panneau.</summary>
public static class InstallConstants
{
    /// <summary>Version du panneau : la version d'information de cet assemblage, sans « +métadonnées ».</summary>
    public static readonly string Version =
        (typeof(InstallConstants).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(InstallConstants).Assembly.GetName().Version?.ToString(3) ?? "0.0.0").Split('+')[0];

    public static string DefaultInstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BRANEREL_GamePanel");

    /// <summary>panel.db, certificate.pfx, clés et jeton d'installation.</summary>
    public static string DefaultDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRANEREL_GamePanel");
}
