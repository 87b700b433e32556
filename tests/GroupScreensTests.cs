using Thea2.Client;
using Xunit;

// The NavBar and its group screens, opened from the HUD of a started single-player game whose
// group is one warrior and no items.
[Collection("Engine")]
public class GroupScreensTests
{
    // The Inventory tells the NavBar whether the main group was emptied of its characters (the
    // bar then closes instead of opening another tab): a group of one character is not; once
    // that character is moved out, it is.
    [Fact]
    public void AOneCharacterGroupIsClearedOnlyWhenItsCharacterIsMovedOut()
    {
        using (SaveGame game = SaveGame.New())
        {
            Inventory inventory = game.Open<Inventory>(HUD.Get(), "ButtonInventory");
            Assert.False(inventory.MainGroupCleared());
            game.Click(inventory, "btTransferAllRight");
            Assert.True(inventory.MainGroupCleared());
            game.AssertNoProblems();
        }
    }
}
