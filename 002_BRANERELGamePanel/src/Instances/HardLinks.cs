using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BRANEREL.GamePanel.Instances;

/// <summary>
/// Liens durs Windows, écrits à la main parce que .NET n'en propose pas.
/// Un lien dur est une deuxième entrée de répertoire désignant les mêmes octets sur le disque :
/// aucun espace supplémentaire, modification sur l'une visible sur l'autre.
/// </summary>
public static class HardLinks
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string newFile, string existingFile, IntPtr reserved);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(IntPtr file, out ByHandleFileInformation info);

    /// <summary>
    /// The layout must match the Win32 BY_HANDLE_FILE_INFORMATION structure. Pack = 4 keeps the
    /// 8-byte time fields at 4-byte offsets as in the native structure. Without it, padding would
    /// shift NumberOfLinks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>Crée <paramref name="target"/> comme lien dur vers <paramref name="source"/>. Faux si le lien n'a pas pu être créé.</summary>
    public static bool TryCreate(string target, string source)
    {
        // The target must not already exist and must be on the same volume as the source. On
        // failure the reason is left as the last Win32 error.
        return CreateHardLinkW(target, source, IntPtr.Zero);
    }

    /// <summary>Le nombre d'entrées de répertoire partageant les octets de ce fichier. 1 = les octets ne sont pas partagés avec une autre instance.</summary>
    public static uint LinkCount(string path)
    {
        try
        {
            using SafeFileHandle handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.None);
            // A failed query also yields 1, so the file is counted as unshared.
            return GetFileInformationByHandle(handle.DangerousGetHandle(), out var info) ? info.NumberOfLinks : 1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 1; // fichier inaccessible : compté comme non partagé
        }
    }
}
