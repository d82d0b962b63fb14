namespace DataBrowser.Tests;

public class LogTests
{
    [Fact]
    public void FatalFollowsTheConfiguration()
    {
        Assert.True(Log.IsFatalEnabled);
    }
}
