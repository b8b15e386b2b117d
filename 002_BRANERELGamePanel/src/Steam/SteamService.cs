/*
 * Manages SteamCMD for the panel: it downloads and bootstraps the executable, keeps an optional
 * Steam account and Web API key in the settings store (encrypted with data protection), and runs
 * SteamCMD inside panel jobs to test a login, install or update an app, download Workshop items,
 * or read the latest public build id. Each job path first checks that SteamCMD is installed and,
 * where needed, that an account is saved. It then builds a SteamCMD argument list and streams the
 * output lines through RunSteamCmd. Classify reads those lines into a login verdict, AppError and
 * the Workshop regexes pick out failures that SteamCMD reports while still exiting 0, and
 * FailLogin or Job.Finish records the failure. The settings keys are the only state the methods
 * share.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Jobs;

namespace BRANEREL.GamePanel.Steam;

/// <summary>
/// Drives SteamCMD: its installation, the optional account used for logins,
/// and downloads of the game itself or of Steam Workshop items.
/// </summary>
public sealed partial class SteamService
{
    /// <summary>
    /// Zip archive from which InstallSteamCmdAsync extracts only the steamcmd.exe entry; the rest
    /// of SteamCMD's files come from its own first run.
    /// </summary>
    private const string DownloadUrl =
        "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip";

    /// <summary>
    /// Settings-store keys. The password and API key values are stored protected and
    /// Base64-encoded, and the verified value holds a round-trip ("O") UTC timestamp.
    /// </summary>
    private const string DirKey = "steamcmd_dir";
    private const string UserKey = "steam_username";
    private const string PasswordKey = "steam_password";
    private const string VerifiedKey = "steam_verified_at";
    private const string ApiKeyKey = "steam_api_key";

    /// <summary>
    /// Throttle for SteamCMD "Update state" lines in the job log.
    /// </summary>
    private static readonly TimeSpan ProgressThrottle = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Passed as the job timeout for app updates and Workshop downloads, which can run far longer
    /// than the other jobs.
    /// </summary>
    private static readonly TimeSpan AppUpdateTimeout = TimeSpan.FromHours(4);

    private readonly SettingsStore _store;
    private readonly PanelPaths _paths;
    private readonly JobManager _jobs;
    private readonly IDataProtector _protector;

    /// <summary>
    /// One shared client for the whole process; its 3-minute timeout bounds the SteamCMD zip
    /// download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    public SteamService(
        SettingsStore store, PanelPaths paths, JobManager jobs, IDataProtectionProvider protection)
    {
        _store = store;
        _paths = paths;
        _jobs = jobs;
        // The password and the API key share this purpose string, so changing it makes every value
        // saved before unreadable, because Unprotect then throws.
        _protector = protection.CreateProtector("BRANEREL.Steam.Password");
    }

    /// <summary>The folder chosen for SteamCMD, or the panel's default one.</summary>
    public string SteamCmdDir =>
        _store.Get(DirKey) is { Length: > 0 } custom ? custom : DefaultDir;

    /// <summary>
    /// Default location under the panel's data folder, used whenever no custom folder is saved.
    /// </summary>
    public string DefaultDir => Path.Combine(_paths.DataDir, "steamcmd");

    public string ExePath => Path.Combine(SteamCmdDir, "steamcmd.exe");

    /// <summary>
    /// The exe on its own is not enough: the "package" folder only appears after SteamCMD's first
    /// self-update, so a freshly extracted exe still counts as not installed.
    /// </summary>
    public bool IsInstalled =>
        File.Exists(ExePath) && Directory.Exists(Path.Combine(SteamCmdDir, "package"));

    /// <summary>
    /// Builds the status shown on the Steam page. A missing or unparseable verification value
    /// becomes a null "tested" date.
    /// </summary>
    public SteamStatusDto Describe()
    {
        DateTimeOffset? tested = DateTimeOffset.TryParse(_store.Get(VerifiedKey), out DateTimeOffset t)
            ? t
            : null;
        // The third argument is true when no custom folder is saved, meaning the default folder is
        // in use.
        return new SteamStatusDto(
            IsInstalled,
            SteamCmdDir,
            _store.Get(DirKey) is not { Length: > 0 },
            new SteamAccountDto(_store.Get(UserKey), HasPassword, tested),
            HasApiKey);
    }

    /// <summary>
    /// A blank request always succeeds and reverts to the default folder. Otherwise only the full
    /// path returned by FolderRules is stored, and error carries the message when that check fails.
    /// </summary>
    public bool TrySetDir(string? requested, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(requested))
        {
            _store.Remove(DirKey); // back to the panel's data folder
            return true;
        }
        if (!FolderRules.TryValidateInstallFolder(requested, _paths, out string full, out error))
        {
            return false;
        }
        _store.Set(DirKey, full);
        return true;
    }

    /// <summary>Saving an account invalidates any earlier success report.</summary>
    public void SaveAccount(string username, string? password)
    {
        if (!string.IsNullOrEmpty(password))
        {
            _store.Set(PasswordKey, Protect(password)); // empty password = keep the current one
        }
        // The username is written even when the password is kept, so a new username can end up
        // paired with the old password.
        _store.Set(UserKey, username);
        _store.Remove(VerifiedKey);
    }

    public bool HasPassword => !string.IsNullOrEmpty(_store.Get(PasswordKey));
    public string? Username => _store.Get(UserKey);
    public bool IsAccountVerified => !string.IsNullOrEmpty(_store.Get(VerifiedKey));

    /// <summary>
    /// Clears only the account. The API key and the SteamCMD folder setting stay.
    /// </summary>
    public void RemoveAccount()
    {
        foreach (string key in new[] { UserKey, PasswordKey, VerifiedKey })
        {
            _store.Remove(key);
        }
    }

    /// <summary>
    /// Returns null unless both username and password are stored. Decrypting can throw if the
    /// stored value was protected under other keys.
    /// </summary>
    private (string Username, string Password)? Credentials()
    {
        string? user = _store.Get(UserKey);
        string? saved = _store.Get(PasswordKey);
        return !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(saved)
            ? (user, Unprotect(saved))
            : null;
    }

    // ------------------------------------------------------------------
    // Steam Web API key (Workshop browsing)
    // ------------------------------------------------------------------

    public bool HasApiKey => !string.IsNullOrEmpty(_store.Get(ApiKeyKey));

    /// <summary>
    /// Null when no key is saved; otherwise the decrypted key, which can throw like any other
    /// Unprotect call.
    /// </summary>
    public string? ApiKey =>
        _store.Get(ApiKeyKey) is { Length: > 0 } saved ? Unprotect(saved) : null;

    public void SaveApiKey(string key) => _store.Set(ApiKeyKey, Protect(key));

    public void RemoveApiKey() => _store.Remove(ApiKeyKey);

    // Steam credentials are essentially long-lived secrets; encrypt them at rest.
    private string Protect(string value) =>
        Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Exact reverse of Protect: Base64 decode, unprotect, then UTF-8 decode.
    /// </summary>
    private string Unprotect(string saved) =>
        Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(saved)));

    // ------------------------------------------------------------------
    // Installation
    // ------------------------------------------------------------------

    public Job StartInstall() =>
        _jobs.Start("steamcmd-install", "Installation de SteamCMD",
            async (job, ct) => await InstallSteamCmdAsync(job, ct));

    /// <summary>Returns whether SteamCMD is usable. Already-installed is success, not a conflict.</summary>
    public async Task<bool> InstallSteamCmdAsync(Job job, CancellationToken ct)
    {
        // Succeeds at once, without logging or a download, when SteamCMD is already set up.
        if (IsInstalled)
        {
            return true;
        }

        if (TestFixtures() is not null)
        {
            job.Log("(essai) SteamCMD simulé.");
            return true;
        }

        string dir = SteamCmdDir;
        // The folder is created first so that ExtractToFile has a place to write.
        Directory.CreateDirectory(dir);
        if (!File.Exists(ExePath))
        {
            job.Log($"Téléchargement de SteamCMD ({new Uri(DownloadUrl).Host})…");
            // The whole archive is held in memory. Network errors or a timeout throw out of the
            // job rather than returning false.
            byte[] zip = await Http.GetByteArrayAsync(DownloadUrl, ct);
            // Integer division, so 1,536,000 bytes is logged as 1500 Ko.
            job.Log($"{zip.Length / 1024} Ko reçus.");
            using var archive = new ZipArchive(new MemoryStream(zip));
            var entry = archive.Entries.FirstOrDefault(e =>
                e.FullName.Equals("steamcmd.exe", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("steamcmd.exe est absent de l'archive téléchargée.");
            // Only the exe is extracted, at the top level of the SteamCMD folder. If the entry is
            // missing, the throw above ends the job.
            entry.ExtractToFile(ExePath, overwrite: true);
        }

        // First run bootstraps SteamCMD itself (several minutes); run up to
        // twice until its files are in place.
        for (int attempt = 1; attempt <= 2 && !IsInstalled; attempt++)
        {
            job.Log(attempt == 1
                ? "Première exécution : SteamCMD se met à jour (quelques minutes)…"
                : "Deuxième passage pour terminer la mise à jour…");
            // A bare "+quit" run is enough to make SteamCMD download its own package files. The
            // loop stops as soon as IsInstalled turns true.
            await RunSteamCmd(job, ["+quit"], secrets: [], ct);
        }

        if (!IsInstalled)
        {
            // This method finishes the job itself on failure, so callers only return when they get
            // false.
            job.Finish(JobState.Failed, "install", "SteamCMD ne s'est pas installé correctement.");
            return false;
        }
        job.Log("SteamCMD est prêt.");
        return true;
    }

    private static string? TestFixtures() => null;

    // ------------------------------------------------------------------
    // Account verification
    // ------------------------------------------------------------------

    public Job StartLoginTest(string? guardCode) =>
        _jobs.Start("steam-login", "Test de connexion Steam", async (job, ct) =>
        {
            // CheckReady has already finished the job with a reason when it returns false.
            if (!CheckReady(job, out var credentials))
            {
                return;
            }

            var args = new List<string>();
            if (!string.IsNullOrEmpty(guardCode))
            {
                // The guard code is set before "+login" so that SteamCMD can use it during that
                // same login.
                args.AddRange(["+set_steam_guard_code", guardCode]);
            }
            args.AddRange(["+login", credentials.Username, credentials.Password, "+quit"]);

            string outcome = "unknown";
            // The password and guard code are passed as secrets because both appear on the command
            // line.
            await RunSteamCmd(job, args, [credentials.Password, guardCode ?? ""], ct,
                line => outcome = Classify(line, outcome));

            if (outcome == "ok")
            {
                // Stored in round-trip format so that Describe can parse it back into the tested
                // date.
                _store.Set(VerifiedKey, DateTimeOffset.UtcNow.ToString("O"));
                job.Log("Connexion réussie.");
                return;
            }
            // Any outcome other than "ok", including a run with no recognised line ("unknown"),
            // fails the job.
            FailLogin(job, outcome);
        });

    // ------------------------------------------------------------------
    // Game + Workshop downloads
    // ------------------------------------------------------------------

    /// <summary>
    /// Downloads or updates an app, logged in with the saved account unless
    /// <paramref name="needsAccount"/> is false.
    /// </summary>
    public Job StartAppUpdate(
        string key,
        string title,
        int appId,
        string installDir,
        Func<bool> isInstalled,
        bool needsAccount = true,
        string gameName = "DayZ",
        string gameId = "dayz") =>
        _jobs.Start(key, title, async (job, ct) =>
            await UpdateAppAsync(job, appId, installDir, isInstalled, needsAccount, gameName, gameId, ct),
            AppUpdateTimeout);

    /// <summary>
    /// Returns true only when SteamCMD is ready, the run's verdict is "ok", no app error line was
    /// seen, and the caller's isInstalled check passes. Each false return has already finished the
    /// job.
    /// </summary>
    public async Task<bool> UpdateAppAsync(
        Job job,
        int appId,
        string installDir,
        Func<bool> isInstalled,
        bool needsAccount,
        string gameName,
        string gameId,
        CancellationToken ct)
    {
        if (TestFixtures() is { } fixtureRoot)
        {
            string source = Path.Combine(fixtureRoot, gameId);
            if (!Directory.Exists(source))
            {
                job.Finish(JobState.Failed, "app",
                    $"(essai) aucun serveur de démonstration pour « {gameId} ».");
                return false;
            }
            job.Log($"(essai) copie du serveur de démonstration {gameName}…");
            foreach (string file in Directory.EnumerateFiles(source, "*",
                         SearchOption.AllDirectories))
            {
                string target = Path.Combine(installDir, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
            }
            job.SetProgress(100);
            return isInstalled();
        }

        // Installs SteamCMD within the same job if needed, so a first app update also bootstraps
        // SteamCMD.
        if (!await InstallSteamCmdAsync(job, ct))
        {
            return false;
        }
        // Only the readiness check is used here. RunLoggedIn reads the credentials again itself.
        if (needsAccount && !CheckReady(job, out _))
        {
            return false;
        }

        Directory.CreateDirectory(installDir);
        // The ??= in the callbacks keeps the first error line seen and ignores later ones.
        string? appError = null;
        // Placed before "+login" in the argument list, so the install folder is set before the
        // app_update command runs.
        string[] before = ["+force_install_dir", installDir];
        string[] commands = ["+app_update", appId.ToString(CultureInfo.InvariantCulture), "validate"];

        string outcome = needsAccount
            ? await RunLoggedIn(job, before, commands, ct, line => appError ??= AppError(line, gameName))
            : await RunAnonymous(job, before, commands, ct, line => appError ??= AppError(line, gameName));
        // Anonymous runs are also judged by Classify, so they fail here unless an "ok" line
        // appears.
        if (outcome != "ok")
        {
            FailLogin(job, outcome);
            return false;
        }

        // SteamCMD may exit 0 even when it could not write to the folder.
        if (appError is not null)
        {
            job.Finish(JobState.Failed, "app", appError);
            return false;
        }
        // The caller's file check is the last guard against a run that looked successful but left
        // the expected files missing.
        if (!isInstalled())
        {
            job.Finish(JobState.Failed, "app",
                "Le téléchargement s'est terminé mais les fichiers attendus sont absents.");
            return false;
        }
        job.Log("Installation terminée.");
        return true;
    }

    /// <summary>
    /// Captures the item id from a success line, e.g. "Success. Downloaded item 123" gives 123.
    /// </summary>
    [GeneratedRegex(@"Success\. Downloaded item (\d+)")]
    private static partial Regex ItemSuccess();

    /// <summary>
    /// Group 1 is the item id. Group 2 is the reason in parentheses, which is absent for the
    /// timeout form, e.g. "ERROR! Download item 123 failed (Failure)" gives 123 and "Failure".
    /// </summary>
    [GeneratedRegex(@"ERROR! (?:Download item|Timeout downloading item) (\d+)(?: failed \(([^)]*)\))?")]
    private static partial Regex ItemFailure();

    public Job StartWorkshopDownload(
        string title,
        int appId,
        string libraryDir,
        IReadOnlyList<long> ids,
        Func<long, CancellationToken, Task<bool>> onSuccess) =>
        _jobs.Start("workshop-download", title, async (job, ct) =>
        {
            if (!CheckReady(job, out _))
            {
                return;
            }
            // Make sure the library folder exists before SteamCMD downloads into it.
            Directory.CreateDirectory(libraryDir);

            // Ids still to fetch. Only these are retried on the second attempt.
            var pending = ids.ToList();
            // Last failure reason per id, kept across attempts and cleared when an item is
            // accepted.
            var reasons = new Dictionary<long, string>();
            // Count of items confirmed in earlier attempts, used so that progress keeps growing
            // across attempts.
            var finished = 0;
            // At most two SteamCMD runs. The loop ends early once nothing is pending.
            for (int attempt = 1; attempt <= 2 && pending.Count > 0; attempt++)
            {
                if (attempt > 1)
                {
                    job.Log("Nouvel essai pour les mods en échec…");
                }

                var received = new HashSet<long>();
                // One SteamCMD session downloads every pending item, with four arguments per id.
                string outcome = await RunLoggedIn(
                    job,
                    ["+force_install_dir", libraryDir],
                    pending.SelectMany(id => new[]
                        {
                            "+workshop_download_item",
                            appId.ToString(CultureInfo.InvariantCulture),
                            id.ToString(CultureInfo.InvariantCulture),
                            "validate",
                        })
                        .ToList(),
                    ct,
                    inspect: line =>
                    {
                        if (ItemSuccess().Match(line) is { Success: true } ok
                            && long.TryParse(ok.Groups[1].Value, out long id))
                        {
                            received.Add(id);
                            // Progress counts accepted and just-received items over all requested
                            // ids, e.g. 4 finished plus 2 received out of 10 gives 60.
                            job.SetProgress(100.0 * (finished + received.Count) / ids.Count);
                        }
                        else if (ItemFailure().Match(line) is { Success: true } bad
                                 && long.TryParse(bad.Groups[1].Value, out long failedId))
                        {
                            // A timeout line has no reason group, so it is recorded with the
                            // timeout text.
                            reasons[failedId] = bad.Groups[2].Success ? bad.Groups[2].Value : "délai dépassé";
                        }
                    });
                // A login failure ends the whole job at once, with no second attempt.
                if (outcome != "ok")
                {
                    FailLogin(job, outcome);
                    return;
                }

                // Only ids that are both pending and reported downloaded go to the caller's check.
                // Unrequested ids in the output are ignored.
                foreach (long id in pending.Where(received.Contains))
                {
                    if (await onSuccess(id, ct))
                    {
                        // The item is accepted, so an earlier failure reason no longer applies.
                        reasons.Remove(id);
                    }
                    else
                    {
                        // SteamCMD can report "Success" while the files are bad;
                        // the caller checks and we retry.
                        received.Remove(id);
                    }
                }
                // Only items the caller accepted count as finished. Rejected ones were removed
                // from received above and stay pending.
                finished += received.Count;
                pending = pending.Where(id => !received.Contains(id)).ToList();
            }

            if (pending.Count > 0)
            {
                // Lists each remaining id with its recorded reason, or the generic failure text
                // when none was seen, e.g. "123 (Failure), 456 (échec)".
                string detail = string.Join(", ", pending.Select(id =>
                    $"{id} ({reasons.GetValueOrDefault(id, "échec")})"));
                job.Finish(JobState.Failed, "workshop", $"{pending.Count} mod(s) non téléchargé(s) : {detail}");
                return;
            }
            job.Log($"{ids.Count} mod(s) téléchargé(s).");
        },
        AppUpdateTimeout);

    /// <summary>
    /// Captures the public branch's buildid from app_info_print output. It only matches when
    /// "public" is the first block right after the opening brace of "branches".
    /// </summary>
    [GeneratedRegex(@"""branches""\s*\{\s*""public""\s*\{\s*""buildid""\s*""(\d+)""")]
    private static partial Regex PublicBuildId();

    /// <summary>
    /// Buildid of the current public release, read anonymously from app info.
    /// Null when it cannot be determined.
    /// </summary>
    public async Task<string?> LatestBuildIdAsync(int appId, CancellationToken ct)
    {
        // Null rather than an error when SteamCMD is missing.
        if (!IsInstalled)
        {
            return null;
        }
        var output = new StringBuilder();
        // Runs outside any job: output is collected only into this buffer, with an anonymous login
        // and no secrets. The exit result is not checked, and only the regex match decides the
        // answer.
        await ProcessRunner.RunAsync(
            ExePath,
            ["+login", "anonymous", "+app_info_update", "1",
             "+app_info_print", appId.ToString(CultureInfo.InvariantCulture), "+quit"],
            SteamCmdDir,
            line => output.AppendLine(line),
            [],
            ct);
        // Null whenever the output holds no matching block.
        return PublicBuildId().Match(output.ToString()) is { Success: true } m
            ? m.Groups[1].Value
            : null;
    }

    // ------------------------------------------------------------------
    // Shared plumbing
    // ------------------------------------------------------------------

    private bool CheckReady(Job job, out (string Username, string Password) credentials)
    {
        // Both failures finish the job with a code the UI can show, and leave credentials at
        // default.
        if (!IsInstalled)
        {
            job.Finish(JobState.Failed, "no-steamcmd", "SteamCMD n'est pas installé (page Steam).");
            credentials = default;
            return false;
        }
        if (Credentials() is { } c)
        {
            credentials = c;
            return true;
        }
        job.Finish(JobState.Failed, "no-account", "Aucun compte Steam enregistré (page Steam).");
        credentials = default;
        return false;
    }

    /// <summary>
    /// Logs in with the saved account. The password is passed to SteamCMD on
    /// its command line and masked in the job log.
    /// </summary>
    private async Task<string> RunLoggedIn(
        Job job,
        IReadOnlyList<string> beforeLogin,
        IReadOnlyList<string> commands,
        CancellationToken ct,
        Action<string>? inspect = null)
    {
        // Throws if the account was removed after the caller's readiness check.
        var (user, password) = Credentials() ?? throw new InvalidOperationException("Aucun compte Steam enregistré.");
        // First try the session SteamCMD remembers from an earlier login; only
        // when that fails, log in again with the saved password.
        string outcome = "unknown";
        // The first pass logs in with the username only, relying on SteamCMD's cached session. The
        // second adds the saved password.
        foreach (bool withPassword in new bool[] { false, true })
        {
            // Caller arguments come first, then the login, then the commands and "+quit".
            var args = new List<string>(beforeLogin) { "+login", user };
            if (withPassword)
            {
                args.Add(password);
            }
            args.AddRange(commands);
            args.Add("+quit");
            // Reset on each pass, so a first-pass verdict such as "guard" does not carry into the
            // password run.
            outcome = "unknown";
            // The password is masked on both passes. The caller's inspect callback also sees lines
            // from both runs, so its collected state adds up across them.
            await RunSteamCmd(job, args, [password], ct, line =>
            {
                outcome = Classify(line, outcome);
                inspect?.Invoke(line);
            });
            if (outcome == "ok")
            {
                if (withPassword)
                {
                    // The verified timestamp is only refreshed when the password itself was
                    // accepted, not when a cached session was reused.
                    _store.Set(VerifiedKey, DateTimeOffset.UtcNow.ToString("O"));
                }
                return outcome;
            }
            if (!withPassword)
            {
                job.Log("Connexion mémorisée indisponible : nouvelle connexion avec le mot de passe enregistré…");
            }
        }
        // After two failed passes this is the password run's verdict.
        return outcome;
    }

    /// <summary>Returns false (and finishes the job) when SteamCMD is not installed.</summary>
    private bool CheckSteamCmd(Job job)
    {
        if (IsInstalled)
        {
            return true;
        }
        job.Finish(JobState.Failed, "no-steamcmd", "SteamCMD n'est pas installé (page Steam).");
        return false;
    }

    private async Task<string> RunAnonymous(
        Job job,
        IReadOnlyList<string> beforeLogin,
        IReadOnlyList<string> commands,
        CancellationToken ct,
        Action<string>? inspect = null)
    {
        // A single run with an anonymous login and nothing to mask.
        var args = new List<string>(beforeLogin) { "+login", "anonymous" };
        args.AddRange(commands);
        args.Add("+quit");
        string outcome = "unknown";
        await RunSteamCmd(job, args, [], ct, line =>
        {
            outcome = Classify(line, outcome);
            inspect?.Invoke(line);
        });
        return outcome;
    }

    private static void FailLogin(Job job, string outcome)
    {
        // The failure code matches the outcome for the four known verdicts. Any other value maps
        // to "unknown" with a pointer to the log.
        var (state, message) = outcome switch
        {
            "guard" => ("guard", "Steam demande une confirmation : valide la connexion sur ton téléphone ou saisis le code Steam Guard (page Steam, « Tester la connexion »)."),
            "guard-invalid" => ("guard-invalid", "Le code Steam Guard est incorrect ou expiré."),
            "password" => ("password", "Identifiant ou mot de passe Steam incorrect."),
            "ratelimit" => ("ratelimit", "Trop de tentatives : Steam bloque temporairement ce compte, réessaie plus tard."),
            _ => ("unknown", "Connexion impossible (voir le journal ci-dessus).")
        };
        job.Finish(JobState.Failed, state, message);
    }

    /// <summary>Once a verdict is in it sticks: later prompts must not overwrite it.</summary>
    private static string Classify(string line, string current)
    {
        // Only "ok" is final. Other verdicts can still be replaced by later lines, e.g. "guard"
        // followed by a "Rate Limit" line becomes "ratelimit".
        if (current == "ok")
        {
            return current;
        }
        // Any of these success markers counts as a login, all matched case-insensitively.
        if (line.Contains("Logged in OK", StringComparison.OrdinalIgnoreCase)
            || line.Contains("to Steam Public...OK", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Waiting for user info...OK", StringComparison.OrdinalIgnoreCase))
        {
            return "ok";
        }
        // Checked before the general Steam Guard test so that a rejected code is reported apart
        // from a request for a code.
        if (line.Contains("Invalid Login Auth Code", StringComparison.OrdinalIgnoreCase))
        {
            return "guard-invalid";
        }
        if (line.Contains("Steam Guard", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Two-factor", StringComparison.OrdinalIgnoreCase))
        {
            return "guard";
        }
        if (line.Contains("Invalid Password", StringComparison.OrdinalIgnoreCase))
        {
            return "password";
        }
        if (line.Contains("Rate Limit", StringComparison.OrdinalIgnoreCase))
        {
            return "ratelimit";
        }
        // Lines that match no marker leave the verdict as it was.
        return current;
    }

    /// <summary>SteamCMD exits 0 even on these, so they must be picked out of the log.</summary>
    private static string? AppError(string line, string gameName)
    {
        // Ownership is reported on its own because it needs a licence, not a retry.
        if (line.Contains("No subscription", StringComparison.OrdinalIgnoreCase))
        {
            return $"Ce compte Steam ne possède pas {gameName} (aucune licence pour cette application).";
        }
        // Only lines carrying one of the install-failure markers produce an error. All other lines
        // return null.
        if (!line.Contains("Failed to install app", StringComparison.OrdinalIgnoreCase)
            && !line.Contains("Error! App", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Uses the text of the final parenthesized group as the reason, otherwise the whole line.
        // For example, "Failed to install app 'x' (Disk write failure)" gives "Disk write
        // failure", which picks the disk-space message.
        string reason = TrailingParenthesis().Match(line) is { Success: true } m
            ? m.Groups[1].Value
            : line;
        return reason.Contains("disk", StringComparison.OrdinalIgnoreCase)
            ? $"Espace disque insuffisant ou écriture impossible ({reason})."
            : $"L'installation a échoué : {reason}.";
    }

    /// <summary>
    /// The group must close the line, allowing only trailing whitespace and no nested parentheses.
    /// A line ending in ")." does not match, so AppError falls back to the whole line.
    /// </summary>
    [GeneratedRegex(@"\(([^()]+)\)\s*$")]
    private static partial Regex TrailingParenthesis();

    private async Task RunSteamCmd(
        Job job,
        IReadOnlyList<string> args,
        IReadOnlyList<string> secrets,
        CancellationToken ct,
        Action<string>? inspect = null)
    {
        // Starting at MinValue means the first "Update state" line is always logged.
        DateTime lastProgress = DateTime.MinValue;
        // SteamCmdDir is the working directory. The secrets go to the runner together with the
        // line callback.
        await ProcessRunner.RunAsync(ExePath, args, SteamCmdDir, line =>
        {
            // Callers see every line, including those throttled out of the log.
            inspect?.Invoke(line);

            // The comma is replaced so that "12,5" and "12.5" both parse to 12.5 under the
            // invariant culture. The progress bar moves even for lines that are later throttled.
            if (ProgressPattern().Match(line) is { Success: true } m
                && double.TryParse(m.Groups[1].Value.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double progress))
            {
                job.SetProgress(progress);
            }
            // Only "Update state" lines are throttled; every other line is logged.
            if (line.StartsWith("Update state", StringComparison.OrdinalIgnoreCase))
            {
                if (DateTime.UtcNow - lastProgress < ProgressThrottle)
                {
                    return;  // keep the log readable; the bar already moved
                }
                // The time is updated only when a line is actually logged, so at most one such
                // line is written every two seconds.
                lastProgress = DateTime.UtcNow;
            }
            job.Log(line);
        }, secrets, ct);
    }

    /// <summary>
    /// Matches "progress:" in any case, with optional spaces and a decimal part, e.g. "Progress:
    /// 45,67" captures "45,67".
    /// </summary>
    [GeneratedRegex(@"progress:\s*(\d+(?:[.,]\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex ProgressPattern();
}
