namespace BRANEREL.GamePanel.Ftp;

/// <summary>Réception des fichiers : STOR et APPE.</summary>
internal sealed partial class FtpSession
{
    /// <summary>
    /// The data goes into a temporary file beside the target, which replaces the target only once
    /// the transfer is complete: the game server never reads a half-written file, and a file
    /// hard-linked to the master server is replaced rather than written through. REST n keeps the
    /// first n bytes of the existing file, APPE keeps all of it.
    /// </summary>
    private async Task StoreAsync(string argument, bool append, long offset)
    {
        if (await RefuseIfReadOnlyAsync())
        {
            return;
        }
        if (!Resolve(argument, out var virtualPath, out var realPath) || virtualPath == "/"
            || Directory.Exists(realPath))
        {
            await DenyAsync();
            return;
        }
        var name = Path.GetFileName(realPath);
        if (FtpPaths.IsForbiddenFile(name) || FtpPaths.IsTempName(name))
        {
            await ReplyAsync(553, "Nom refusé : les programmes et scripts (.exe, .dll, .bat," +
                " .ps1…) ne sont pas autorisés.");
            return;
        }
        if (!Directory.Exists(Path.GetDirectoryName(realPath)))
        {
            await DenyAsync("Le dossier de destination n'existe pas.");
            return;
        }

        var temp = realPath + "." + Guid.NewGuid().ToString("N")[..8] + FtpPaths.UploadSuffix;
        FileStream? file = null;
        try
        {
            var existing = File.Exists(realPath) ? new FileInfo(realPath).Length : 0;
            if (offset > existing)
            {
                await ReplyAsync(554, "Position de reprise invalide.");
                return;
            }
            var keep = append ? existing : offset;
            file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize,
                FileOptions.Asynchronous);
            if (keep > 0)
            {
                await using var source = new FileStream(realPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, BufferSize, FileOptions.Asynchronous);
                using var local = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
                await CopyAsync(source, file, local, keep);
            }
        }
        catch (Exception e) when (IsIo(e))
        {
            file?.Dispose();
            TryDelete(temp);
            await DenyAsync("Impossible d'écrire ce fichier.");
            return;
        }

        bool received;
        await using (var output = file)
        {
            received = await RunTransferAsync("Réception de " + name + ".", async (stream, cts) =>
            {
                try
                {
                    await CopyAsync(stream, output, cts);
                    await output.FlushAsync(cts.Token);
                }
                catch (IOException e) when (IsDiskFull(e))
                {
                    throw new FtpReplyException(552, "Espace disque insuffisant : envoi annulé.");
                }
            });
        }
        if (!received)
        {
            TryDelete(temp);
            return;
        }
        try
        {
            File.Move(temp, realPath, overwrite: true);
            await ReplyAsync(226, "Transfert terminé.");
        }
        catch (Exception e) when (IsIo(e))
        {
            TryDelete(temp);
            await DenyAsync("Impossible d'enregistrer ce fichier (utilisé par le serveur de jeu ?).");
        }
    }

    /// <summary>Windows ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL, or ENOSPC elsewhere.</summary>
    private static bool IsDiskFull(IOException e)
        => (e.HResult & 0xFFFF) is 0x70 or 0x27 || (!OperatingSystem.IsWindows() && e.HResult == 28);

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (IsIo(e))
        {
            // Le nom temporaire reste caché des listes.
        }
    }
}
