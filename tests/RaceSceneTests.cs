// Race scene jobs (J1-J19), through MatchScene as the example's scene joins it, on the stand-ins.
using System.Linq;
using Xunit;

[Collection("engine")]
public class RaceSceneTests
{
    [Fact]
    public void J02_HandshakeSyncsThreeTimesThenEntersAndKeepsAlive()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001 }, "1001:Alice:0:31");
        Scenes.BuildRace();
        stage.Until(() => stage.Server.Received.Any(m => m.type == 1000), 15);
        var kinds = stage.Server.Received.Select(m => m.type).ToList();
        Assert.Equal(3, kinds.Count(t => t == 620));
        Assert.True(kinds.IndexOf(605) > kinds.LastIndexOf(620));
    }
}
