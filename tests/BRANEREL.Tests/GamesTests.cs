using System.Net;
using System.Net.Sockets;
using BRANEREL.GamePanel.Games;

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
}
