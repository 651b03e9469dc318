/*
 * Runs the built setup program under Mono as a user would, each run in a temporary home of its
 * own, and checks its exit codes and what it leaves on disk. SetupRun starts the process with that
 * home in its environment, bounds every wait, answers dialog windows through xdotool and deletes
 * the home on Dispose. Grant-mode checks need no windows. The install checks answer dialogs in
 * order, and the signature check serves files from a local python3 http.server whose request log
 * is read afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Starts the built IxvetoInsightsSetup.exe under Mono as a user would, with a home of its own
// (Mono keeps its registry there, and LocalApplicationData under XDG_DATA_HOME).
sealed class SetupRun : IDisposable
{
    /// <summary>
    /// Upper limit for each process exit and window-close wait; past it the process tree is killed
    /// or a TimeoutException is thrown.
    /// </summary>
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(60);

    public readonly string Home = Directory.CreateTempSubdirectory("ixveto-setup-").FullName;
    /// <summary>
    /// The tests take the presence of this directory, or of the script under it, as proof that
    /// something was installed.
    /// </summary>
    public string Programs => Path.Combine(Home, "data", "Programs");
    public string ScriptPath => Path.Combine(Programs, "IxvetoInsights", "ixveto-screen.ps1");

    public Process Start(string? setupBase, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono") { UseShellExecute = false };
        start.ArgumentList.Add(Metadata("SetupExe"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = Home;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(Home, "data");
        // Removing the inherited value first means a null setupBase really leaves the variable
        // unset rather than passing on the test runner's own value.
        start.Environment.Remove("IXVETO_SETUP_BASE");
        if (setupBase != null) start.Environment["IXVETO_SETUP_BASE"] = setupBase;
        return Process.Start(start)!;
    }

    public int Run(params string[] args)
    {
        using Process setup = Start(null, args);
        return Exit(setup);
    }

    public static int Exit(Process process)
    {
        if (!process.WaitForExit(Bound))
        {
            // Kill(true) also ends child processes, so a hung process does not outlive the test.
            process.Kill(true);
            throw new TimeoutException(process.StartInfo.FileName + " did not exit in time");
        }
        return process.ExitCode;
    }

    // Waits for the NorlaRia window, sends it a key (Return is OK, Escape is Cancel), and waits
    // until that window is gone, so the next answer goes to the next window.
    public static void Answer(string key)
    {
        // --sync blocks until a matching window is visible; the first id is kept so the loop below
        // watches that exact window, not a later one with the same name.
        string window = Xdotool("search", "--sync", "--onlyvisible", "--name", "NorlaRia").Split('\n')[0];
        Xdotool("key", key);
        Stopwatch waited = Stopwatch.StartNew();
        while (Xdotool("search", "--onlyvisible", "--name", "NorlaRia").Split('\n').Contains(window))
        {
            if (waited.Elapsed > Bound) throw new TimeoutException("the NorlaRia window stayed after " + key);
            Thread.Sleep(100);
        }
    }

    static string Xdotool(params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true };
        using Process xdotool = Process.Start(start)!;
        // Output is read asynchronously before the wait, so a full pipe cannot stall xdotool while
        // Exit waits on it.
        var output = xdotool.StandardOutput.ReadToEndAsync();
        Exit(xdotool);
        return output.Result.Trim();
    }

    /// <summary>
    /// Values come from assembly-level AssemblyMetadata attributes; Single throws if the key is
    /// missing or appears twice.
    /// </summary>
    public static string Metadata(string key) =>
        typeof(SetupRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    public static int FreeLoopbackPort()
    {
        // Port 0 lets the OS pick a free port; once stopped it is not reserved, only likely to
        // stay unused.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() => Directory.Delete(Home, true);
}

public class GrantModeTests
{
    [Fact]
    public void GrantRefusesSidsOutsideTheAccountFormsAndUsersWithNoLoadedProfile()
    {
        using SetupRun run = new SetupRun();
        // Each of these SIDs must make setup exit with 10.
        foreach (string sid in new[] { "S-1-5-18", "S-1-5-21-11-22-33", "S-1-5-21-11-22 33-1001" })
            Assert.True(run.Run("--grant-policy-key", sid) == 10, sid);
        // A well-formed account SID gets past that check but exits with 11 in this fresh home.
        Assert.Equal(11, run.Run("--grant-policy-key", "S-1-5-21-11-22-33-1001"));
    }
}

// Every test that opens windows is here, so that none runs beside another.
public class InstallTests
{
    [Fact]
    public void CancelOnTheQuestionInstallsNothing()
    {
        using SetupRun run = new SetupRun();
        using Process setup = run.Start(null);
        SetupRun.Answer("Escape");
        Assert.Equal(1, SetupRun.Exit(setup));
        Assert.False(Directory.Exists(run.Programs));
    }

    [Fact]
    public async Task InstallerWhoseSignatureFailsIsNotWritten()
    {
        using SetupRun run = new SetupRun();
        int port = SetupRun.FreeLoopbackPort();
        ProcessStartInfo serve = new ProcessStartInfo("python3") { RedirectStandardError = true };
        foreach (string arg in new[] { "-u", "-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", SetupRun.Metadata("StandInSite") })
            serve.ArgumentList.Add(arg);
        using Process server = Process.Start(serve)!;
        // The server writes its access log to stderr; it is drained in the background and awaited
        // after the server is killed.
        var log = server.StandardError.ReadToEndAsync();
        // Tries up to 100 connections 100 ms apart (about ten seconds); the hundredth failure
        // escapes because the filter no longer catches it.
        for (int tries = 1; ; tries++)
        {
            try { using TcpClient ready = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
        try
        {
            using Process setup = run.Start("http://127.0.0.1:" + port);
            SetupRun.Answer("Return");
            SetupRun.Answer("Return");
            Assert.Equal(2, SetupRun.Exit(setup));
        }
        finally { server.Kill(); }
        string served = await log;
        // Both script and signature were fetched, so exit code 2 follows a finished download, and
        // no script is written.
        Assert.Contains("\"GET /ext/ixveto-insights.ps1 HTTP", served);
        Assert.Contains("\"GET /ext/ixveto-insights.ps1.sig HTTP", served);
        Assert.False(File.Exists(run.ScriptPath));
    }

    [Fact]
    public void UnreachableDownloadSiteEndsWithAnError()
    {
        using SetupRun run = new SetupRun();
        using Process setup = run.Start("http://127.0.0.1:" + SetupRun.FreeLoopbackPort());
        SetupRun.Answer("Return");
        SetupRun.Answer("Return");
        // Nothing listens on the chosen port, so the download fails with exit code 4.
        Assert.Equal(4, SetupRun.Exit(setup));
        Assert.False(File.Exists(run.ScriptPath));
    }
}
