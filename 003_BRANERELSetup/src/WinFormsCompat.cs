using System.Runtime.InteropServices;

namespace BRANEREL.Setup;

/// <summary>
/// Propriétés des Windows Forms de .NET 6+ absentes de .NET Framework 4.8, en propriétés d'extension.
/// </summary>
internal static class WinFormsCompat
{
    private const int EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

    extension(TextBox box)
    {
        /// <summary>Texte grisé d'un champ vide (bannière d'invite Win32 ; rien hors de Windows).</summary>
        public string PlaceholderText
        {
            set
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                void Apply() => SendMessage(box.Handle, EM_SETCUEBANNER, 1, value);
                if (box.IsHandleCreated) Apply();
                else box.HandleCreated += (_, _) => Apply();
            }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>Sur .NET Framework, le dossier présélectionné tient lieu de dossier de départ.</summary>
        public string InitialDirectory
        {
            set { if (value.Length > 0) dialog.SelectedPath = value; }
        }

        /// <summary>Sans équivalent sur .NET Framework : la description reste affichée dans la boîte.</summary>
        public bool UseDescriptionForTitle
        {
            set { }
        }
    }
}
