/*
 * Checks that adding a dose past the cap stores the cap.
 */
using AlvoLor;
using Vintagestory.API.Common;
using Xunit;

public class StampTests
{
    [Fact]
    public void ADoseAddedPastTheCapStoresTheCap()
    {
        var s = new ItemStack(new Item { Code = new AssetLocation("game:bread") }, 4);
        VervaStamp.AddDose(s, "bane", 5.5f);
        // 5.5 plus the default dose would pass 6, so 6 is stored.
        VervaStamp.AddDose(s, "bane");
        Assert.Equal(6f, VervaStamp.Dose(VervaStamp.Tree(s).GetTreeAttribute("bane")));
    }
}
