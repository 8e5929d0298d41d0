/*
 * Runs the built launcher as a child process against a fresh temporary data home, then checks its
 * exit code, its output and the folders it leaves under Releases. CurrentRelease works out the
 * expected release folder from the zip embedded in the executable, so the assertions follow
 * whatever that resource holds. Extract skips the process and calls the launcher's private
 * ExtractRelease by reflection on a zip built in memory. Gone polls because cleanup carries on
 * after the launcher exits.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class LauncherTests
{
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KongConnectLauncher.exe");
    /// <summary>
    /// Four directories above the test output; Run puts this folder first on PATH.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    /// <summary>
    /// Matched exactly, so it is the message under the default UI culture.
    /// </summary>
    const string Damaged = "The installer is damaged. Download it again.";

    static string NewDataHome()
    {
        // The 32-hex-digit GUID name gives each test its own data home, so no release state is
        // shared between tests.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    static string Releases(string dataHome)
    {
        return Path.Combine(dataHome, "SubToAPIConnect", "Releases");
    }

    static string CurrentRelease(string dataHome)
    {
        using (Stream zip = Assembly.LoadFrom(Exe).GetManifestResourceStream("KongConnect.zip"))
        using (SHA256 sha256 = SHA256.Create())
        {
            // Uppercase hex of the SHA-256 digest with hyphens removed, cut to 16 characters (8
            // bytes); digest bytes 0A 1B … give a folder ending "-0A1B…".
            string hash = BitConverter.ToString(sha256.ComputeHash(zip)).Replace("-", "").Substring(0, 16);
            return Path.Combine(Releases(dataHome), "SubToAPIConnect-v1.0.0-" + hash);
        }
    }

    // Mono takes LocalApplicationData from XDG_DATA_HOME; stubs/ stands in for node.exe and Windows PowerShell.
    static int Run(string arguments, string dataHome, out string output)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(Exe, arguments);
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        string tools = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools");
        // Uses ":" as the Unix PATH separator, so the stubs are found before the dotnet tools and
        // the inherited PATH.
        startInfo.EnvironmentVariables["PATH"] = Stubs + ":" + tools + ":" + Environment.GetEnvironmentVariable("PATH");
        using (Process process = Process.Start(startInfo))
        {
            // Stdout is read in full before stderr, so the text is not interleaved; the tests only
            // check whether it is empty.
            output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    // node runs on after the launcher exits, so the reaping is waited for.
    static bool Gone(string folder)
    {
        // At most 100 polls of 100 ms, roughly ten seconds, before giving up.
        for (int i = 0; i < 100 && Directory.Exists(folder); i++) Thread.Sleep(100);
        return !Directory.Exists(folder);
    }

    static Exception Extract(string folder, params string[] names)
    {
        // Invoke wraps anything ExtractRelease throws in a TargetInvocationException, which the
        // catch below unwraps.
        MethodInfo extractRelease = Assembly.LoadFrom(Exe).GetType("KongConnectLauncher").GetMethod("ExtractRelease", BindingFlags.NonPublic | BindingFlags.Static);
        using (MemoryStream zip = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after disposing the archive, which writes
            // the zip directory; the stream is then rewound.
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // Each entry is empty and named exactly as given, with either separator.
                foreach (string name in names) archive.CreateEntry(name);
            }
            zip.Position = 0;
            try
            {
                extractRelease.Invoke(null, new object[] { zip, folder });
                return null;
            }
            catch (TargetInvocationException ex)
            {
                return ex.InnerException;
            }
        }
    }

    [Fact]
    public void VerifyUnpacksTheReleaseAndReplacesAFolderWithoutItsScript()
    {
        string dataHome = NewDataHome();
        string release = CurrentRelease(dataHome);
        string output;
        Assert.Equal(0, Run("--verify", dataHome, out output));
        Assert.True(File.Exists(Path.Combine(release, "KongConnect.ps1")));
        Assert.True(File.Exists(Path.Combine(release, "services.mjs")));

        // Removing the script and adding a stray file; the second run must rebuild the folder from
        // scratch, so the stray file disappears.
        File.Delete(Path.Combine(release, "KongConnect.ps1"));
        File.WriteAllText(Path.Combine(release, "leftover.txt"), "");
        Assert.Equal(0, Run("--verify", dataHome, out output));
        Assert.True(File.Exists(Path.Combine(release, "KongConnect.ps1")));
        Assert.False(File.Exists(Path.Combine(release, "leftover.txt")));
    }

    // Each launch that finds the new release not yet unpacked extracts it, and the first move in wins.
    [Fact]
    public async Task ConcurrentLaunchesOfANewReleaseAllSucceed()
    {
        string dataHome = NewDataHome();
        // LongRunning gives each blocking launch its own thread, so all 32 processes overlap
        // instead of waiting on the thread pool.
        Task<int>[] launches = new Task<int>[32];
        for (int i = 0; i < launches.Length; i++)
        {
            launches[i] = Task.Factory.StartNew(() => { string output; return Run("--verify", dataHome, out output); }, TaskCreationOptions.LongRunning);
        }
        foreach (Task<int> launch in launches) Assert.Equal(0, await launch);
    }

    [Fact]
    public void VerifyGivesTheReasonAndServicesStaysSilentWhenReleasesCannotBeMade()
    {
        string dataHome = NewDataHome();
        Directory.CreateDirectory(Path.Combine(dataHome, "SubToAPIConnect"));
        // A file where the Releases directory belongs makes creating that directory fail.
        File.WriteAllText(Releases(dataHome), "");
        string output;
        Assert.Equal(1, Run("--verify", dataHome, out output));
        Assert.NotEqual("", output.Trim());
        Assert.Equal(1, Run("--services", dataHome, out output));
        // Even on failure, --services writes nothing at all.
        Assert.Equal("", output);
    }

    [Fact]
    public void ExtractReleaseTakesOnlyPlainFilesUnderTheReleaseFolder()
    {
        string folder = NewDataHome();
        // A trailing-slash directory entry and a backslash-separated path are both accepted, and
        // the prefix is stripped, so a.txt lands directly in folder.
        Assert.Null(Extract(folder, "SubToAPIConnect-v1.0.0/", "SubToAPIConnect-v1.0.0\\a.txt"));
        Assert.True(File.Exists(Path.Combine(folder, "a.txt")));
        Assert.Equal(Damaged, Extract(folder, "Other/b.txt").Message);
        Assert.Equal(Damaged, Extract(folder, "SubToAPIConnect-v1.0.0/sub/b.txt").Message);

        CultureInfo culture = CultureInfo.CurrentUICulture;
        // ExtractRelease runs in this process, so its message follows CurrentUICulture; the
        // finally block restores it for the other tests.
        CultureInfo.CurrentUICulture = new CultureInfo("vi");
        try
        {
            Assert.Equal("Bộ cài bị hỏng. Tải lại bộ cài.", Extract(folder, "Other/b.txt").Message);
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }

    // With no argument KongConnect.ps1 starts --services through CONNECT_EXE, so both reap.
    [Theory]
    [InlineData("--services")]
    [InlineData("")]
    public void ModeReapsOtherReleasesAndKeepsTheCurrentOne(string arguments)
    {
        string dataHome = NewDataHome();
        // Both an older release and a staging folder must be removed, while the current release
        // stays.
        string older = Directory.CreateDirectory(Path.Combine(Releases(dataHome), "SubToAPIConnect-v0.9.0-0123456789ABCDEF")).FullName;
        string staging = Directory.CreateDirectory(Path.Combine(Releases(dataHome), ".staging-" + Guid.NewGuid().ToString("N"))).FullName;
        string output;
        Assert.Equal(0, Run(arguments, dataHome, out output));
        Assert.True(Gone(older));
        Assert.True(Gone(staging));
        Assert.True(Directory.Exists(CurrentRelease(dataHome)));
    }
}
