/*
 * Opens and closes inbound Windows firewall rules through netsh.exe, for game instances and for
 * the panel's FTP service. Rules turns a game's ports into one entry per protocol, with contiguous
 * ports merged into ranges. OpenAsync first deletes the instance's old rule, then adds one rule
 * per protocol, all under the same name built from the game name and instance id. A failed netsh
 * call is logged with the ports to open by hand, and makes the method return false.
 */
using BRANEREL.GamePanel.Games;
using BRANEREL.GamePanel.Jobs;

namespace BRANEREL.GamePanel.Instances;

// Les ports à ouvrir pour une instance : chaque plage porte son protocole, plages de ports
// contiguës regroupées.
public sealed record FirewallRule(string Protocol, string Ports);

// Ouverture et fermeture des ports du pare-feu Windows (netsh) pour les instances et le FTP.
public sealed class FirewallService
{
    /// <summary>
    /// A single fixed name, so one delete removes every FTP rule added earlier.
    /// </summary>
    private const string FtpRuleName = "MideZa FTP";

    /// <summary>
    /// CloseAsync relies on this exact format to find an instance's rules.
    /// </summary>
    private static string RuleName(GameDefinition game, long instanceId) => $"MideZa {game.Name} #{instanceId}";

    public static IReadOnlyList<FirewallRule> Rules(IEnumerable<GamePort> ports)
    {
        var list = ports.ToList();
        var rules = new List<FirewallRule>();
        // UDP is processed before TCP, and a port flagged for both protocols ends up in both
        // rules.
        foreach (var (proto, pick) in new (string, Func<GamePort, bool>)[]
                 {
                     ("UDP", p => p.Udp),
                     ("TCP", p => p.Tcp)
                 })
        {
            // Compress requires ascending, duplicate-free input.
            var sorted = list.Where(pick).Select(p => p.Port).Distinct().OrderBy(x => x).ToList();
            if (sorted.Count > 0)
                rules.Add(new FirewallRule(proto, Compress(sorted)));
        }
        return rules;
    }

    private static string Compress(IReadOnlyList<int> sorted)
    {
        var parts = new List<string>();
        var i = 0;
        while (i < sorted.Count)
        {
            var j = i;
            while (j + 1 < sorted.Count && sorted[j + 1] == sorted[j] + 1) j++;
            parts.Add(j > i ? $"{sorted[i]}-{sorted[j]}" : sorted[i].ToString());
            i = j + 1;
        }
        return string.Join(",", parts);
    }

    public async Task<bool> OpenAsync(Instance i, Action<string> log)
    {
        // Deleting first avoids duplicate rules when an instance is opened again.
        await CloseAsync(i.Id);
        var game = GameCatalog.Get(i.Game);
        var ok = true;
        // The game definition decides which of the game, query and RCon ports need opening.
        foreach (var rule in Rules(game.FirewallPorts(new PortSet(i.GamePort, i.QueryPort, i.RconPort))))
        {
            var code = await Run(["advfirewall", "firewall", "add", "rule",
                "name=" + RuleName(game, i.Id), "dir=in", "action=allow",
                "protocol=" + rule.Protocol, "localport=" + rule.Ports], log);
            // A non-zero exit code, or -1 from Run, counts as a failure, but the remaining
            // protocols are still attempted.
            if (code != 0)
            {
                log($"Règle du pare-feu non créée (droits administrateur requis) : ouvre toi-même les ports {rule.Protocol} {rule.Ports}.");
                ok = false;
            }
        }
        return ok;
    }

    public async Task CloseAsync(long instanceId)
    {
        // Only the id is known here, so a delete is tried under every game's rule name, ignoring
        // output and failures.
        foreach (var game in GameCatalog.All)
            await Run(["advfirewall", "firewall", "delete", "rule", "name=" + RuleName(game, instanceId)], _ => { });
    }

    // FTP est un service du panneau, pas une instance : une seule règle, le port de contrôle et la
    // plage passive.
    public async Task<bool> OpenFtpAsync(int port, int passiveStart, int passiveEnd, Action<string> log)
    {
        await CloseFtpAsync();
        var code = await Run(["advfirewall", "firewall", "add", "rule", "name=" + FtpRuleName, "dir=in", "action=allow",
            "protocol=TCP", $"localport={port},{passiveStart}-{passiveEnd}"], log);
        if (code != 0)
            log($"Règle du pare-feu FTP non créée (droits administrateur requis) : ouvre toi-même les ports TCP {port} et {passiveStart}-{passiveEnd}.");
        return code == 0;
    }

    public async Task CloseFtpAsync() =>
        await Run(["advfirewall", "firewall", "delete", "rule", "name=" + FtpRuleName], _ => { });

    /// <summary>
    /// Returns netsh's exit code. A process start failure is logged and returned as -1; other
    /// exceptions propagate.
    /// </summary>
    private static async Task<int> Run(string[] args, Action<string> log)
    {
        try
        {
            return await ProcessRunner.RunAsync("netsh.exe", args, Environment.SystemDirectory, log, [], CancellationToken.None);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            log(ex.Message);
            return -1;
        }
    }
}
