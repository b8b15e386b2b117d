using System.Security.Claims;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Backups;
using BRANEREL.GamePanel.Games;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Jobs;
using BRANEREL.GamePanel.Licensing;
using BRANEREL.GamePanel.Scheduling;

namespace BRANEREL.GamePanel.Api;

/// <summary>
/// API REST des instances — tout le panneau passe par elle.
/// Lecture = voir l'instance. Pilotage (démarrer, arrêter, redémarrer) = son
/// droit dédié — le rôle contrôleur n'a que celui-là. Modifier la configuration
/// = « instance.config ». Cycle d'une instance = administrateur.
/// </summary>
public static class InstanceEndpoints
{
    public static void MapInstanceEndpoints(this WebApplication app)
    {
        // Both groups share the /api prefix. The api group only requires a signed-in user, and
        // per-instance rights are checked route by route through Guard. The admin group adds the
        // "admin" policy.
        var api = app.MapGroup("/api").RequireAuthorization();
        var admin = app.MapGroup("/api").RequireAuthorization("admin");

        // ---- Gestion des serveurs maîtres Steam (administrateur) ----------

        admin.MapPost("/games/{game}/master/install",
            (string game, MasterInstallRequest body, GameServerService servers,
             AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
            {
                // Find is used because the game comes from the URL and may be unknown, which gives
                // a 404. Stored instances use Get instead.
                var def = GameCatalog.Find(game);
                if (def is null) return ApiResults.Error(404, "Jeu inconnu.");

                var (job, error) = servers.StartMasterInstall(def, body.Dir);
                if (job is null) return ApiResults.Error(400, error!);

                // The audit records the master directory for this game, as resolved after the
                // install job was started.
                audit.Write(ApiResults.UserId(principal), $"{def.Id}.master_install", servers.MasterDir(def),
                    ApiResults.ClientIp(http));
                return Results.Ok(new { job = job.Id });
            });

        // ---- Catalogue des jeux connus (lecture seule) --------------------

        api.MapGet("/games", (GameServerService servers, ClaimsPrincipal principal) =>
            Results.Ok(GameCatalog.All.Select(g => new
            {
                id = g.Id,                         // identifiant stable stocké en base
                name = g.Name,
                usesMaps = g.UsesMaps,             // false : pas de champ Map (ARK, Enshrouded)
                managesSettings = g.ManagesSettings, //  false : pas de réglages en formulaire (type « Minecraft »)
                supportsMods = g.SupportsMods,     //  false : pas de champ Mods (Enshrouded, 7 Days)
                canAnnounce = g.CanAnnounce,       //  false : pas de message via RCON (7 Days)
                gracefulStop = g.GracefulStop,     //  false : Ctrl+C casse le serveur (7 Days)
                reportsPlayers = g.ReportsPlayers, //  false : aucun joueur en direct (Enshrouded)
                needsSteamAccount = g.NeedsSteamAccount, // false : téléchargement anonyme, sans compte
                notice = g.Notice,                 // null si le jeu n'en signale aucune
                joinPasswordLabel = g.JoinPasswordLabel,
                adminPasswordLabel = g.AdminPasswordLabel,
                defaultSlots = g.DefaultSlots,     // valeur du champ « Joueurs max »
                maxSlots = g.MaxSlots,
                downloadSizeHint = g.DownloadSizeHint,
                knownMaps = g.KnownMaps,           // suggestions de cartes (saisie libre) ; [] si aucune
                hasJoinPassword = g.HasJoinPassword, // false : pas de mot de passe du tout (7 Days)
                adminAtCreate = g.AdminAtCreate,   //  true : l'admin se crée avec l'instance (ARK)
                allowCustomMap = g.AllowCustomMap, //  false : pas de carte perso (Enshrouded)
                install = g.Install.ToString().ToLowerInvariant(),
                consentText = g.ConsentText,       // consentement (EULA de l'éditeur) exigé à la création ; null sinon
                consentUrl = g.ConsentUrl,
                importHelp = g.ImportHelp,         // aide au collage d'une sauvegarde du jeu ; null si import impossible
                maxInstances = g.MaxInstances == int.MaxValue ? (int?)null : g.MaxInstances,
                markerExe = g.ExeName,
                portLabels = g.PortLabels,
                files = g.EditableFiles.Select(f => new
                {
                    name = f.Name,
                    permission = f.Permission,
                    help = f.Help,
                    toggleLabel = f.ToggleLabel
                }),
                logs = g.Logs.Select(l => new { key = l.Key, label = l.Label }),
                // Serveur maître : comme un chemin de dépôt, réservé à l'admin
                master = InstanceAccess.IsAdmin(principal) ? servers.Describe(g) : null
            })));

        // ---- Création d'une instance (administrateur) ---------------------

        admin.MapPost("/instances", (CreateInstanceRequest body, GameServerService servers,
                                     AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            var (instance, error) = servers.StartCreate(body);
            if (instance is null) return ApiResults.Error(400, error!);

            // When the request names no game, the audit label shows dayz.
            audit.Write(ApiResults.UserId(principal), "instance.create",
                $"{body.Name} ({body.Game ?? "dayz"})", ApiResults.ClientIp(http));
            // The returned job id is the new instance's Id. The audit entry is written when the
            // job starts, not when it finishes.
            return Results.Ok(new { job = instance.Id });
        });

        admin.MapDelete("/instances/{id:long}", async (long id, bool? deleteFiles, InstanceStore store,
                                       GameServerService servers, AuditLog audit,
                                       BRANEREL.GamePanel.Ftp.FtpServer ftp,
                                       ClaimsPrincipal principal, HttpContext http) =>
        {
            var instance = store.Get(id);
            if (instance is null) return NotFound();

            // Les comptes FTP de cette instance y sont enfermés : on coupe
            // leurs sessions ouvertes et ils disparaissent avec elle.
            ftp.KickInstance(id);

            // An omitted deleteFiles means true, so the files go with the instance unless the
            // caller sends false. FTP sessions are already cut at this point, even if the delete
            // then returns 409.
            var error = await servers.DeleteAsync(instance, deleteFiles ?? true);
            if (error is not null) return ApiResults.Error(409, error);

            audit.Write(ApiResults.UserId(principal), "instance.delete", instance.Name, ApiResults.ClientIp(http));
            return Results.NoContent();
        });

        // ---- Vue d'ensemble (instances visibles par l'utilisateur) --------

        api.MapGet("/instances", (InstanceStore store, InstanceSupervisor supervisor,
                                  InstanceFolderSizes sizes, InstanceAccess access,
                                  InstanceLocks locks, ILicenseService license,
                                  ScheduleService schedules, GameServerService servers,
                                  ClaimsPrincipal principal) =>
        {
            // Accessible yields the set of instance ids this user may see, with null for no limit.
            // Permissions are computed once here and shared by every summary.
            var accessible = access.Accessible(principal);
            var permissions = access.InstancePermissions(principal);

            // La licence plafonne le nombre d'instances : au-delà, les plus
            // récentes restent listées mais sont marquées hors licence.
            var allowed = store.List().OrderBy(i => i.Id)
                .Take(license.Current.MaxInstances).Select(i => i.Id).ToHashSet();

            // The licence set is built from every stored instance by ascending Id, not only from
            // the ones this user sees, so every user's list marks the same instances as over
            // licence. With a cap of 3 and ids 4, 7, 9 and 12, only 12 is marked. A cap of zero or
            // less marks them all. A null accessible set means no restriction.
            return Results.Ok(store.List()
                .Where(i => accessible is null || accessible.Contains(i.Id))
                .Select(i => ToSummary(i, supervisor.StatusOf(i.Id), sizes.Get(i), permissions,
                    locks.Reason(i.Id), overLicense: !allowed.Contains(i.Id),
                    next: schedules.NextOf(i.Id), behindMaster: servers.IsBehind(i))));
        });

        // ---- Détail et pilotage d'une instance ----------------------------

        // Cartes disponibles au moment de la requête, d'après l'instance et son serveur maître.
        api.MapGet("/instances/{id:long}/maps", (long id, InstanceStore store, InstanceAccess access,
                                                 GameServerService servers, ClaimsPrincipal principal) =>
        {
            // Listing maps needs instance.config, not just view, because it only serves editing
            // the instance.
            var guard = Guard(id, "instance.config", principal, store, access, out var instance);
            if (guard is not null) return guard;

            // Get is used because the game comes from a stored instance and is taken to be in the
            // catalogue.
            var def = GameCatalog.Get(instance!.Game);
            return Results.Ok(def.InstanceMaps(instance, servers.MasterDir(def)));
        });

        api.MapGet("/instances/{id:long}", (long id, InstanceStore store, InstanceSupervisor supervisor,
                                            InstanceAccess access, ClaimsPrincipal principal) =>
        {
            var guard = Guard(id, "instance.view", principal, store, access, out var instance);
            if (guard is not null) return guard;

            return Results.Ok(ToDetail(instance!, supervisor.StatusOf(id),
                access.InstancePermissions(principal), InstanceAccess.IsAdmin(principal)));
        });

        api.MapPatch("/instances/{id:long}", async (long id, UpdateInstanceRequest body,
                                        InstanceStore store, GameServerService servers,
                                        InstanceSupervisor supervisor,
                                        InstanceAccess access, AuditLog audit,
                                        ClaimsPrincipal principal, HttpContext http) =>
        {
            var guard = Guard(id, "instance.config", principal, store, access, out var instance);
            if (guard is not null) return guard;

            // Les ports sont une affaire d'administrateur (cf. UpdateInstanceRequest).
            if (!InstanceAccess.IsAdmin(principal) &&
                (body.GamePort is not null || body.QueryPort is not null || body.RconPort is not null))
                return ApiResults.Error(403, "Seul un administrateur peut changer les ports.");

            // This runs only after the port check, so a non-admin request carrying any port is
            // refused as a whole, other fields included.
            var result = await servers.UpdateAsync(instance!, body);
            if (result.Error is not null) return ApiResults.Error(400, result.Error);

            audit.Write(ApiResults.UserId(principal), "instance.update",
                result.Instance!.Name, ApiResults.ClientIp(http));
            // Warning is passed through as given by the update and comes back next to the saved
            // instance.
            return Results.Ok(new { instance = ToDetail(result.Instance, supervisor.StatusOf(id),
                access.InstancePermissions(principal), InstanceAccess.IsAdmin(principal)), warning = result.Warning });
        });

        api.MapPost("/instances/{id:long}/start", (long id, InstanceStore store,
                                        InstanceSupervisor supervisor, InstanceAccess access,
                                        AuditLog audit,
                                        ClaimsPrincipal principal, HttpContext http) =>
        {
            var guard = Guard(id, "instance.control", principal, store, access, out var instance);
            if (guard is not null) return guard;

            // A refused start gives a 409 with the supervisor's message, and nothing is audited.
            var (ok, error) = supervisor.Start(instance!);
            if (!ok) return ApiResults.Error(409, error!);

            audit.Write(ApiResults.UserId(principal), "instance.start", instance!.Name,
                ApiResults.ClientIp(http));
            return Results.Ok(supervisor.StatusOf(id));
        });

        // force = true : on NE ferme PAS gentiment (Ctrl+C), on arrête le processus.
        api.MapPost("/instances/{id:long}/stop", async (long id, bool? force, InstanceStore store,
                                         InstanceSupervisor supervisor, InstanceAccess access,
                                         AuditLog audit,
                                         ClaimsPrincipal principal, HttpContext http) =>
        {
            var guard = Guard(id, "instance.control", principal, store, access, out var instance);
            if (guard is not null) return guard;

            // A false result is reported as "not running" and gives a 409 with no audit entry.
            var stopped = await supervisor.StopAsync(id, force ?? false);
            if (!stopped) return ApiResults.Error(409, "Le serveur n'est pas en cours d'exécution.");

            audit.Write(ApiResults.UserId(principal), "instance.stop", instance!.Name, ApiResults.ClientIp(http));
            return Results.Ok(supervisor.StatusOf(id));
        });

        api.MapPost("/instances/{id:long}/restart", async (long id, InstanceStore store,
                                            InstanceSupervisor supervisor,
                                            InstanceAccess access, AuditLog audit,
                                            ClaimsPrincipal principal, HttpContext http) =>
        {
            var guard = Guard(id, "instance.control", principal, store, access, out var instance);
            if (guard is not null) return guard;

            // The stop result is ignored, so restarting a server that is not running simply starts
            // it. The stop is always the graceful one, never forced.
            await supervisor.StopAsync(id, false);
            var (ok, error) = supervisor.Start(instance!);
            if (!ok) return ApiResults.Error(409, error!);

            audit.Write(ApiResults.UserId(principal), "instance.restart", instance!.Name, ApiResults.ClientIp(http));
            return Results.Ok(supervisor.StatusOf(id));
        });

        // Resynchronise le serveur sur la version de son serveur maître.
        api.MapPost("/instances/{id:long}/sync", (long id, InstanceStore store,
                                       GameServerService servers, InstanceAccess access,
                                       AuditLog audit,
                                       ClaimsPrincipal principal, HttpContext http) =>
        {
            // Sync needs instance.update_files, a right separate from instance.control, so the
            // controller role cannot resync files.
            var guard = Guard(id, "instance.update_files", principal, store, access, out var instance);
            if (guard is not null) return guard;

            var (job, error) = servers.StartSync(instance!);
            if (job is null) return ApiResults.Error(409, error!);

            audit.Write(ApiResults.UserId(principal), "instance.sync", instance!.Name, ApiResults.ClientIp(http));
            return Results.Ok(new { job = job.Id });
        });

        // ---- Fichiers de configuration (panneau de gestion) ---------------

        // Lit un fichier listé par la définition du jeu (cf. EditableFiles).
        api.MapGet("/instances/{id:long}/files/{name}", (long id, string name, InstanceStore store,
                                         InstanceAccess access, ClaimsPrincipal principal) =>
        {
            // View comes first so that a hidden or missing instance stays a 404 before the file
            // name is even looked at.
            var guard = Guard(id, "instance.view", principal, store, access, out var instance);
            if (guard is not null) return guard;

            // Le droit propre au fichier doit en plus passer, sinon 403.
            var file = InstanceFileEditor.Find(instance!, name);
            if (file is null) return ApiResults.Error(400, "Fichier non modifiable depuis le panneau.");
            // The file's own right is checked only after the name resolves, so an unlisted name
            // gets 400 whatever the user's rights. The second Guard repeats the load and the view
            // check, and its instance is discarded.
            var denied = Guard(id, file.Permission, principal, store, access, out _);
            if (denied is not null) return denied;

            return Results.Ok(InstanceFileEditor.Read(instance!, file));
        });

        api.MapPut("/instances/{id:long}/files/{name}", (long id, string name, FileSaveRequest body,
                                         InstanceStore store, InstanceAccess access,
                                         AuditLog audit,
                                         ClaimsPrincipal principal, HttpContext http) =>
        {
            var guard = Guard(id, "instance.view", principal, store, access, out var instance);
            if (guard is not null) return guard;

            var file = InstanceFileEditor.Find(instance!, name);
            if (file is null) return ApiResults.Error(400, "Fichier non modifiable depuis le panneau.");
            // Same order as the read: view, then the file lookup, then the file's own right, all
            // before anything is written.
            var denied = Guard(id, file.Permission, principal, store, access, out _);
            if (denied is not null) return denied;

            var error = InstanceFileEditor.Save(instance!, file, body.Content, body.WhitelistEnabled);
            if (error is not null) return ApiResults.Error(400, error);

            audit.Write(ApiResults.UserId(principal), "instance.file_saved",
                $"{instance!.Name}/{file.Name}", ApiResults.ClientIp(http));
            // The file is read again after the save, so the client gets what is now on disk rather
            // than its own input.
            return Results.Ok(InstanceFileEditor.Read(instance, file));
        });

        // ---- Journaux -----------------------------------------------------

        // Dernières lignes d'un journal (défaut : le premier de la définition).
        api.MapGet("/instances/{id:long}/logs", (long id, string? kind, int? lines,
                                  InstanceStore store, InstanceAccess access,
                                  ClaimsPrincipal principal) =>
        {
            var guard = Guard(id, "instance.view", principal, store, access, out var instance);
            if (guard is not null) return guard;

            var def = GameCatalog.Get(instance!.Game);
            // With no kind given, the first log of the definition is used. A game with no logs
            // falls through to the empty key, which IsKnown must reject so that the "no log"
            // message is returned.
            var logKey = kind ?? def.Logs.FirstOrDefault()?.Key ?? "";
            if (!InstanceLogs.IsKnown(instance, logKey))
                return ApiResults.Error(400, def.Logs.Count == 0
                    ? "Ce jeu n'a pas de journal lisible depuis le panneau."
                    : "Type de journal inconnu (" + string.Join(", ", def.Logs.Select(l => l.Key)) + ").");
            // Without a lines value, the last 300 lines are returned.
            return Results.Ok(InstanceLogs.Read(instance, logKey, lines ?? 300));
        });
    }

    /// <summary>
    /// Charge l'instance et vérifie le droit demandé. Si l'instance n'existe pas
    /// ou que l'utilisateur ne la voit pas, renvoie 404.
    /// </summary>
    public static IResult? Guard(long id, string permission, ClaimsPrincipal principal,
        InstanceStore store, InstanceAccess access, out Instance? instance)
    {
        // The out instance is assigned even when a 404 or 403 is returned. Callers use it only
        // when Guard returns null.
        instance = store.Get(id);
        // Visibility is checked before the requested right, so a user who cannot see the instance
        // gets the same 404 as for a missing id and cannot learn that it exists. Only a visible
        // instance can produce the 403.
        if (instance is null || !access.Has(principal, id, "instance.view"))
            return NotFound();

        if (!access.Has(principal, id, permission))
            return ApiResults.Error(403,
                $"Droits insuffisants sur cette instance (« {Perm.Label(permission)} » requis).");

        return null;
    }

    /// <summary>404 avec le corps d'erreur standard — raccourci du garde de routes.</summary>
    private static IResult NotFound() => ApiResults.Error(404, "Instance introuvable.");

    /// <summary>
    /// A summary with no instance.config right carries no path. Permissions, the busy reason, the
    /// licence flag and the next schedule are all worked out by the caller.
    /// </summary>
    private static object ToSummary(Instance i, InstanceStatus status, FolderSize? folder,
                                    IReadOnlyList<string> permissions, string? busy,
                                    bool overLicense, (DateTime At, string Type)? next,
                                    bool behindMaster)
        => new
        {
            id = i.Id, name = i.Name, game = i.Game, map = i.Map,
            maxPlayers = i.MaxPlayers,
            // Le chemin d'une instance, comme celui d'un serveur maître, ne
            // sort que pour qui peut lire sa configuration — il nomme le lecteur
            // et le dossier sur l'hôte.
            path = permissions.Contains("instance.config") ? i.Path : null,
            gamePort = i.GamePort, queryPort = i.QueryPort, rconPort = i.RconPort,
            autoRestart = i.AutoRestart,
            startWithPanel = i.StartWithPanel,
            status,
            // Poids du dossier, s'il est connu.
            size = folder,
            permissions,
            // Une opération en cours (sauvegarde, restauration, arrêt…) : le panneau la nomme plutôt que d'afficher un serveur juste éteint.
            busy,
            // Hors licence : la ressource reste configurée mais le serveur est
            // arrêté d'office — elle renaîtra avec une licence plus haute.
            overLicense,
            // Instance restée à une version plus ancienne que son serveur maître.
            behindMaster,
            // Prochaine tâche planifiée active, à l'heure du serveur : elle
            // arrête / redémarre / sauvegarde l'instance à ce moment-là
            schedule = next is null ? (object?)null
                : new { at = next.Value.At, type = next.Value.Type }
        };

    /// <summary>
    /// Path and the join and admin passwords go only to holders of instance.config. The RCON
    /// password goes only to administrators, whatever their per-instance rights.
    /// </summary>
    private static object ToDetail(Instance i, InstanceStatus status, IReadOnlyList<string> permissions, bool isAdmin)
        => new
        {
            id = i.Id, name = i.Name, game = i.Game, map = i.Map,
            maxPlayers = i.MaxPlayers,
            gamePort = i.GamePort, queryPort = i.QueryPort, rconPort = i.RconPort,
            autoRestart = i.AutoRestart,
            startWithPanel = i.StartWithPanel,
            hostname = i.Hostname,
            // chemin et mots de passe ne sortent que pour qui peut lire la configuration
            path = permissions.Contains("instance.config") ? i.Path : null,
            joinPassword = permissions.Contains("instance.config") ? i.JoinPassword : null,
            adminPassword = permissions.Contains("instance.config") ? i.AdminPassword : null,
            // Secret propre au serveur — visible seulement de l'administrateur.
            rconPassword = isAdmin ? i.RconPassword : null,
            status, permissions
        };
}
