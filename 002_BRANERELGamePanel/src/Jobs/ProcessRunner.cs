/*
 * Runs an external program with redirected streams, passes each non-empty output line to a
 * callback with secret values masked, and returns the exit code. Standard output and standard
 * error are read at the same time by the same line splitter, so lines from both streams reach
 * onLine interleaved. Cancellation kills the whole process tree, waits for the process to exit and
 * then throws.
 */
using System.Diagnostics;
using System.Text;

namespace BRANEREL.GamePanel.Jobs;

public static class ProcessRunner
{
    /// <summary>
    /// Secrets shorter than this are not masked; for example, a 3-character value appears as is.
    /// </summary>
    private const int MinSecretLength = 4;

    public static async Task<int> RunAsync(string exe, IReadOnlyList<string> args, string workDir,
        Action<string> onLine, IReadOnlyList<string> secrets, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo(exe)
        {
            WorkingDirectory = workDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in args)
        {
            // ArgumentList passes each argument separately, so arguments that contain spaces need
            // no quoting.
            startInfo.ArgumentList.Add(arg);
        }

        using var process = new Process { StartInfo = startInfo };

        void Emit(string line)
        {
            foreach (var secret in secrets.Where(s => s.Length >= MinSecretLength))
            {
                // Every ordinal occurrence is replaced by the same fixed mask, whatever the
                // secret's length.
                line = line.Replace(secret, "••••", StringComparison.Ordinal);
            }

            onLine(line);
        }

        static async Task Pump(StreamReader reader, Action<string> emit)
        {
            var buffer = new char[1024];
            var line = new StringBuilder();
            int read;
            while ((read = await reader.ReadAsync(buffer)) > 0)
            {
                foreach (var c in buffer.AsSpan(0, read))
                {
                    // Both \r and \n end a line, so a CRLF pair yields one line plus an empty
                    // flush, which Flush discards.
                    if (c is '\n' or '\r')
                    {
                        Flush(line, emit);
                    }
                    else
                    {
                        line.Append(c);
                    }
                }
            }

            // Emits a final line that had no terminator before the stream ended.
            Flush(line, emit);
        }

        static void Flush(StringBuilder line, Action<string> emit)
        {
            var value = line.ToString().Trim();
            line.Clear();
            if (value.Length > 0)
            {
                emit(value);
            }
        }

        process.Start();
        // Closing stdin at once gives the child end-of-input instead of leaving it waiting for
        // typed input.
        process.StandardInput.Close();

        // If ct is already cancelled, Register runs the callback immediately.
        // InvalidOperationException is ignored, which covers a process that is no longer running.
        using var _ = ct.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
        });

        await Task.WhenAll(Pump(process.StandardOutput, Emit), Pump(process.StandardError, Emit),
            process.WaitForExitAsync(CancellationToken.None));
        ct.ThrowIfCancellationRequested();
        return process.ExitCode;
    }
}
