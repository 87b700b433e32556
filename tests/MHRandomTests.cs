using PrinoVio;
using Xunit;

// World generation and the card AI draw from MHRandom: one seed must give one world.
public class MHRandomTests
{
    [Fact]
    public void SameSeedGivesSameSequenceAndBoundsHold()
    {
        var a = new MHRandom(1234);
        var b = new MHRandom(1234);
        for (int i = 0; i < 100; i++)
        {
            int x = a.GetInt(0, 5);
            Assert.Equal(x, b.GetInt(0, 5));
            Assert.InRange(x, 0, 4);
            Assert.InRange(a.GetInt(9, 3), 3, 8);
            b.GetInt(9, 3);
        }
        Assert.Equal(7, a.GetInt(7, 7));
        Assert.Equal(a.GetSampleCaount(), b.GetSampleCaount() + 1);
    }
}
