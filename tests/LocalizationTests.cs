using System.Collections.Generic;
using PrinoVio;
using Thea2.General;
using Xunit;

// Screens show texts by key from the database's LOC_LIBRARY records, with numbered arguments and
// other keys filled in; a string that is no key (a name the player typed) is shown as it is.
[Collection("Engine")]
public class LocalizationTests
{
    [Fact]
    public void KeyGivesItsTextWithArgumentsFilledAndAMissingKeyGivesItself()
    {
        var problems = new List<string>();
        TestDataBase.Load(problems);
        try
        {
            // as CUI_VisualiseTarget asks for its target count
            Assert.Equal("Select 2 of 1-3 targets",
                Localization.Get("UI_SELECT_TARGETS", true, new Multitype<int, int, int>(2, 1, 3)));

            // a missing key is warned about; a name (not shaped like a key) is not
            Assert.Equal("UI_NOT_A_KEY", Localization.Get("UI_NOT_A_KEY"));
            Assert.Equal("Sir Robin", Localization.Get("Sir Robin"));
            Assert.Contains("UI_NOT_A_KEY", Assert.Single(problems));
        }
        finally
        {
            TestDataBase.Unload();
        }
    }
}
