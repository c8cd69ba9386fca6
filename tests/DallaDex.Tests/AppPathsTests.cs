using DallaDex.Core;
using Xunit;

namespace DallaDex.Tests;

public class AppPathsTests
{
    [Fact]
    public void UserDataIsUnderTheTestHome()
    {
        Assert.StartsWith(TestEnv.Home, AppPaths.UserDataDir);
        Assert.True(Directory.Exists(Path.Combine(AppPaths.UserDataDir, "logs")));
        Assert.NotNull(AppPaths.FindInstallDataFile("locations.json"));
    }
}
