using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using BRANEREL.GamePanel.Games;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.Tests;

[Collection("Game ports")]
public class GamesTests
{
    [Fact]
    public void Next_ports_skip_instances_and_programs_listening_here()
    {
        // Slot 0 loses 2305 to an instance, slot 1 its query port 27026 to a program of this machine.
        using var program = new UdpClient(new IPEndPoint(IPAddress.Any, 27026));

        Assert.Equal(new PortSet(2322, 27036, 2330), PortAllocator.Next([2305]));
    }

    [Theory]
    [InlineData(2302, 27016, 2310, null)]
    [InlineData(65533, 27016, 2310, "entre 1024 et 65535")]
    [InlineData(2302, 2304, 2310, "hors des ports de jeu")]
    [InlineData(2302, 2310, 2310, "différents")]
    public void Port_shape(int game, int query, int rcon, string? message)
    {
        var problem = PortAllocator.ValidateShape(new PortSet(game, query, rcon));

        if (message is null) Assert.Null(problem);
        else Assert.Contains(message, problem);
    }

    [Fact]
    public void Settings_reach_the_game_files_as_the_server_reads_them()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var instance = new Instance(1, "Essai", "eco", dir, 3000, 3001, 3002, "secret-rcon", "Essai",
            "", "admin-pass", 10, "", false, false, DateTime.UtcNow);
        try
        {
            // Eco's console gets the instance's RCon secret, not the admin password.
            GameCatalog.Get("eco").ApplyConfig(instance);
            Assert.Contains("\"RconPassword\": \"secret-rcon\"", File.ReadAllText(Path.Combine(dir, @"Configs\Network.eco")));

            // Farming Simulator's file is written in UTF-8 and says so.
            var xml = Path.Combine(dir, "dedicatedServer.xml");
            File.WriteAllText(xml, "<?xml version=\"1.0\" encoding=\"utf-8\"?><server><webserver port=\"1\"/></server>");
            GameCatalog.Get("fs25").ApplyConfig(instance with { Game = "fs25" });
            Assert.Equal("3001", XDocument.Load(xml).Root!.Element("webserver")!.Attribute("port")!.Value);
        }
        finally { Directory.Delete(dir, true); }

        // ARK's map URL splits its options on '?': a password holding one is refused.
        Assert.NotNull(GameCatalog.Get("asa").ValidateSettings("Essai", "a?b", "admin-pass", 10));
    }
}
