/*
 * Starts a full game session and checks that the mod loaded 9 vervas on both server and client and
 * logged no errors, warnings or patch failures.
 */
using System.Collections.Generic;
using System.Linq;
using AlvoLor;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheGameStartsWithTheModOnBothSides()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        var log = s.Game.Lines;
        Assert.Single(log, l => l.StartsWith("[Server Notification] [alvolor] loaded 9 vervas"));
        Assert.Single(log, l => l.StartsWith("[Client Notification] [alvolor] loaded 9 vervas"));
        Assert.DoesNotContain(log, l => l.Contains("harmony patches failed") || l.Contains(" Error]") || l.Contains(" Warning]"));
        Assert.NotNull(AlvoLorSystem.Patcher);
        // Exactly three mod systems come from the mod assembly. The single online player must
        // reach Playing, and the client must have a player entity.
        Assert.Equal(3, s.Game.Server.Systems.Count(m => m.GetType().Assembly == typeof(AlvoLorSystem).Assembly));
        var me = (IServerPlayer)s.Game.Server.World.AllOnlinePlayers.Single();
        Assert.Equal(EnumClientState.Playing, me.ConnectionState);
        Assert.NotNull(s.Game.Client.OwnPlayer.Entity);
    }
}
