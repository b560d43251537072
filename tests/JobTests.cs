/*
 * Runs the launcher's update jobs end to end against the LauncherServer that each test's
 * LauncherEnvironment starts. Each test writes builds into the server's data folder, builds an
 * UpdatingContext, calls Initialize and then Update, and checks the files that land in the
 * launcher folder. The static RegionDetector.RegionURLs, Auth.LoginUrl and
 * MainWindow.EnhancedLogging are shared by all tests, and tests here change them, so they depend
 * on xUnit running the tests of one class one after another.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Config.Net;
using FENVOMEX.Launcher.Wpf.Utilities;
using Xunit;

namespace FENVOMEX.Launcher.Wpf.Tests;

/// <summary>The launcher's jobs against the stand-in server; one class, so the shared addresses are set one test at a time.</summary>
public class JobTests {
    [Fact]
    public void UpdateGame_InstallsLatestBuild_ThenUpdatesToNewerOne() {
        using var env = new LauncherEnvironment();
        env.Write("patcher/Builds/1.0.0/FENVOMEX.exe", "game");
        env.Write("patcher/Builds/1.0.0/Data/a.bin", "a, first");
        env.Write("patcher/Builds/1.0.0/Data/dropped.bin", "dropped");
        var game = Path.Combine(env.LauncherFolder, "Game");

        var context = env.CreateContext();
        Assert.False(context.LocalVersionExists());
        context.Initialize();
        context.Update();

        Assert.True(context.LocalVersionExists());
        Assert.Equal("game", File.ReadAllText(Path.Combine(game, "FENVOMEX.exe")));
        Assert.Equal("a, first", File.ReadAllText(Path.Combine(game, "Data/a.bin")));
        Assert.Equal("dropped", File.ReadAllText(Path.Combine(game, "Data/dropped.bin")));

        // FENVOMEX.exe keeps the same content in 1.1.0, and after the update it must still be in
        // place.
        env.Write("patcher/Builds/1.1.0/FENVOMEX.exe", "game");
        env.Write("patcher/Builds/1.1.0/Data/a.bin", "a, second");
        // The second round uses a new context, initialized again, against a server that now holds
        // 1.1.0 as well as 1.0.0.
        context = env.CreateContext();
        context.Initialize();
        context.Update();

        Assert.Equal("a, second", File.ReadAllText(Path.Combine(game, "Data/a.bin")));
        Assert.False(File.Exists(Path.Combine(game, "Data/dropped.bin")));
        Assert.Equal("game", File.ReadAllText(Path.Combine(game, "FENVOMEX.exe")));
    }

    [Fact]
    public void LauncherSelfUpdate_FetchesChangedFile_AndReportsDirty() {
        using var env = new LauncherEnvironment();
        env.Write("patcher/Builds/1.0.0/FENVOMEX.exe", "game");
        env.Write("patcher/Updater/FENVOMEX Launcher.exe", "new launcher");
        Directory.CreateDirectory(env.LauncherFolder);
        File.WriteAllText(Path.Combine(env.LauncherFolder, "FENVOMEX Launcher.exe"), "old launcher");

        var context = env.CreateContext();
        // Before Initialize and Update, IsDirty reports false even though the two files differ.
        Assert.False(context.IsDirty(out _, out _));
        context.Initialize();
        context.Update();

        Assert.Equal("new launcher", File.ReadAllText(Path.Combine(env.LauncherFolder, "FENVOMEX Launcher.exe")));
        Assert.True(context.IsDirty(out var reasons, out _));
        // The reason list names exactly the replaced launcher file.
        Assert.Equal(["FENVOMEX Launcher.exe"], reasons);
    }

    [Fact]
    public async Task StaffDevBranch_InstallsWithStaffToken_AndFailsWithout() {
        using var env = new LauncherEnvironment();
        env.Write("dev/Builds/2.0.0/FENVOMEX.exe", "dev game");
        var login = await Auth.Login("ada", "secret");

        var context = env.CreateContext("dev/", "Dev", "ada", login.token);
        context.Initialize();
        context.Update();
        Assert.Equal("dev game", File.ReadAllText(Path.Combine(env.LauncherFolder, "Dev", "FENVOMEX.exe")));

        // A context with no token fails with HttpRequestException during Initialize.
        Assert.Throws<HttpRequestException>(() => env.CreateContext("dev/", "Dev", "ada").Initialize());
    }

    [Fact]
    public async Task TestLogin_GivesTokenAndUserType_AndNullWhenRefusedOrUnreachable() {
        using var env = new LauncherEnvironment();

        var staff = await Auth.Login("ada", "secret");
        Assert.False(string.IsNullOrEmpty(staff.token));
        Assert.Equal(UserType.Staff, staff.GetUserType());
        Assert.Equal(UserType.User, (await Auth.Login("bob", "pw")).GetUserType());

        // A wrong password gives null instead of throwing.
        Assert.Null(await Auth.Login("ada", "wrong"));

        // FreePort returns a port that nothing listens on, so the connection fails, and Login is
        // expected to return null. The next environment's constructor resets LoginUrl.
        Auth.LoginUrl = $"http://127.0.0.1:{LauncherEnvironment.FreePort()}/login";
        Assert.Null(await Auth.Login("ada", "secret"));
    }

    [Fact]
    public void RegionDetection_StoresTheRegionThatAnswers_AndKeepsAChosenOne() {
        using var env = new LauncherEnvironment();
        env.Write("patcher/Builds/1.0.0/FENVOMEX.exe", "game");
        var unreachable = $"http://127.0.0.1:{LauncherEnvironment.FreePort()}/patcher/";
        RegionDetector.RegionURLs[1] = unreachable;
        RegionDetector.RegionURLs[3] = unreachable;

        var context = env.CreateContext();
        context.Initialize();
        context.Update();
        // A fresh configuration reads the settings.json that the region step wrote, as the
        // launcher would on its next start.
        var nextStart = new ConfigurationBuilder<IUserConfig>().UseJsonFile(Path.Combine(env.LauncherFolder, "settings.json")).Build();
        Assert.Equal(2, nextStart.Download_Region);

        // Region 3 is unreachable, yet a second Update must leave it in place rather than replace
        // it with a detected one.
        env.Config.Download_Region = 3;
        context.Update();
        Assert.Equal(3, env.Config.Download_Region);
    }

    [Fact]
    public void EnhancedLogging_LogsRequestsOnlyWhileOn() {
        using var env = new LauncherEnvironment();
        env.Write("patcher/Builds/1.0.0/FENVOMEX.exe", "game");
        var context = env.CreateContext();
        var log = context.Settings.GetLogsFilePath();
        var indexUrl = context.Settings.GetRemoteBuildsIndexUrl();

        // The log file may not exist yet, which is why the check below tests File.Exists before
        // reading it.
        MainWindow.EnhancedLogging = false;
        context.Initialize();
        Assert.False(File.Exists(log) && File.ReadAllText(log).Contains(indexUrl));

        MainWindow.EnhancedLogging = true;
        try {
            context.Initialize();
        }
        finally {
            // The flag is reset in finally so that later tests start with enhanced logging off
            // even if Initialize throws.
            MainWindow.EnhancedLogging = false;
        }
        Assert.Contains(indexUrl, File.ReadAllText(log));
    }
}
