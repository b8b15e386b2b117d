using System.Runtime.InteropServices;
using System.Threading;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Pour un jeu qui s'arrête sur ctrl+c. Pour lui envoyer le signal on s'attache
/// à la console du processus visé, on émet, puis on se détache.
/// </summary>
public static class ConsoleSignal
{
    private static readonly object Gate = new();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleCtrlHandler(nint handler, bool add);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);

    /// <summary>Vrai quand le signal est parti : le processus visé s'arrête dans la foulée.</summary>
    public static bool SendCtrlC(int processId)
    {
        // Attaching to a console changes it for the whole panel process, so sends are serialized.
        lock (Gate)
        {
            // A process holds one console at a time, and AttachConsole fails while another one is
            // attached.
            FreeConsole();
            if (!AttachConsole((uint)processId))
            {
                return false;
            }
            try
            {
                // Le panneau ne doit pas mourir à son tour de cette même interruption.
                SetConsoleCtrlHandler(nint.Zero, true);
                // Sur la console partagée : 0 prévient tout le groupe qui l'utilise,
                // donc le seul processus attaché — c'est ce que l'on veut.
                return GenerateConsoleCtrlEvent(0, 0);
            }
            finally
            {
                // Le signal est mis en file avant que le processus ait fini de quitter
                // la console ; se détacher tout de suite le perdrait.
                Thread.Sleep(150);
                FreeConsole();
                // Normal ctrl+c handling is restored only after detaching, so the signal cannot
                // reach the panel in between.
                SetConsoleCtrlHandler(nint.Zero, false);
            }
        }
    }
}
