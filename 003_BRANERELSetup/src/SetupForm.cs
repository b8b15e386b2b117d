/*
 * Runs a five-page Windows Forms install wizard: welcome, locations, summary, progress and result.
 * It collects folder paths and a port, passes them to Installer on a worker thread, and reports
 * the outcome and an exit code. Every page panel is built once in the constructor and stays inside
 * the body panel; Go only switches which page is visible and relabels the header and footer
 * buttons. The current step, the detected existing install and the install result are shared
 * state, read by navigation, the closing guard and the result page. SaveScreenshots drives the
 * same pages with sample values instead of running an install.
 */
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using BRANEREL.Install;

namespace BRANEREL.Setup;

/// <summary>Assistant d'installation en mode graphique, aux couleurs du panneau.</summary>
internal sealed class SetupForm : Form
{
    private readonly CommandLine _cli;
    private readonly IHostOps _ops;
    private readonly Func<Stream> _payload;
    /// <summary>
    /// Detected once when the form is created. A non-null value switches the wizard into update
    /// mode: it locks the install and data folders, adds the update notice and uninstall link, and
    /// changes the success title.
    /// </summary>
    private readonly ExistingInstall? _existing = ExistingInstall.Detect();
    private readonly Label _title = new(), _subtitle = new();
    private readonly Panel _body = new() { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 8) };
    private readonly Button _back = new() { Text = "Retour", Width = 100 };
    private readonly Button _next = new() { Text = "Suivant", Width = 120 };
    private readonly Button _cancel = new() { Text = "Annuler", Width = 100 };
    /// <summary>
    /// Maps each step to its page panel. NewPage fills it, so each Build method must run before Go
    /// can show that page.
    /// </summary>
    private readonly Dictionary<Step, Panel> _pages = [];

    private Step _step = Step.Welcome;
    /// <summary>
    /// These controls are created by the Build methods that the constructor calls, which is why
    /// they start with null-forgiving initializers.
    /// </summary>
    private TextBox _installDir = null!, _dataDir = null!, _serversRoot = null!;
    private NumericUpDown _port = null!;
    private Label _locationsError = null!;
    private Label _summary = null!, _doneTitle = null!, _doneText = null!;
    private TextBox _log = null!;
    private TextBox _token = null!;
    private ProgressBar _progress = null!;
    private Button _open = null!, _copy = null!;
    private InstallResult? _result;
    /// <summary>
    /// _installing blocks closing while the installer runs. _failed selects the error layout and
    /// the Done subtitle, and it must be set before ShowDone calls Go.
    /// </summary>
    private bool _installing, _failed;

    private static readonly Color Aubergine = Color.FromArgb(0x2c, 0x00, 0x1e);
    private static readonly Color Orange = Color.FromArgb(0xe9, 0x54, 0x20);
    private static readonly Color Muted = Color.FromArgb(0x6e, 0x6e, 0x6e);

    public SetupForm(CommandLine cli, IHostOps ops, Func<Stream> payload)
    {
        _cli = cli;
        _ops = ops;
        _payload = payload;
        Text = "Installation de BRANEREL GamePanel";
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(700, 500);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;

        // Une seule identité visuelle : en-tête aubergine et bandeau orange du panneau.
        var header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Aubergine };
        var accent = new Panel { Dock = DockStyle.Bottom, Height = 4, BackColor = Orange };
        _title.SetBounds(24, 14, 640, 34);
        _title.Font = new Font("Segoe UI Semibold", 16f);
        _title.ForeColor = Color.White;
        _subtitle.SetBounds(26, 50, 640, 22);
        _subtitle.ForeColor = Color.FromArgb(0xe6, 0xd2, 0xe1);
        header.Controls.AddRange([_title, _subtitle, accent]);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.FromArgb(0xf4, 0xf4, 0xf4) };
        // The buttons are placed right to left from the client width, so ClientSize must be set
        // first. With a width of 700, Cancel lands at x 576, Next at 446 and Back at 336.
        _cancel.Location = new Point(ClientSize.Width - 24 - _cancel.Width, 13);
        _next.Location = new Point(_cancel.Left - 10 - _next.Width, 13);
        _back.Location = new Point(_next.Left - 10 - _back.Width, 13);
        foreach (var b in new[] { _back, _next, _cancel }) { b.Height = 32; b.FlatStyle = FlatStyle.System; }
        footer.Controls.AddRange([_back, _next, _cancel]);
        // The fill panel is added before the docked footer and header, so docking gives it only
        // the space those two leave.
        Controls.Add(_body);
        Controls.Add(footer);
        Controls.Add(header);

        BuildWelcome();
        BuildLocations();
        BuildSummary();
        BuildInstalling();
        BuildDone();

        // Back is visible only on Locations and Summary, so stepping one enum value back always
        // lands on Welcome or Locations.
        _back.Click += (_, _) => Go(_step - 1);
        // InstallAsync catches installer exceptions itself, so none escape this async event
        // handler.
        _next.Click += async (_, _) => await OnNextAsync();
        // Close goes through OnClosing, which may ask for confirmation or refuse to close.
        _cancel.Click += (_, _) => Close();
        FormClosing += OnClosing;
        Go(Step.Welcome);
    }

    /// <summary>
    /// Kept out of the designer. It stays 0 on success, becomes 2 when the installer throws and 3
    /// when an update was rolled back.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ExitCode { get; private set; }

    /// <summary>Image de chaque page, pour vérifier l'interface sans vraie utilisateur.</summary>
    public void SaveScreenshots(string folder)
    {
        void Shot(string name)
        {
            // Lets pending layout and painting run, so the captured bitmap shows the page that was
            // just selected.
            Application.DoEvents();
            // The bitmap uses the outer Width and Height, so the capture includes the window frame
            // and not just the client area.
            using var bmp = new Bitmap(Width, Height);
            DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
            bmp.Save(Path.Combine(folder, name), ImageFormat.Png);
        }

        Directory.CreateDirectory(folder);
        _locationsError.Text = "";
        Go(Step.Welcome); Shot("1-accueil.png");
        Go(Step.Locations); Shot("2-emplacements.png");
        // The error text is set by hand to show the error state without calling Validate. It is
        // then cleared so it does not appear in later shots.
        _locationsError.Text = "Le port 8443 est déjà utilisé par un autre programme : choisis-en un autre.";
        Shot("2b-emplacements-erreur.png");
        _locationsError.Text = "";
        Go(Step.Summary); Shot("3-resume.png");
        Go(Step.Installing);
        // The log is filled with sample lines; no Installer is created here.
        _log.Text = "Installation de BRANEREL GamePanel…\r\nArrêt du service BRANEREL GamePanel…\r\nCopie des fichiers…\r\n18 fichiers copiés dans C:\\Program Files\\BRANEREL_GamePanel.\r\nCréation du service Windows (démarrage automatique)…\r\n";
        Shot("4-installation.png");
        // A result with a token shows the first-install layout, and a result without one shows the
        // update layout. Both take their URL from whatever the locations page currently holds.
        _result = new InstallResult(true, "K7QF-3MXA-92TD", CurrentOptions().PanelUrl, false, null);
        _failed = false;
        ShowDone();
        Shot("5-termine.png");
        _result = new InstallResult(true, null, CurrentOptions().PanelUrl, false, null);
        ShowDone();
        Shot("5b-termine-mise-a-jour.png");
    }

    // ------------------------------------------------------------------ pages

    private Panel NewPage(Step step)
    {
        // Pages start hidden, and only Go makes one of them visible.
        var page = new Panel { Dock = DockStyle.Fill, Visible = false };
        _pages[step] = page;
        _body.Controls.Add(page);
        return page;
    }

    /// <summary>
    /// AutoSize is off, so the given width and height fix the label's box and long text wraps
    /// inside it.
    /// </summary>
    private static Label NewLabel(string text, int x, int y, int width, int height, bool muted = false, bool bold = false)
    {
        var l = new Label { Text = text, Left = x, Top = y, Width = width, Height = height, AutoSize = false };
        if (muted) l.ForeColor = Muted;
        if (bold) l.Font = new Font("Segoe UI Semibold", 10f);
        return l;
    }

    private void BuildWelcome()
    {
        var page = NewPage(Step.Welcome);
        page.Controls.Add(NewLabel($"Bienvenue dans l'installation de BRANEREL GamePanel {InstallConstants.Version}.", 0, 4, 640, 26, bold: true));
        page.Controls.Add(NewLabel("BRANEREL GamePanel est un panneau web pour créer, démarrer et surveiller tes serveurs de jeu (DayZ pour commencer), gérer les mods du Workshop et les comptes de tes utilisateurs.\r\n\r\nCet assistant installe le logiciel comme un service Windows : il démarre avec l'ordinateur et se relance tout seul en cas de problème. Tu l'utiliseras ensuite depuis ton navigateur.", 0, 36, 640, 110));
        // Shown only when an install already exists. The version part of the text is left out when
        // the detected version is null.
        if (_existing != null)
        {
            page.Controls.Add(new Label
            {
                Text = $"BRANEREL GamePanel est déjà installé{(_existing.Version == null ? "" : " (version " + _existing.Version + ")")} dans :\r\n{_existing.InstallDir}\r\n\r\nCet assistant va le mettre à jour. Tes données, tes comptes et ta licence sont conservés.",
                Left = 0, Top = 160, Width = 640, Height = 86, AutoSize = false,
                BackColor = Color.FromArgb(0xff, 0xf4, 0xe8), Padding = new Padding(12, 8, 12, 8), BorderStyle = BorderStyle.FixedSingle
            });
            var uninstall = new LinkLabel { Text = "Désinstaller BRANEREL GamePanel…", Left = 0, Top = 258, AutoSize = true, LinkColor = Orange };
            uninstall.Click += (_, _) => LaunchUninstall();
            page.Controls.Add(uninstall);
        }
        page.Controls.Add(NewLabel("Clique sur « Suivant » pour continuer.", 0, 420, 640, 22, muted: true));
    }

    private void BuildLocations()
    {
        var page = NewPage(Step.Locations);
        bool update = _existing != null; // mise à jour : dossiers d'installation et de données figés
        // In update mode the install and data folders are read-only and their pickers are
        // disabled. Those two folders fall back from the existing install to the command line,
        // then to the built-in defaults. The servers folder works the other way: it prefers the
        // command line over the existing value and otherwise stays empty, which means automatic
        // choice.
        var previous = _existing?.ToOptions();
        (_installDir, _) = AddFolder(page, "Où installer le logiciel", update ? "Mise à jour : le dossier d'installation ne peut pas changer ici." : "Les fichiers du programme.", 0,
            previous?.InstallDir ?? _cli.Dir ?? InstallConstants.DefaultInstallDir, locked: update);
        (_dataDir, _) = AddFolder(page, "Où ranger les données du panneau", update ? "Mise à jour : tes données restent où elles sont." : "Comptes, licence, base de données, certificat. À sauvegarder.", 78,
            previous?.DataDir ?? _cli.Data ?? InstallConstants.DefaultDataDir, locked: update);
        (_serversRoot, _) = AddFolder(page, "Où créer les serveurs de jeu (facultatif)", "Dossier proposé pour tes instances. Vide = choix automatique (modifiable dans le panneau).", 156,
            _cli.Servers ?? previous?.ServersRoot ?? "", placeholder: "Choix automatique (modifiable plus tard)");
        page.Controls.Add(NewLabel("Port du panneau (HTTPS)", 0, 234, 300, 20, bold: true));
        // Minimum and Maximum are set before Value in the initializer because NumericUpDown
        // rejects a Value outside its range. The port comes from the command line, then from the
        // existing install, then 8443.
        _port = new NumericUpDown { Left = 0, Top = 256, Width = 110, Minimum = 1024, Maximum = 65535, Value = _cli.Port ?? previous?.Port ?? 8443 };
        page.Controls.Add(_port);
        page.Controls.Add(NewLabel("Le panneau sera joignable sur https://localhost:<port>. Le port est ouvert dans le pare-feu Windows.", 0, 286, 640, 18, muted: true));
        // Shows the Validate messages, one per line; empty text means no problem was found.
        _locationsError = new Label { Left = 0, Top = 316, Width = 640, Height = 70, ForeColor = Color.Firebrick, AutoSize = false };
        page.Controls.Add(_locationsError);
    }

    private void BuildSummary()
    {
        var page = NewPage(Step.Summary);
        page.Controls.Add(NewLabel("Prêt à installer", 0, 4, 640, 26, bold: true));
        _summary = NewLabel("", 0, 40, 640, 220);
        page.Controls.Add(_summary);
        page.Controls.Add(NewLabel("L'installation crée un service Windows, ouvre un port du pare-feu et ajoute BRANEREL GamePanel à « Applications et fonctionnalités ». Une fenêtre de confirmation Windows (UAC) a déjà été acceptée pour cela.", 0, 280, 640, 50, muted: true));
    }

    private void BuildInstalling()
    {
        var page = NewPage(Step.Installing);
        page.Controls.Add(NewLabel("Installation en cours…", 0, 4, 640, 26, bold: true));
        // Marquee style animates without a value, since the installer's progress is shown only
        // through log lines.
        _progress = new ProgressBar { Left = 0, Top = 38, Width = 640, Height = 16, Style = ProgressBarStyle.Marquee };
        page.Controls.Add(_progress);
        _log = new TextBox { Left = 0, Top = 66, Width = 640, Height = 262, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Font = new Font("Consolas", 9f) };
        page.Controls.Add(_log);
    }

    private void BuildDone()
    {
        var page = NewPage(Step.Done);
        _doneTitle = NewLabel("", 0, 4, 640, 28, bold: true);
        _doneText = NewLabel("", 0, 40, 640, 120);
        page.Controls.Add(_doneTitle);
        page.Controls.Add(_doneText);
        // The token box and copy button stay hidden until ShowDone receives a setup token.
        _token = new TextBox { Left = 0, Top = 170, Width = 360, ReadOnly = true, Font = new Font("Consolas", 12f), Visible = false };
        _copy = new Button { Text = "Copier le jeton", Left = 372, Top = 168, Width = 130, Height = 30, FlatStyle = FlatStyle.System, Visible = false };
        // Copies the token and relabels the button as confirmation; the label is never reset
        // afterwards.
        _copy.Click += (_, _) => { Clipboard.SetText(_token.Text); _copy.Text = "Copié ✓"; };
        _open = new Button { Text = "Ouvrir le panneau", Left = 0, Top = 220, Width = 170, Height = 34, FlatStyle = FlatStyle.System, Visible = false };
        _open.Click += (_, _) => OpenPanel();
        page.Controls.AddRange([_token, _copy, _open]);
    }

    /// <summary>Rangée « libellé + champ + Parcourir » d'un écran d'emplacements.</summary>
    private (TextBox Box, Button Picker) AddFolder(Panel page, string label, string help, int y, string value,
        string? placeholder = null, bool locked = false)
    {
        page.Controls.Add(NewLabel(label, 0, y, 640, 20, bold: true));
        // A locked box is read-only and its picker is disabled, but its text still feeds
        // CurrentOptions.
        var box = new TextBox { Left = 0, Top = y + 22, Width = 540, Text = value, ReadOnly = locked };
        if (placeholder != null) box.PlaceholderText = placeholder;
        var pick = new Button { Text = "Parcourir…", Left = 550, Top = y + 20, Width = 90, Height = 27, FlatStyle = FlatStyle.System, Enabled = !locked };
        pick.Click += (_, _) =>
        {
            // The dialog starts in the typed folder only when that folder exists. Cancelling
            // leaves the box unchanged.
            using var dlg = new FolderBrowserDialog
            {
                InitialDirectory = Directory.Exists(box.Text) ? box.Text : "",
                UseDescriptionForTitle = true,
                Description = label
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) box.Text = dlg.SelectedPath;
        };
        page.Controls.Add(box);
        page.Controls.Add(pick);
        page.Controls.Add(NewLabel(help, 0, y + 50, 640, 18, muted: true));
        return (box, pick);
    }

    // ------------------------------------------------------------- navigation

    private void Go(Step step)
    {
        // Shows only this step's page and sets the header texts per step; the Done subtitle
        // depends on _failed. It also adjusts the footer: Back appears only on Locations and
        // Summary, Cancel is hidden on Done, and both Cancel and Next are disabled while
        // installing.
        _step = step;
        foreach (var (s, panel) in _pages) panel.Visible = s == step;
        (_title.Text, _subtitle.Text) = step switch
        {
            Step.Welcome => ("BRANEREL GamePanel", "Panneau de gestion de serveurs de jeux"),
            Step.Locations => ("Emplacements", "Choisis où installer le logiciel et ranger ses données"),
            Step.Summary => ("Résumé", "Vérifie tes choix avant de lancer l'installation"),
            Step.Installing => ("Installation", "Merci de patienter, ne ferme pas cette fenêtre"),
            _ => ("Terminé", _failed ? "L'installation a rencontré un problème" : "BRANEREL GamePanel est installé")
        };
        _back.Visible = step is Step.Locations or Step.Summary;
        _cancel.Visible = step != Step.Done;
        _cancel.Enabled = step != Step.Installing;
        _next.Enabled = step != Step.Installing;
        _next.Text = step switch { Step.Summary => "Installer", Step.Done => "Fermer", _ => "Suivant" };
        // The summary is rebuilt on every visit, so it reflects edits made on the Locations page.
        if (step == Step.Summary) _summary.Text = SummaryText();
    }

    /// <summary>
    /// Trims every path and turns a blank servers field into null. For example, "  D:\Jeux  "
    /// becomes "D:\Jeux" and "   " becomes null. The port is cast from the control's decimal value.
    /// </summary>
    private InstallOptions CurrentOptions()
        => new(_installDir.Text.Trim(), _dataDir.Text.Trim(),
            string.IsNullOrWhiteSpace(_serversRoot.Text) ? null : _serversRoot.Text.Trim(), (int)_port.Value);

    private string SummaryText()
    {
        var o = CurrentOptions();
        return $"Logiciel :\r\n    {o.InstallDir}\r\n\r\nDonnées du panneau :\r\n    {o.DataDir}\r\n\r\n" +
               $"Serveurs de jeu :\r\n    {o.ServersRoot ?? "choix automatique (modifiable dans le panneau)"}\r\n\r\nAdresse du panneau :\r\n    {o.PanelUrl}";
    }

    private async Task OnNextAsync()
    {
        switch (_step)
        {
            case Step.Welcome:
                Go(Step.Locations);
                break;
            case Step.Locations:
                // Validate receives the existing install's port, or null on a fresh install. The
                // wizard advances only when no messages come back; otherwise the messages stay on
                // the page.
                var problems = CurrentOptions().Validate(_existing?.Port);
                _locationsError.Text = string.Join("\r\n", problems);
                if (problems.Count == 0) Go(Step.Summary);
                break;
            case Step.Summary:
                // Go disables Next during the install, so a second click cannot start another run.
                await InstallAsync();
                break;
            case Step.Done:
                Close();
                break;
        }
    }

    private async Task InstallAsync()
    {
        // Switching to this page first disables Next and Cancel. _installing then refuses every
        // close attempt until the run ends.
        Go(Step.Installing);
        _installing = true;
        _log.Clear();
        try
        {
            // The log callback is called from the worker thread, so BeginInvoke queues each append
            // onto the UI thread. The third argument is the negation of the dry-run switch.
            var installer = new Installer(_ops, _payload, line => BeginInvoke(() => _log.AppendText(line + "\r\n")), !_cli.DryRun, null);
            // Runs the installer off the UI thread, so the window keeps repainting while the
            // result is awaited.
            _result = await Task.Run(() => installer.RunAsync(CurrentOptions(), _existing));
            _failed = false;
        }
        catch (Exception ex)
        {
            // A thrown exception leaves _result untouched, so ShowDone falls back to the URL built
            // from the form. The failure line is prefixed with ÉCHEC so ShowDone can find it
            // again.
            _failed = true;
            _log.AppendText("\r\nÉCHEC : " + ex.Message + "\r\n");
            ExitCode = 2;
        }
        _installing = false;
        ShowDone();
    }

    private void ShowDone()
    {
        Go(Step.Done);
        // Prefers the URL reported by the installer, and otherwise uses the one built from the
        // current fields.
        var url = _result?.PanelUrl ?? CurrentOptions().PanelUrl;
        if (_failed)
        {
            _doneTitle.Text = "L'installation n'a pas pu se terminer";
            _doneText.Text = "Le détail de l'erreur est affiché dans le journal de la page précédente. Relance l'installation après avoir corrigé le problème : elle reprend là où elle s'est arrêtée sans rien casser.";
            // Log lines end with CRLF, so splitting on LF leaves a trailing CR that Trim removes.
            // The last ÉCHEC line is appended, or nothing if none is found.
            _doneText.Text += "\r\n\r\n" + _log.Text.Trim().Split('\n').LastOrDefault(l => l.StartsWith("ÉCHEC"))?.Trim();
        }
        else if (_result?.RolledBack == true)
        {
            // For a rollback, the text is the result's message followed by whether the restored
            // version answers. Open moves up to 170 because no token row is shown.
            _doneTitle.Text = "La mise à jour a échoué : version précédente remise";
            _doneText.Text = _result.Message + $"\r\n\r\nL'ancienne version a été remise en place{(_result.PanelReachable ? " et répond sur " + url + "." : ", mais elle ne répond pas encore sur " + url + " : vérifie le service « BRANEREL GamePanel » dans les services Windows.")}\r\n\r\nTes données et tes serveurs n'ont pas été touchés.";
            _open.Visible = true; _open.Top = 170;
            ExitCode = 3;
        }
        else
        {
            // The success title depends on whether an install existed before the run, not on the
            // result.
            _doneTitle.Text = _existing == null ? "BRANEREL GamePanel est installé" : "BRANEREL GamePanel est à jour";
            _open.Visible = true;
            var token = _result?.SetupToken;
            // A setup token means a first install: it is shown with the copy button, and Open
            // moves below them to 220. Without a token, both are hidden and Open moves up to 170.
            // An explicit false PanelReachable gives the not-responding message; true or a null
            // result gives the up-to-date message.
            if (token != null)
            {
                _doneText.Text = $"Ouvre le panneau : {url}\r\n\r\nTon navigateur affichera un avertissement de certificat : c'est normal (le certificat est généré sur cet ordinateur), continue quand même.\r\n\r\nAu premier affichage, crée ton compte administrateur avec ce jeton d'installation :";
                _token.Text = token;
                _token.Visible = _copy.Visible = true;
                _open.Top = 220;
            }
            else
            {
                _doneText.Text = _result?.PanelReachable == false
                    ? $"Le logiciel est installé mais le panneau ne répond pas encore sur {url}. Patiente un instant et réessaie ; sinon, vérifie le service « BRANEREL GamePanel » dans les services Windows."
                    : $"Le panneau est à jour : {url}\r\n\r\nConnecte-toi avec ton compte habituel.";
                _token.Visible = _copy.Visible = false;
                _open.Top = 170;
            }
        }
    }

    private void OpenPanel()
    {
        // Opens the URL through the shell's default handler. A Win32Exception or
        // InvalidOperationException from the start is ignored, leaving the wizard open and
        // unchanged.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_result?.PanelUrl ?? CurrentOptions().PanelUrl) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
    }

    private void LaunchUninstall()
    {
        // Reached only from the link built for an existing install; the guard still covers a null
        // value.
        if (_existing == null) return;
        var exe = Path.Combine(_existing.InstallDir, "BRANEREL_GamePanel.exe");
        if (!File.Exists(exe))
        {
            MessageBox.Show(this, "Le programme de désinstallation est introuvable. Utilise « Applications et fonctionnalités » de Windows.", "BRANEREL GamePanel");
            return;
        }
        // Starts the installed executable with the uninstall switch through the shell, then closes
        // this wizard.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--uninstall") { UseShellExecute = true });
        Close();
    }

    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // Closing is refused outright while the installer runs, whatever the close reason.
        if (_installing) { e.Cancel = true; return; }
        // Asks for confirmation only when the user closes on one of the first three steps in a
        // real run, meaning no dry run and no screenshot folder. Any answer other than Yes cancels
        // the close. The Done page closes without asking.
        if (_step is Step.Welcome or Step.Locations or Step.Summary && e.CloseReason == CloseReason.UserClosing
            && !_cli.DryRun && _cli.Shots == null
            && MessageBox.Show(this, "Quitter sans installer BRANEREL GamePanel ?", "Installation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            e.Cancel = true;
    }

    /// <summary>
    /// The declaration order is the wizard order; Back's decrement and the step comparisons rely on
    /// it.
    /// </summary>
    private enum Step { Welcome, Locations, Summary, Installing, Done }
}
