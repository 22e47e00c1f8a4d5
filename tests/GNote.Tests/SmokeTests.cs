using GNote.Editing;
using Xunit;

namespace GNote.Tests;

public class SmokeTests
{
    [Fact]
    public void LineTextMapsColumns()
    {
        var line = LineText.FromRaw("\tab", 4);
        Assert.Equal(5, line.RawToDisplay(2));
    }
}
