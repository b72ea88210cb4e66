/*
 * Test support: a loopback HTTP server that serves byte arrays by path and records each request,
 * and a base fixture built on it. The fixture gives each test a new temporary current folder, its
 * own server and a captured console. Its helpers open the launcher scene against that server,
 * build a game zip and step the stub frame loop until a condition holds or 30 seconds pass.
 * Dispose quits the loop, stops the server and removes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

// Serves Files on loopback; a null file is a download that never ends, until the client drops it
public sealed class Server : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
    public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
    public readonly TaskCompletionSource Dropped = new TaskCompletionSource();
    public readonly string Url;

    public Server()
    {
        // Binding to port 0 makes the OS pick a free port, which is read and released so the
        // HttpListener can take it through its prefix.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            // Each request is answered on its own task, so an endless download does not keep the
            // loop from accepting the next request.
            _ = Task.Run(() => Answer(context));
        }
    }

    async Task Answer(HttpListenerContext context)
    {
        string name = context.Request.Url.AbsolutePath.TrimStart('/');
        Requests.Enqueue(name);
        HttpListenerResponse response = context.Response;
        if (!Files.TryGetValue(name, out byte[] body))
        {
            response.StatusCode = 404;
            response.Close();
            return;
        }
        // A null body announces 1 << 30 = 1,073,741,824 bytes while sending 65,536 zero bytes
        // every 20 ms, so the client's progress rises above 0 but the transfer never completes.
        response.ContentLength64 = body?.Length ?? 1 << 30;
        try
        {
            do
            {
                // For a null body the same zeroed buffer is rewritten forever; the loop ends only
                // when a write throws.
                await response.OutputStream.WriteAsync(body ?? new byte[65536]);
                await Task.Delay(20);
            }
            while (body == null);
            response.Close();
        }
        catch (Exception)
        {
            // A write throws once the client aborts or the listener is closed, which is what
            // completes Dropped for tests that wait on it.
            Dropped.TrySetResult();
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
}

// Each test runs in a fresh empty folder (rootPath is the current folder) with a fresh SceneController.instance
public abstract class LauncherFixture : IDisposable
{
    /// <summary>
    /// Captured once, before any test changes the folder, so Dispose can return to it before
    /// deleting the test's folder.
    /// </summary>
    static readonly string home = Directory.GetCurrentDirectory();
    protected readonly string root = Directory.CreateTempSubdirectory("launcher").FullName;
    protected readonly Server server = new Server();
    protected readonly StringWriter log = new StringWriter();

    static LauncherFixture()
    {
        // stubs/open stands in for macOS's open
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        // The colon is the Unix PATH separator, so the stubs folder is searched first there.
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    protected LauncherFixture()
    {
        // The current folder, the console writers and SceneController.instance are all
        // process-wide, so each fixture resets them for the test it belongs to.
        Directory.SetCurrentDirectory(root);
        SceneController.instance = null;
        // Downloads finish on background tasks while the loop prints, so both writers share one
        // synchronized writer over the same log.
        TextWriter synchronized = TextWriter.Synchronized(log);
        Console.SetOut(synchronized);
        Console.SetError(synchronized);
    }

    protected ConsoleScreen Open(string platform)
    {
        string zip = server.Url + "CBS.zip";
        // Both platform zip URLs point at the same CBS.zip, so one served zip (GameZip puts both
        // executables in it) covers either platform.
        return Host.Open(new[] { platform, server.Url + "version.txt", zip, zip, platform == "mac" ? "CBS.app" : "CBS.exe" });
    }

    // The game: a script that writes mark into played.txt in its working folder, as CBS.exe and as CBS.app's executable
    protected static byte[] GameZip(string mark)
    {
        // The stage folder's contents become the zip's root entries, for example CBS/CBS.exe,
        // because CreateFromDirectory leaves out the base folder itself.
        string stage = Directory.CreateTempSubdirectory("game").FullName;
        string script = "#!/bin/sh\necho " + mark + " > played.txt\n";
        Directory.CreateDirectory(Path.Combine(stage, "CBS/CBS.app/Contents/MacOS"));
        foreach (string exe in new[] { "CBS/CBS.exe", "CBS/CBS.app/Contents/MacOS/CBS" })
        {
            File.WriteAllText(Path.Combine(stage, exe), script);
            // 0b111_101_101 is octal 755: the owner may read, write and execute, and others may
            // read and execute.
            File.SetUnixFileMode(Path.Combine(stage, exe), (UnixFileMode)0b111_101_101);
        }
        string zip = stage + ".zip";
        ZipFile.CreateFromDirectory(stage, zip);
        Directory.Delete(stage, true);
        byte[] bytes = File.ReadAllBytes(zip);
        File.Delete(zip);
        return bytes;
    }

    protected static void RunUntil(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Frames are stepped every 5 ms; after 30 seconds the final assert fails the test instead
        // of letting it hang.
        while (!done() && watch.Elapsed < TimeSpan.FromSeconds(30))
        {
            Application.Step();
            Thread.Sleep(5);
        }
        Assert.True(done());
    }

    public void Dispose()
    {
        // Quit runs OnApplicationQuit on every behaviour and clears the scene, so nothing from
        // this test keeps running in the next test's frames.
        Application.Quit();
        SceneController.instance = null;
        server.Dispose();
        Directory.SetCurrentDirectory(home);
        Directory.Delete(root, true);
    }
}
