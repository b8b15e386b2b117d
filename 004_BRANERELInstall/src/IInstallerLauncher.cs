namespace BRANEREL.Install;

/// <summary>Lance l'installateur téléchargé en mode silencieux, journal dans logPath.</summary>
public interface IInstallerLauncher
{
    void Launch(string setupPath, string logPath);
}
