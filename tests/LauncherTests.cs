/*
 * xUnit tests that drive the launcher scene through Host.Open and the stub frame loop against the
 * fixture's loopback server. Each test chooses what the server holds, such as a version string, a
 * game zip whose executables carry a mark, a missing file or an endless body. It then steps frames
 * until the Play button, its label, the message box or the log reach a state. Checks cover the
 * files left in the temporary folder, the requests the server saw and the values shown on the UI
 * stubs. Typed clicks go through the ConsoleScreen queue, so they run on the loop like the Host's.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LauncherTests : LauncherFixture
{
    /// <summary>
    /// This works even while the Play object is hidden, because the stub's GetComponentInChildren
    /// ignores activeSelf.
    /// </summary>
    static string Label(SceneController scene)
    {
        return scene.btnPlay.GetComponentInChildren<TMP_Text>().text;
    }

    void Serve(string version, string mark)
    {
        server.Files["version.txt"] = Encoding.UTF8.GetBytes(version);
        server.Files["CBS.zip"] = GameZip(mark);
    }

    [Fact]
    public void FirstStartInstallsTheGameAndShowsPlay()
    {
        Serve("V2", "first");
        SceneController scene = Open("window").controller;

        RunUntil(() => Label(scene) == "Downloading Game");
        // Play stays hidden for the whole download and only appears once installing is done.
        Assert.False(scene.btnPlay.activeSelf);
        RunUntil(() => scene.btnPlay.activeSelf);

        Assert.Equal("Play", Label(scene));
        Assert.Equal("V2", scene.versionTxt.text);
        Assert.Equal("V2", File.ReadAllText("version.txt"));
        Assert.Contains("first", File.ReadAllText("Games/CBS/CBS.exe"));
        // The downloaded zip does not stay in the folder once the game files are in place.
        Assert.False(File.Exists("CBS.zip"));
    }

    [Theory]
    [InlineData("window", "Games/CBS/CBS.exe")]
    [InlineData("mac", "Games/CBS/CBS.app/Contents/MacOS/CBS")]
    public void AnOlderVersionIsReplacedByTheUpdate(string platform, string exe)
    {
        Serve("V1", "old");
        SceneController first = Open(platform).controller;
        RunUntil(() => first.btnPlay.activeSelf);
        // Quit clears the scene; with instance reset, the second Open builds a fresh controller
        // over the same folder, which still holds the V1 files.
        Application.Quit();
        SceneController.instance = null;

        Serve("V2", "new");
        SceneController scene = Open(platform).controller;
        RunUntil(() => Label(scene) == "Downloading Update");
        RunUntil(() => scene.btnPlay.activeSelf);

        Assert.Contains("new", File.ReadAllText(exe));
        Assert.Equal("V2", File.ReadAllText("version.txt"));
    }

    [Fact]
    public void TheSameVersionShowsPlayAtOnceAndDownloadsNothing()
    {
        // The install and version.txt are seeded to match the served V2, so the only request
        // expected is for version.txt and no zip is fetched.
        Directory.CreateDirectory("Games/CBS");
        File.WriteAllText("Games/CBS/CBS.exe", "");
        File.WriteAllText("version.txt", "V2");
        Serve("V2", "unused");
        SceneController scene = Open("window").controller;

        RunUntil(() => scene.btnPlay.activeSelf);

        Assert.Equal("Play", Label(scene));
        Assert.Equal(new[] { "version.txt" }, server.Requests.ToArray());
    }

    [Fact]
    public void AMissingZipShowsTheErrorAndPlayRetries()
    {
        // No CBS.zip is served, so the zip request gets a 404, which the stub's protocol error
        // turns into the text checked below.
        server.Files["version.txt"] = Encoding.UTF8.GetBytes("V2");
        ConsoleScreen screen = Open("window");
        MessageBox box = screen.controller.messageBox;

        RunUntil(() => box.gameObject.activeSelf);

        Assert.Equal("Update Failed - Retry", Label(screen.controller));
        Assert.Equal("Error installing game files: HTTP/1.1 404 Not Found", box.message.text);
        Assert.True(screen.controller.btnFixed.interactable);
        screen.clicks.Enqueue("close");
        RunUntil(() => !box.gameObject.activeSelf);
        // Closing the box also empties its text.
        Assert.Equal("", box.message.text);

        // The zip is served only now, so the Play click below must fetch it again.
        server.Files["CBS.zip"] = GameZip("retried");
        screen.clicks.Enqueue("play");
        RunUntil(() => screen.controller.btnPlay.activeSelf);
        Assert.Contains("retried", File.ReadAllText("Games/CBS/CBS.exe"));
    }

    [Fact]
    public void ALostConnectionEndsTheDownloadWithTheError()
    {
        server.Files["version.txt"] = Encoding.UTF8.GetBytes("V2");
        // A null file is an endless body: once the slider moves, disposing the server breaks the
        // stream mid-download.
        server.Files["CBS.zip"] = null;
        SceneController scene = Open("window").controller;
        RunUntil(() => scene.sliderProcess.value > 0);

        server.Dispose();

        RunUntil(() => scene.messageBox.gameObject.activeSelf);
        Assert.Equal("Update Failed - Retry", Label(scene));
        // Only the prefix is checked, since the rest is the exception message of whatever broke
        // the connection.
        Assert.StartsWith("Error installing game files: ", scene.messageBox.message.text);
    }

    [Fact]
    public void AnUnreachableVersionUrlInstallsNothing()
    {
        // The server is closed before the scene opens, so even the version request fails and
        // nothing is installed.
        server.Dispose();
        Open("window");

        RunUntil(() => log.ToString().Contains("Download failed: "));

        Assert.False(Directory.Exists("Games"));
        Assert.False(File.Exists("version.txt"));
    }

    [Fact]
    public void FixInstallsTheGameAgain()
    {
        Serve("V1", "broken");
        ConsoleScreen screen = Open("window");
        RunUntil(() => screen.controller.btnPlay.activeSelf);
        server.Files["CBS.zip"] = GameZip("fixed");

        screen.clicks.Enqueue("fix");
        // During the fix, Play is hidden and version.txt is removed; the reinstall then writes V1
        // again, which is still what the server holds for version.txt.
        RunUntil(() => !screen.controller.btnPlay.activeSelf);
        Assert.False(File.Exists("version.txt"));
        RunUntil(() => screen.controller.btnPlay.activeSelf);

        Assert.Contains("fixed", File.ReadAllText("Games/CBS/CBS.exe"));
        Assert.Equal("V1", File.ReadAllText("version.txt"));
    }

    [Theory]
    [InlineData("window", "Games/CBS/played.txt")]
    [InlineData("mac", "played.txt")]
    public void PlayStartsTheGameAndQuits(string platform, string mark)
    {
        Serve("V1", "played");
        ConsoleScreen screen = Open(platform);
        RunUntil(() => screen.controller.btnPlay.activeSelf);
        // DotNetZip keeps no Unix modes; on Windows, where the window target runs, an exe needs none
        if (platform == "window")
            File.SetUnixFileMode("Games/CBS/CBS.exe", (UnixFileMode)0b111_101_101);

        screen.clicks.Enqueue("play");

        // The Play click quits inside this same frame, so Step reports false.
        Assert.False(Application.Step());
        // The window game is expected to write played.txt under Games/CBS and the mac game in the
        // test folder; echo gives "played" plus a newline.
        RunUntil(() => File.Exists(mark) && File.ReadAllText(mark) == "played\n");
    }

    [Fact]
    public async Task QuitWhileDownloadingAbortsTheDownload()
    {
        server.Files["version.txt"] = Encoding.UTF8.GetBytes("V1");
        server.Files["CBS.zip"] = null;
        ConsoleScreen screen = Open("window");
        RunUntil(() => screen.controller.sliderProcess.value > 0);

        screen.clicks.Enqueue("quit");

        // The quit click ends the frame at once; the abort must reach the log in that frame, and
        // the server must see the connection dropped within 10 seconds.
        Assert.False(Application.Step());
        Assert.Contains("Download aborted", log.ToString());
        await server.Dropped.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Theory]
    [InlineData("window", "a.txt")]
    [InlineData("mac", "ZipSource/a.txt")]
    public void CompressPacksTheSourceFolderAndShowsProgress(string platform, string entry)
    {
        Directory.CreateDirectory("ZipSource");
        File.WriteAllText("ZipSource/a.txt", "a");
        File.WriteAllText("ZipSource/b.txt", "b");
        ConsoleScreen screen = Open(platform);
        ZipController zip = screen.controller.zipController;
        // The stub gives every GameObject a Transform on construction, which becomes ProcessUI
        // here.
        GameObject ui = new GameObject("ZipUI");
        zip.ContentUI = ui.AddComponent<Text>();
        zip.ProcessUI = ui.GetComponentInChildren<Transform>();
        // Waits for the first frames to run, since the controller's instance is not set when Open
        // returns.
        RunUntil(() => SceneController.instance != null);

        screen.clicks.Enqueue("compress");
        RunUntil(() => File.Exists("CBS.zip") && zip.Content != null);
        // One more frame runs before the values shown on the UI are compared with Content and
        // Process.
        Application.Step();

        using (ZipArchive archive = ZipFile.OpenRead("CBS.zip"))
            Assert.Contains(entry, archive.Entries.Select(e => e.FullName));
        Assert.Equal(zip.Content, zip.ContentUI.text);
        // Process is a percentage while localScale.x and the slider hold a fraction, so a Process
        // of 100 is expected to show as 1.
        Assert.Equal(zip.Process / 100, zip.ProcessUI.localScale.x);
        if (platform == "window")
            Assert.Equal(zip.Process / 100, zip.Slider.value);
    }
}
