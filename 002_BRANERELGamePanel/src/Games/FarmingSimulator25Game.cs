using System.IO;
using System.Xml.Linq;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Farming Simulator 25 : serveur dédié fourni par Giants Software, à charger dans le
/// panneau comme dossier importé (licence obligatoire, le panneau ne télécharge pas le jeu).
/// Le binaire démarre l'interface web de Giants ; le serveur de jeu se lance ensuite
/// depuis l'interface, avec son login administrateur.
/// </summary>
public sealed class FarmingSimulator25Game : ConfiguredGame
{
    public override string Id => "fs25";
    public override string Name => "Farming Simulator 25";
    /// <summary>
    /// SteamAppId 0 together with the Import install kind means the panel never downloads this
    /// game. The files come from the imported install folder.
    /// </summary>
    public override int SteamAppId => 0;
    public override InstallKind Install => InstallKind.Import;
    public override string ExeName => "dedicatedServer.exe";
    public override string DefaultMasterFolder => "_fs25-jeu";
    public override int MaxInstances => 1;
    public override bool HasJoinPassword => false;
    public override bool ManagesSettings => false;

    public override int DefaultSlots => 16;
    public override int MaxSlots => 16;

    public override string AdminPasswordLabel => "Mot de passe de l'interface web de Giants (compte « admin »)";
    /// <summary>
    /// Demandé dès la création : c'est le mot de passe de l'interface web de Giants. Il
    /// doit faire au moins 6 caractères.
    /// </summary>
    public override bool AdminAtCreate => true;
    /// <summary>
    /// An empty password passes. Only a length from 1 to 5 is rejected: "abc12" fails and "abc123"
    /// passes.
    /// </summary>
    public override string? ValidateSettings(string hostname, string joinPassword,
        string adminPassword, int slots) =>
        adminPassword.Length > 0 && adminPassword.Length < 6
            ? "Le mot de passe de l'interface web doit faire au moins 6 caractères."
            : null;

    public override string? ConsentText =>
        "Je confirme posséder une licence de Farming Simulator 25 pour ce serveur dédié " +
        "(une licence est obligatoire par serveur).";
    public override string? ImportHelp =>
        "Farming Simulator 25 n'est pas téléchargé par le panneau : le jeu doit être installé " +
        "sur cette machine, avec sa licence. Choisis le dossier d'installation du jeu " +
        "(celui qui contient « dedicatedServer.exe »).";
    public override string? Notice =>
        "UNE LICENCE DU JEU EST OBLIGATOIRE PAR SERVEUR DÉDIÉ (on ne peut pas jouer et héberger " +
        "avec la même clé), et le jeu doit rester installé sur cette machine : à chaque mise à " +
        "jour de Farming Simulator, lance le jeu puis éteins-le (il met alors à jour le serveur), " +
        "ensuite clique sur « Mettre à jour les fichiers » sur l'instance. Le panneau démarre " +
        "l'interface web de Giants ; le serveur de jeu se lance depuis cette interface (bouton " +
        "START, identifiant « admin » et le mot de passe des réglages de l'instance). Le nom, le " +
        "mot de passe, la carte et les mods du serveur de jeu se règlent dans cette interface. " +
        "Une seule instance est possible. Les réglages et les parties sont rangés dans " +
        "« Mes documents » du compte Windows qui fait tourner le panneau (pas dans le dossier " +
        "de l'instance) : le panneau ne les sauvegarde pas. Les ports de l'interface web ne " +
        "sont pas ouverts sur le pare-feu : ouvre-les toi-même si tu veux gérer le serveur à " +
        "distance.";

    // ---- Le port du serveur de jeu se règle aussi dans l'interface web de Giants. ----
    protected override PortRole GameRole => new(10823, true, true, true, 1);
    /// <summary>
    /// ApplyConfig writes only the two web interface ports, never this one. This value must be set
    /// to match by hand in the Giants interface.
    /// </summary>
    protected override string GameLabel => "Port du serveur de jeu (UDP et TCP, à garder identique dans l'interface de Giants)";

    // ---- L'interface web du jeu (HTTP) et sa version sécurisée (HTTPS). ----
    protected override PortRole QueryRole => new(8080, false, true, false, 1);
    protected override string QueryLabel => "Port de l'interface web (HTTP)";
    protected override PortRole RconRole => new(9443, false, true, false, 1);
    protected override string RconLabel => "Port de l'interface web (HTTPS)";

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
        => [];

    // ---- Réglages : les ports et le compte administrateur de l'interface web, et
    //      seulement si le fichier existe déjà. ----
    public override void ApplyConfig(Instance instance)
    {
        string file = Path.Combine(instance.Path, "dedicatedServer.xml");
        // A missing file is left missing; this method never creates one.
        if (!File.Exists(file))
            return;
        XDocument document;
        try
        {
            document = XDocument.Load(file);
        }
        catch (System.Xml.XmlException)
        {
            return; // fichier illisible : on n'y touche pas
        }
        // Without a webserver element under the root, nothing is saved, so the file on disk stays
        // as it was.
        XElement? web = document.Root?.Element("webserver");
        if (web is null)
            return;
        web.SetAttributeValue("port", instance.QueryPort);
        // The HTTPS port goes into the tls child only when that element exists; no element is
        // added.
        web.Element("tls")?.SetAttributeValue("port", instance.RconPort);
        XElement? admin = web.Element("initial_admin");
        // initial_admin is updated, never created. Its username is always reset to "admin", the
        // login named in the notice.
        if (admin is not null)
        {
            admin.SetElementValue("username", "admin");
            admin.SetElementValue("passphrase", instance.AdminPassword);
        }
        // Saved through a UTF-8 stream, so the declaration names the UTF-8 that WriteAtomic writes.
        using var stream = new MemoryStream();
        using (var writer = System.Xml.XmlWriter.Create(stream,
                   new System.Xml.XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = true }))
            document.Save(writer);
        // The file is saved only after every change above. Each early return therefore leaves it
        // untouched.
        ConfigEdit.WriteAtomic(file, System.Text.Encoding.UTF8.GetString(stream.ToArray()));
    }

    /// <summary>Le fichier de configuration édité depuis l'interface web.</summary>
    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("dedicatedServer.xml", "instance.config",
            "Interface web de Giants (ports, certificat, compte administrateur). " +
                "Les ports et le mot de passe sont remis à leur valeur du panneau à chaque démarrage. " +
                "Le compte administrateur n'est lu qu'au premier démarrage : ensuite il se change " +
                "dans l'interface web.",
            null, null),
    ];

    protected override bool HasLogFile => false;
    protected override IReadOnlyList<string> ConfigFiles => ["dedicatedServer.xml"];
    /// <summary>
    /// Saves and settings live in the Windows account's documents, outside the instance folder, so
    /// an instance backup holds no game data.
    /// </summary>
    protected override IReadOnlyList<string> PersistenceDirs => []; // parties et réglages : « Mes documents »
}
