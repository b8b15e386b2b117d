using System.Net.NetworkInformation;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Ports d'une instance DayZ : le port de jeu et les trois suivants, le port de requête Steam et
/// le port RCon BattlEye. Les instances se suivent de 10 en 10 : 2302/27016/2310, puis
/// 2312/27026/2320… Sert aussi aux autres jeux pour savoir si un port est libre sur cette machine.
/// </summary>
public static class PortAllocator
{
    private const int FirstGame = 2302;
    private const int FirstQuery = 27016;
    private const int RconOffset = 8;
    private const int Stride = 10;
    private const int Slots = 100;

    /// <summary>Les ports que l'instance occupe : jeu à jeu+3, requête, RCon.</summary>
    public static IEnumerable<int> Ports(PortSet set) =>
        Enumerable.Range(set.Game, 4).Append(set.Query).Append(set.Rcon);

    /// <summary>
    /// The first slot whose ports are neither used by an instance nor listened on by another program;
    /// null when all 100 slots are taken.
    /// </summary>
    public static PortSet? Next(HashSet<int> inUse)
    {
        var listening = ListeningPorts();
        for (var n = 0; n < Slots; n++)
        {
            var game = FirstGame + (n * Stride);
            var set = new PortSet(game, FirstQuery + (n * Stride), game + RconOffset);
            if (!Ports(set).Any(p => inUse.Contains(p) || listening.Contains(p))) return set;
        }
        return null;
    }

    /// <summary>Null quand les trois ports forment un ensemble utilisable, sinon la raison.</summary>
    public static string? ValidateShape(PortSet set)
    {
        if (new[] { set.Game, set.Query, set.Rcon }.Any(p => p is < 1024 or > 65535) || set.Game + 3 > 65535)
            return "Les ports doivent être compris entre 1024 et 65535 (le port de jeu utilise aussi les 3 suivants).";
        bool inGameRange(int p) => p >= set.Game && p <= set.Game + 3;
        if (inGameRange(set.Query) || inGameRange(set.Rcon) || set.Query == set.Rcon)
            return "Le port de requête et le port RCon doivent être différents, et hors des ports de jeu (jeu à jeu + 3).";
        return null;
    }

    /// <summary>Vrai quand aucun programme de cette machine n'écoute sur ces ports, en TCP comme en UDP.</summary>
    public static bool ArePortsFree(IEnumerable<int> ports)
    {
        var listening = ListeningPorts();
        return !ports.Any(listening.Contains);
    }

    /// <summary>Read once per call: listing the sockets is the costly part.</summary>
    private static HashSet<int> ListeningPorts()
    {
        var properties = IPGlobalProperties.GetIPGlobalProperties();
        return properties.GetActiveTcpListeners().Concat(properties.GetActiveUdpListeners())
            .Select(e => e.Port).ToHashSet();
    }
}
