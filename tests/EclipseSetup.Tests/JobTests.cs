using System.IO;

namespace EclipseSetup.Tests;

public class JobTests
{
    [Fact]
    public void RegisterCopiesTheProgramAndWritesTheUninstallEntry()
    {
        using var setup = new Setup();
        setup.Run(null, "/register");
        string uninstaller = Path.Combine(setup.Install, "EclipseSetup.exe");
        Assert.True(File.Exists(uninstaller));
        Assert.Equal(setup.Install, setup.Entry("InstallLocation"));
        Assert.Equal("\"" + uninstaller + "\" /uninstall", setup.Entry("UninstallString"));
    }
}
