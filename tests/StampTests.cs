using AlvoLor;
using Vintagestory.API.Common;
using Xunit;

public class StampTests
{
    [Fact]
    public void DosesOfAKindCapAtSixAndAThirdKindIsRefused()
    {
        var s = new ItemStack(new Item { Code = new AssetLocation("game:bread") }, 4);
        for (int i = 0; i < 7; i++) VervaStamp.AddDose(s, "bane", 1f, "uid");
        Assert.Equal(6f, VervaStamp.Dose(VervaStamp.Tree(s).GetTreeAttribute("bane")));
        Assert.Equal("err-full", VervaStamp.CanAdd(null, s, "bane"));
        VervaStamp.AddDose(s, "dream");
        Assert.Null(VervaStamp.CanAdd(null, s, "dream"));
        Assert.Equal("err-twokinds", VervaStamp.CanAdd(null, s, "owl"));
    }
}
