namespace BRANEREL.Setup;

/// <summary>
/// Ce que génère le SDK Windows Forms de .NET 6+ ; sur .NET Framework 4.8 il faut l'écrire.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
