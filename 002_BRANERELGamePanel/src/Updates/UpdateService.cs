using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Jobs;
using BRANEREL.Install;
using BRANEREL.Update;

namespace BRANEREL.GamePanel.Updates;

/// <summary>
/// Mise à jour automatique du panneau.
///
/// La boucle complète :
/// panneau → serveur (update.php) → vérification signature + empreinte → téléchargement
/// → installateur silencieux → lecture du résultat au redémarrage.
///
/// Aucun secret n'est embarqué ici : seule la clé publique sert à vérifier les signatures.
/// </summary>
public sealed class UpdateService
{
	public const string DefaultUrl = "https://panel-updates.example/update.php";

	/// <summary>Intervalle entre deux contrôles automatiques.</summary>
	public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

	public const string JobKey = "update-install";
	private const string UrlKey = "update_url";
	private const string ModeKey = "update_mode";
	private const string StartKey = "update_window_start";
	private const string EndKey = "update_window_end";
	private const string CheckedKey = "update_checked_at";
	private const string ErrorKey = "update_error";
	private const string AvailableKey = "update_available";
	private const string DismissedKey = "update_dismissed";
	private const string HistoryKey = "update_history";
	private const string BlockedKey = "update_auto_blocked";

	private const int MaxHistory = 10;

	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	private readonly SettingsStore store;
	private readonly PanelPaths paths;
	private readonly UpdateClient client;
	private readonly JobManager jobs;
	private readonly AuditLog audit;
	private readonly IInstallerLauncher launcher;
	private readonly UpdateOptions options;
	private readonly ILogger<UpdateService> logger;
	private readonly SemaphoreSlim _checkGate = new(1, 1);
	private readonly object _outcomeGate = new();

	public UpdateService(
		SettingsStore store,
		PanelPaths paths,
		UpdateClient client,
		JobManager jobs,
		AuditLog audit,
		IInstallerLauncher launcher,
		UpdateOptions options,
		ILogger<UpdateService> logger)
	{
		this.store = store;
		this.paths = paths;
		this.client = client;
		this.jobs = jobs;
		this.audit = audit;
		this.launcher = launcher;
		this.options = options;
		this.logger = logger;
	}

	/// <summary>Installateurs téléchargés, dans le coffre.</summary>
	private string UpdatesDir => Path.Combine(paths.DataDir, "updates");

	private string InstallerPath(string version)
		=> Path.Combine(UpdatesDir, "MideZa_Setup_" + version + ".exe");

	/// <summary>
	/// Any stored value other than "auto", including no value at all, means notify.
	/// </summary>
	public string Mode => store.Get(ModeKey) == "auto" ? "auto" : "notify";

	/// <summary>
	/// Stored hours outside 0–23, or that do not parse, fall back to the defaults of 3 and 6.
	/// </summary>
	public int WindowStart => ReadHour(StartKey, 3);

	public int WindowEnd => ReadHour(EndKey, 6);

	public string ServerUrl
	{
		get
		{
			string? value = store.Get(UrlKey);
			return string.IsNullOrEmpty(value) ? options.DefaultUrl : value;
		}
	}

	private int ReadHour(string key, int fallback)
	{
		string? raw = store.Get(key);
		return int.TryParse(raw, out int value) && value is >= 0 and <= 23 ? value : fallback;
	}

	/// <summary>Enregistre les réglages. Renvoie un message d'erreur ou <c>null</c>.</summary>
	public string? SaveSettings(string mode, int windowStart, int windowEnd, string? url)
	{
		// All validation runs before anything is written, so a rejected call leaves every setting
		// unchanged.
		if (mode is not ("notify" or "auto"))
		{
			return "Mode inconnu.";
		}

		if (windowStart is < 0 or > 23 || windowEnd is < 0 or > 23)
		{
			return "Les heures vont de 0 à 23.";
		}

		string? normalized = null;
		// A blank URL, or one equal to the default (ignoring case and surrounding spaces), is
		// stored as no override.
		if (!string.IsNullOrWhiteSpace(url) && !string.Equals(url.Trim(), options.DefaultUrl, StringComparison.OrdinalIgnoreCase))
		{
			if (!NetworkRules.TryValidateServerUrl(url, "les mises à jour", out Uri? parsed, out string problem))
			{
				return problem;
			}

			normalized = parsed!.ToString();
		}

		store.Set(ModeKey, mode);
		store.Set(StartKey, windowStart.ToString());
		store.Set(EndKey, windowEnd.ToString());
		if (normalized is null)
		{
			store.Remove(UrlKey);
		}
		else
		{
			store.Set(UrlKey, normalized);
		}

		return null;
	}

	/// <summary>True si l'heure locale est dans la plage d'installation automatique.</summary>
	public bool InWindow(DateTimeOffset now)
	{
		// A start equal to the end means the window covers the whole day. With the defaults 3 and
		// 6, the window runs from 03:00 to 05:59, because the end hour is excluded.
		int start = WindowStart;
		int end = WindowEnd;
		if (start == end)
		{
			return true;
		}

		// The hour is read in the offset carried by now, so the caller decides which clock counts.
		// When start is greater than end, the window wraps past midnight: start 22 and end 4
		// accept hours 22, 23, 0, 1, 2 and 3.
		int hour = now.Hour;
		return start < end
			? hour >= start && hour < end
			: hour >= start || hour < end;
	}

	// --- contrôle ---------------------------------------------------------

	/// <summary>
	/// Le numéro annoncé peut n'avoir que trois chiffres (1.0.3) : on complète avec des zéros avant de comparer.
	/// </summary>
	private static Version Normalize(Version v) =>
		new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

	private Version Current =>
		UpdateSigning.TryParseVersion(options.CurrentVersion, out Version parsed)
			? Normalize(parsed)
			: new Version(0, 0, 0, 0);

	/// <summary>
	/// An announced version that does not parse is never newer.
	/// </summary>
	private bool IsNewer(string version) =>
		UpdateSigning.TryParseVersion(version, out Version parsed) && Normalize(parsed) > Current;

	/// <summary>Mise à jour annoncée et encore valable, ou null.</summary>
	public UpdateManifest? Available()
	{
		string? raw = store.Get(AvailableKey);
		if (string.IsNullOrEmpty(raw))
		{
			return null;
		}

		try
		{
			var manifest = JsonSerializer.Deserialize<UpdateManifest>(raw, Json);
			// A stored announcement stops counting once the running version catches up with it.
			// Corrupt JSON is treated as no announcement.
			return manifest is not null && IsNewer(manifest.Version) ? manifest : null;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	public UpdateStatus Status()
	{
		// The outcome is read first, so the history and the available update reflect an install
		// that has just finished.
		ConsumeOutcome();
		UpdateManifest? manifest = Available();
		string? checkedRaw = store.Get(CheckedKey);

		return new UpdateStatus(
			CurrentVersion: options.CurrentVersion,
			Mode: Mode,
			WindowStart: WindowStart,
			WindowEnd: WindowEnd,
			ServerUrl: ServerUrl,
			IsDefaultServer: store.Get(UrlKey) is null || store.Get(UrlKey)!.Length == 0,
			LastCheckAt: DateTimeOffset.TryParse(checkedRaw, out DateTimeOffset d) ? d : null,
			LastError: store.Get(ErrorKey),
			Available: manifest is null
				? null
				: new UpdateAvailable(manifest.Version, manifest.Released, manifest.Notes, manifest.Size),
			Dismissed: manifest is not null && store.Get(DismissedKey) == manifest.Version,
			CanInstall: options.IsWindowsService,
			InstallerReady: manifest is not null && File.Exists(InstallerPath(manifest.Version)),
			JobId: jobs.FindRunning(JobKey)?.Id,
			DevelopmentKey: false,
			KeyFingerprint: KeyFingerprintOf(options.PublicKeyPem),
			History: History());
	}

	/// <summary>Empreinte de la clé, ou « ? » si elle est illisible : jamais d'exception pour l'affichage.</summary>
	private static string KeyFingerprintOf(string pem)
	{
		try
		{
			return UpdateSigning.Fingerprint(pem);
		}
		catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or ArgumentException)
		{
			return "?";
		}
	}

	/// <summary>
	/// Version annoncée et pas encore écartée par l'utilisateur, ou null.
	/// </summary>
	public string? NotifiableVersion()
	{
		UpdateManifest? manifest = Available();
		return manifest is null || store.Get(DismissedKey) == manifest.Version ? null : manifest.Version;
	}

	public void Dismiss(string? version)
	{
		UpdateManifest? manifest = Available();
		// A null version dismisses the current announcement. Any other version that does not match
		// the current one is ignored.
		if (manifest is not null && (version is null || version == manifest.Version))
		{
			store.Set(DismissedKey, manifest.Version);
		}
	}

	/// <summary>Contrôle maintenant, hors boucle. Sérialisé : un seul contrôle à la fois.</summary>
	public async Task CheckAsync(CancellationToken ct)
	{
		// This wait happens before the try, so a cancelled wait never reaches Release.
		await _checkGate.WaitAsync(ct);
		try
		{
			ManifestResult result = await client.FetchManifestAsync(ServerUrl, ct);
			// The check time is recorded even when the fetch fails. It is stored in UTC in the "O"
			// round-trip format, which is how Status parses it.
			store.Set(CheckedKey, DateTimeOffset.UtcNow.ToString("O"));

			if (result.Error is not null)
			{
				store.Set(ErrorKey, result.Error);
				logger.LogInformation("Contrôle des mises à jour : {Error}", result.Error);
				return;
			}

			// A successful fetch clears the previous error, even when nothing newer is announced.
			store.Remove(ErrorKey);

			UpdateManifest? manifest = result.Manifest;
			if (manifest is null || !IsNewer(manifest.Version))
			{
				// Rien de plus récent : on ne garde rien d'annoncé.
				store.Remove(AvailableKey);
				return;
			}

			// Sans signature valable, on n'enregistre même pas la version : l'affichage
			// ne peut pas proposer de lancer l'installateur.
			if (!UpdateSigning.Verify(options.PublicKeyPem, manifest.Version, manifest.Size, manifest.Sha256, manifest.Signature, out string signatureProblem))
			{
				store.Remove(AvailableKey);
				store.Set(ErrorKey, "Une mise à jour est annoncée mais sa signature est invalide : elle est ignorée. " + signatureProblem);
				audit.Write(null, "update.rejected", manifest.Version + " : " + signatureProblem);
				logger.LogWarning("Mise à jour {Version} refusée : {Problem}", manifest.Version, signatureProblem);
				return;
			}

			// The old announcement is read before it is overwritten, so the log line appears once
			// per new version rather than on every check.
			UpdateManifest? previous = Available();
			if (previous is null || previous.Version != manifest.Version)
			{
				logger.LogInformation("Mise à jour disponible : {Version}", manifest.Version);
			}

			store.Set(AvailableKey, JsonSerializer.Serialize(manifest, Json));
		}
		finally
		{
			_checkGate.Release();
		}
	}

	// --- installation -----------------------------------------------------

	/// <summary>Télécharge et vérifie l'installateur, puis renvoie son chemin.</summary>
	private async Task<string> PrepareInstallerAsync(UpdateManifest manifest, Job job, CancellationToken ct)
	{
		Directory.CreateDirectory(UpdatesDir);
		string file = InstallerPath(manifest.Version);

		// Nettoyage des vieux installateurs, pour ne pas encombrer le coffre.
		foreach (string other in Directory.EnumerateFiles(UpdatesDir, "MideZa_Setup_*.exe")
			.Where(f => !f.Equals(file, StringComparison.OrdinalIgnoreCase)))
		{
			TryDelete(other);
		}

		// Déjà téléchargé et encore intact : on ne retélécharge pas.
		if (File.Exists(file) && new FileInfo(file).Length == manifest.Size
			&& string.Equals(UpdateSigning.Sha256File(file), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
		{
			job.Log("Fichier déjà téléchargé : contrôle seulement.");
		}
		else
		{
			// A partial or mismatched file is removed before downloading again.
			TryDelete(file);

			long? free = SafeFreeSpace(UpdatesDir);
			// Twice the installer size must be free. For example, a 200 MB installer needs 400 MB.
			// When the free space cannot be read, the check is skipped.
			if (free is { } bytes && bytes < manifest.Size * 2)
			{
				throw new UpdateException($"Pas assez de place sur le disque ({FormatMb(bytes)} libres, {FormatMb(manifest.Size * 2)} nécessaires).");
			}

			job.Log($"Téléchargement de la version {manifest.Version} ({FormatMb(manifest.Size)})…");
			await client.DownloadAsync(manifest, file, job.SetProgress, ct);
			job.Log("Téléchargement terminé.");
		}

		// Le contrôle final se refait toujours, même pour un fichier déjà téléchargé :
		// on ne lance jamais un exécutable qui n'a pas été authentifié à l'instant.
		job.Log("Contrôle de l'empreinte et de la signature…");
		// The hash passed to Verify is the one just computed from disk, not the announced one. The
		// signature is therefore checked against the bytes that will actually run.
		string hash = UpdateSigning.Sha256File(file);
		if (!string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase) || new FileInfo(file).Length != manifest.Size)
		{
			TryDelete(file);
			throw new UpdateException("Le fichier ne correspond pas à l'annonce : refusé.");
		}

		if (!UpdateSigning.Verify(options.PublicKeyPem, manifest.Version, manifest.Size, hash, manifest.Signature, out string signatureProblem))
		{
			TryDelete(file);
			audit.Write(null, "update.rejected", manifest.Version + " : " + signatureProblem);
			throw new UpdateException("Signature invalide : le fichier n'a pas été signé par l'éditeur, il est refusé. " + signatureProblem);
		}

		// Deuxième ceinture : l'installateur doit bien contenir la version annoncée.
		string embedded = (FileVersionInfo.GetVersionInfo(file).ProductVersion ?? "").Split('+')[0].Trim();
		if (embedded.Length > 0 && UpdateSigning.TryParseVersion(embedded, out Version got) && UpdateSigning.TryParseVersion(manifest.Version, out Version expected) && Normalize(got) != Normalize(expected))
		{
			TryDelete(file);
			throw new UpdateException($"Le fichier contient la version {embedded} alors que {manifest.Version} était annoncée : refusé.");
		}

		job.Log("Fichier authentique ✓ (signature de l'éditeur valide).");
		return file;
	}

	/// <summary>
	/// Lance une mise à jour. Le travail lourd (téléchargement) passe dans un job ;
	/// le reste n'est pas annulable car il s'agit d'arrêter le panneau lui-même.
	/// </summary>
	public Job StartInstall(long? userId, string? ip)
	{
		UpdateManifest manifest = Available()
			?? throw new UpdateException("Aucune mise à jour n'est disponible. Clique sur « Vérifier maintenant ».");

		audit.Write(userId, "update.install", options.CurrentVersion + " → " + manifest.Version, ip);

		return jobs.Start(
			JobKey,
			"Mise à jour vers la version " + manifest.Version,
			(job, ct) => InstallAsync(manifest, job, ct),
			TimeSpan.FromMinutes(40));
	}

	private async Task InstallAsync(UpdateManifest manifest, Job job, CancellationToken ct)
	{
		job.Log("Mise à jour " + options.CurrentVersion + " → " + manifest.Version);

		string file = await PrepareInstallerAsync(manifest, job, ct);

		// Hors service Windows, le panneau ne peut rien faire tout seul : on garde le fichier.
		if (options.IsWindowsService is false)
		{
			string note = "Le panneau ne tourne pas comme service Windows : l'installation automatique n'est pas possible ici. "
				+ "L'installateur est prêt : " + file + " (lance-le en administrateur).";
			job.Log(note);
			AddHistory(new UpdateHistoryEntry(DateTimeOffset.UtcNow, options.CurrentVersion, manifest.Version, "downloaded", "Téléchargée et vérifiée ; installation manuelle."));
			job.Finish(JobState.Succeeded, "downloaded", note);
			return;
		}

		// Intention déclarée avant le lancement : si tout casse, la version d'après
		// saura au moins ce qu'il y avait avant.
		File.WriteAllText(Path.Combine(UpdatesDir, "pending.json"), JsonSerializer.Serialize(new
		{
			from = options.CurrentVersion,
			to = manifest.Version,
			at = DateTimeOffset.UtcNow,
		}, Json));

		AddHistory(new UpdateHistoryEntry(DateTimeOffset.UtcNow, options.CurrentVersion, manifest.Version, "started", "Installation lancée."));

		job.Log("Lancement de l'installation : le panneau va s'arrêter puis redémarrer tout seul (environ une minute).");
		job.Log("Tes serveurs de jeu continuent de tourner. Si la nouvelle version ne démarre pas, l'ancienne est remise automatiquement.");
		// The job is finished before the launch, because launching the installer stops the panel.
		job.Finish(JobState.Succeeded, "launched", "Installation lancée : le panneau redémarre.");

		// On laisse au job le temps de se terminer, puis on lance l'installateur.
		await Task.Delay(options.LaunchDelay, CancellationToken.None);

		try
		{
			launcher.Launch(file, Path.Combine(UpdatesDir, "install.log"));
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
		{
			logger.LogError(ex, "Installateur impossible à lancer");
			// When the launch fails, pending.json is removed, so the next startup does not record
			// a second failure for the same attempt.
			AddHistory(new UpdateHistoryEntry(DateTimeOffset.UtcNow, options.CurrentVersion, manifest.Version, "failed", "Installateur impossible à lancer : " + ex.Message));
			store.Set(BlockedKey, manifest.Version);
			TryDelete(Path.Combine(UpdatesDir, "pending.json"));
		}
	}

	// --- démarrage : voir ce qui s'est passé ------------------------------

	/// <summary>Au démarrage du panneau : lit un éventuel résultat d'installation.</summary>
	public void ProcessStartup()
	{
		// When an outcome is read, ConsumeOutcome has already deleted pending.json.
		bool hadOutcome = ConsumeOutcome();

		// Installation lancée mais aucun résultat : elle n'est signalée comme échouée
		// qu'une fois, et seulement si c'est encore la même installation qui est en cause.
		try
		{
			string pending = Path.Combine(UpdatesDir, "pending.json");
			// If the outcome file is still present here, it could not be read. pending.json is
			// then kept so the next pass can try again.
			if (File.Exists(pending) && !File.Exists(UpdateOutcome.PathIn(paths.DataDir)))
			{
				// Sans résultat, l'installation n'est signalée comme échouée QUE si la
				// dernière entrée est « started » vers une version encore plus récente.
				bool failed = false;
				UpdateHistoryEntry? last = null;
				if (!hadOutcome)
				{
					last = History().FirstOrDefault();
					// A failure is recorded only if the last entry is "started" and its target is
					// still newer than the running version. If the panel already runs that
					// version, the install succeeded without leaving a result.
					failed = last?.Status == "started" && last.To is { } to && IsNewer(to);
				}

				if (failed)
				{
					File.Delete(pending);
					AddHistory(new UpdateHistoryEntry(DateTimeOffset.UtcNow, last!.From, last.To, "failed",
						"L'installation n'a pas abouti (aucun résultat enregistré)."));
					store.Set(BlockedKey, last.To);
				}
				else if (!hadOutcome)
				{
					// Aucun résultat et rien à signaler : le fichier en attente n'a plus lieu d'être.
					File.Delete(pending);
				}
			}

			CleanInstallers();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			logger.LogWarning(ex, "Nettoyage des mises à jour impossible");
		}
	}

	/// <summary>Lit le résultat laissé par l'installateur, s'il y en a un, et l'ajoute à l'historique.</summary>
	/// <returns>True si un résultat a été lu.</returns>
	public bool ConsumeOutcome()
	{
		// Au démarrage, le check planifié peut tomber en même temps : sans verrou,
		// les deux lectures+ajouts doublent l'entrée d'historique.
		lock (_outcomeGate)
		{
			try
			{
				UpdateOutcome? outcome = UpdateOutcome.Read(paths.DataDir);
				if (outcome is null)
				{
					return false;
				}

				AddHistory(new UpdateHistoryEntry(outcome.At, outcome.From, outcome.To, outcome.Status, outcome.Message));
				audit.Write(null, "update." + outcome.Status, outcome.From + " → " + outcome.To + (string.IsNullOrEmpty(outcome.Message) ? "" : " : " + outcome.Message));
				logger.LogInformation("Mise à jour {From} → {To} : {Status}", outcome.From, outcome.To, outcome.Status);

				// Une installation qui n'a pas réussi bloque cette version-là pour l'installation
				// automatique : sinon elle serait relancée à chaque passage.
				if (outcome.Status is not "success" && outcome.To is { } blocked)
				{
					store.Set(BlockedKey, blocked);
				}

				// The outcome file is deleted only after the history and audit entries are
				// written.
				UpdateOutcome.Delete(paths.DataDir);
				TryDelete(Path.Combine(UpdatesDir, "pending.json"));
				CleanInstallers();
				return true;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
			{
				// Fichier verrouillé par l'installateur ou JSON corrompu : rien à signaler de plus.
				logger.LogWarning(ex, "Résultat de mise à jour illisible");
				return false;
			}
		}
	}

	/// <summary>
	/// Supprime les installateurs du coffre une fois le cycle clos. Garde tout si une
	/// mise à jour est encore annoncée : le fichier déjà téléchargé peut encore servir.
	/// </summary>
	private void CleanInstallers()
	{
		// While an update is still announced, every installer is kept, since the downloaded file
		// can still be reused.
		if (!Directory.Exists(UpdatesDir) || Available() is not null)
		{
			return;
		}

		foreach (string file in Directory.EnumerateFiles(UpdatesDir, "MideZa_Setup_*.exe"))
		{
			TryDelete(file);
		}
	}

	/// <summary>
	/// Boucle automatique : mode auto, service présent, dans la plage horaire, aucun job en cours.
	/// </summary>
	public bool ShouldAutoInstall()
	{
		if (Mode != "auto" || !options.IsWindowsService)
		{
			return false;
		}

		UpdateManifest? manifest = Available();
		// A dismissed version is also skipped in automatic mode. The block matches the exact
		// version string.
		if (manifest is null || store.Get(DismissedKey) == manifest.Version || store.Get(BlockedKey) == manifest.Version)
		{
			return false;
		}

		// Le service s'arrête : on ne prend jamais ça au milieu d'un job.
		return InWindow(options.Now) && !jobs.AnyRunning;
	}

	public IReadOnlyList<UpdateHistoryEntry> History()
	{
		try
		{
			string? raw = store.Get(HistoryKey);
			return string.IsNullOrEmpty(raw)
				? new List<UpdateHistoryEntry>()
				: JsonSerializer.Deserialize<List<UpdateHistoryEntry>>(raw, Json) ?? new List<UpdateHistoryEntry>();
		}
		catch (JsonException)
		{
			// Unreadable history reads as empty. The next AddHistory then replaces it with the new
			// entry alone.
			return Array.Empty<UpdateHistoryEntry>();
		}
	}

	private void AddHistory(UpdateHistoryEntry entry)
	{
		var list = History().ToList();
		list.Insert(0, entry);
		// The newest entry comes first, and the list is capped at 10, so the oldest entry is
		// dropped when an 11th arrives.
		store.Set(HistoryKey, JsonSerializer.Serialize(list.Take(MaxHistory), Json));
	}

	/// <summary>
	/// Uses 1 Mo = 1,048,576 bytes with one optional decimal. For example, 157,286,400 gives "150
	/// Mo" and 1,572,864 gives "1.5 Mo". The decimal separator follows the current culture.
	/// </summary>
	private static string FormatMb(long bytes) => $"{bytes / 1_048_576.0:0.#} Mo";

	private static long? SafeFreeSpace(string path)
	{
		try
		{
			// Returns null when the drive cannot be queried, which disables the disk-space check.
			return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
		}
		catch (Exception ex) when (ex is ArgumentException or IOException)
		{
			return null;
		}
	}

	private static void TryDelete(string path)
	{
		try
		{
			// A missing file is not an error for File.Delete. Lock and permission failures are
			// ignored.
			File.Delete(path);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}
	}
}

/// <summary>
/// Contrôle les mises à jour en arrière-plan (toutes les 6 h) et déclenche
/// l'installation si le mode automatique et la plage horaire le permettent.
/// </summary>
public sealed class UpdateChecker(UpdateService updates, ILogger<UpdateChecker> logger) : BackgroundService
{
	private static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(2);
	private static readonly TimeSpan Tick = TimeSpan.FromMinutes(5);

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try
		{
			// The first check waits two minutes after startup.
			await Task.Delay(FirstDelay, stoppingToken);
			// MinValue makes the first tick run a check.
			DateTimeOffset lastCheck = DateTimeOffset.MinValue;
			while (!stoppingToken.IsCancellationRequested)
			{
				try
				{
					// Un résultat d'installation peut arriver à n'importe quel tick, pas
					// seulement après le premier contrôle : sinon l'historique accuse
					// jusqu'à 6 h de retard après un rollback.
					updates.ConsumeOutcome();

					// Checks run at 5-minute tick granularity, so the gap between two checks can
					// reach about 6 h 05. If CheckAsync throws, lastCheck is not updated and the
					// next tick retries. A fetch error that CheckAsync handles itself still counts
					// as a completed check.
					if (DateTimeOffset.UtcNow - lastCheck >= UpdateService.CheckInterval)
					{
						await updates.CheckAsync(stoppingToken);
						lastCheck = DateTimeOffset.UtcNow;
					}

					if (updates.ShouldAutoInstall())
					{
						logger.LogInformation("Installation automatique de la mise à jour (mode automatique, plage horaire atteinte).");
						updates.StartInstall(null, null);
					}
				}
				catch (Exception ex) when (ex is not OperationCanceledException)
				{
					logger.LogWarning(ex, "Contrôle des mises à jour échoué");
				}

				// Cancelling during this delay throws. The outer catch turns that into a normal
				// exit.
				await Task.Delay(Tick, stoppingToken);
			}
		}
		catch (OperationCanceledException)
		{
		}
	}
}
