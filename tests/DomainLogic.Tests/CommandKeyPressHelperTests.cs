using DomainLogic.Services;

namespace DomainLogic.Tests;

public class CommandKeyPressHelperTests
{
    [Fact]
    public void Typed_keys_that_break_a_number_are_rolled_back()
    {
        // A second period in a coordinate segment is undone.
        var coordinate = "1,2.5";
        Assert.True(CommandKeyPressHelper.HandleCoordinateInput("OemPeriod", false, false, false, ref coordinate));
        Assert.Equal("1,2.5", coordinate);

        // The smallest int is out of range and rolled back instead of crashing the handler.
        var integer = "-214748364";
        Assert.True(CommandKeyPressHelper.HandleIntegerInput("D8", false, false, false, ref integer));
        Assert.Equal("-214748364", integer);
    }
}
