/*
 * Reads the end of the newest log file of one log kind that the instance's game defines in the
 * catalog. Read finds the kind, the game's log directory and the most recently written file
 * matching its pattern, then returns at most the last 128 KiB split into lines. An unknown kind, a
 * missing directory or no matching file gives an empty tail with a null file name.
 */
namespace BRANEREL.GamePanel.Instances;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using BRANEREL.GamePanel.Games;

/// <summary>Last N lines of an instance's game log - newest file.</summary>
public sealed record LogTail(string? File, long SizeBytes, IReadOnlyList<string> Lines);

public static class InstanceLogs
{
    /// <summary>
    /// 131,072 bytes is 128 KiB, so a huge log costs only this much memory per read.
    /// </summary>
    private const int TailBytes = 131_072;

    public static bool IsKnown(Instance instance, string kind) =>
        GameCatalog.Get(instance.Game).Logs.Any(l => l.Key == kind);

    public static LogTail Read(Instance instance, string kind, int maxLines)
    {
        var game = GameCatalog.Get(instance.Game);
        var source = game.Logs.FirstOrDefault(l => l.Key == kind);
        var dir = game.LogDir(instance);
        if (source == null || !Directory.Exists(dir))
            return new LogTail(null, 0, Array.Empty<string>());

        var file = new DirectoryInfo(dir).EnumerateFiles(source.Pattern, SearchOption.TopDirectoryOnly)
            .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (file == null)
            return new LogTail(null, 0, Array.Empty<string>());

        // FileShare.ReadWrite - the game keeps the file open and writing.
        using var fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // A 500,000-byte file starts at 368,928; a file under 131,072 bytes is read from 0 in
        // full.
        var start = Math.Max(0, fs.Length - TailBytes);
        fs.Seek(start, SeekOrigin.Begin);
        using var reader = new StreamReader(fs, Encoding.UTF8);
        var lines = reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // A seek into the middle of the file usually lands inside a line, so that partial first
        // line is dropped; from offset 0 nothing is dropped.
        if (start > 0 && lines.Count > 0) lines.RemoveAt(0);   // first line is cut
        // maxLines 0 becomes 1 and 5,000 becomes 1,000; SizeBytes is the whole file length, not
        // the bytes read.
        return new LogTail(file.Name, fs.Length, lines.TakeLast(Math.Clamp(maxLines, 1, 1_000)).ToList());
    }
}
