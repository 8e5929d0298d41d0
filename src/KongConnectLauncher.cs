/*
 * Unpacks a release zip embedded in the executable into a folder under local application data
 * named for its content, then runs the release's PowerShell startup script and waits for it. Main
 * reads the resource and hashes it. ExtractRelease unpacks it into a staging folder, which is
 * moved into place only after the script is found there. The argument --verify stops once the
 * release is in place, and --services starts a Node script instead of PowerShell. Any failure
 * becomes exit code 1, and only the default mode shows it in a dialog.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;

static class KongConnectLauncher
{
    const string Release = "SubToAPIConnect-v" + Version.Text;

    /// <summary>
    /// Returns the Vietnamese text when the current UI language code is "vi", and the English text
    /// for every other culture.
    /// </summary>
    static string Say(string english, string vietnamese)
    {
        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "vi"
            ? vietnamese
            : english;
    }

    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            bool verify = args.Length > 0 && args[0] == "--verify";
            bool services = args.Length > 0 && args[0] == "--services";
            byte[] releaseData;
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("KongConnect.zip"))
            {
                if (input == null) throw new InvalidOperationException(Say("The application files are missing.", "Thiếu các file của ứng dụng."));
                using (MemoryStream buffer = new MemoryStream())
                {
                    input.CopyTo(buffer);
                    releaseData = buffer.ToArray();
                }
            }

            string hash;
            using (SHA256 sha256 = SHA256.Create())
            {
                // Keeps the first 8 bytes of the SHA-256 as 16 uppercase hex digits. Different zip
                // contents therefore normally get a different folder name, even when the version
                // text is the same.
                hash = BitConverter.ToString(sha256.ComputeHash(releaseData)).Replace("-", "").Substring(0, 16);
            }

            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Product.Folder, "Releases");
            string materializedFolder = Path.Combine(root, Release + "-" + hash);
            string scriptPath = Path.Combine(materializedFolder, "KongConnect.ps1");
            // An existing script means an earlier launch already finished extracting this exact
            // content, so extraction is skipped.
            if (!File.Exists(scriptPath))
            {
                // A fresh GUID name keeps simultaneous launches from writing into the same staging
                // folder.
                string staging = Path.Combine(root, ".staging-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                try
                {
                    using (MemoryStream zip = new MemoryStream(releaseData))
                    {
                        ExtractRelease(zip, staging);
                    }
                    if (!File.Exists(Path.Combine(staging, "KongConnect.ps1"))) throw new InvalidOperationException(Say("The release is missing its startup script.", "Bản cài thiếu file khởi động."));
                    // Directory.Move fails if the target exists, so a leftover folder without its
                    // script is removed first. A complete one that a concurrent launch moved in is
                    // kept, and its move winning over ours is no failure.
                    try
                    {
                        if (Directory.Exists(materializedFolder) && !File.Exists(scriptPath)) Directory.Delete(materializedFolder, true);
                        Directory.Move(staging, materializedFolder);
                    }
                    catch (IOException)
                    {
                        if (!File.Exists(scriptPath)) throw;
                    }
                }
                finally
                {
                    // Staging is still present only when the move did not happen, so partial
                    // extractions are not left behind.
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                }
            }
            if (!File.Exists(scriptPath))
                throw new InvalidOperationException(Say(Product.Name + " could not find its startup script.", Product.Name + " không tìm thấy file khởi động."));
            // With --verify, the launcher exits 0 once the release is known to be in place,
            // without starting anything.
            if (verify) return 0;

            if (services)
            {
                string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Product.Folder);
                try
                {
                    // Node gets the release's services.mjs and the app data folder as arguments.
                    // The launcher does not wait for it, ignores any start failure and returns 0
                    // either way.
                    ProcessStartInfo reap = new ProcessStartInfo("node.exe", "\"" + Path.Combine(materializedFolder, "services.mjs") + "\" \"" + appDataDir + "\"");
                    reap.UseShellExecute = false;
                    reap.CreateNoWindow = true;
                    reap.WorkingDirectory = materializedFolder;
                    using (Process.Start(reap)) { }
                }
                catch { }
                return 0;
            }

            string windowsPowerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\WindowsPowerShell\v1.0\powershell.exe");
            // -STA runs the script in a single-threaded apartment, and -ExecutionPolicy Bypass
            // lets the script run regardless of the machine's execution policy.
            ProcessStartInfo startInfo = new ProcessStartInfo(windowsPowerShell, "-NoProfile -STA -ExecutionPolicy Bypass -File \"" + scriptPath + "\"");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WorkingDirectory = materializedFolder;
            // CONNECT_EXE gives the script the path of the executable that launched it.
            startInfo.EnvironmentVariables["CONNECT_EXE"] = Application.ExecutablePath;
            using (Process process = Process.Start(startInfo))
            {
                if (process == null) throw new InvalidOperationException(Say(Product.Name + " did not start.", Product.Name + " chưa mở được."));
                process.WaitForExit();
                // A non-zero exit from the script becomes an error, so the user sees the exit code
                // in a dialog.
                if (process.ExitCode != 0) throw new InvalidOperationException(Say(Product.Name + " stopped with code " + process.ExitCode + ".", Product.Name + " dừng với mã " + process.ExitCode + "."));
            }
            return 0;
        }
        catch (Exception ex)
        {
            // The flags are computed again because the ones declared in the try block are out of
            // scope here.
            bool verify = args.Length > 0 && args[0] == "--verify";
            bool services = args.Length > 0 && args[0] == "--services";
            if (verify)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            if (services)
            {
                return 1;
            }
            MessageBox.Show(ex.Message, Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    static void ExtractRelease(Stream zip, string folder)
    {
        // Every entry must lie under one top folder named like the release, for example
        // "SubToAPIConnect-v1.0.0/KongConnect.ps1".
        string expectedRoot = Release + "/";
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName.Replace('\\', '/');
                if (!name.StartsWith(expectedRoot, StringComparison.Ordinal))
                    throw new InvalidOperationException(Say("The installer is damaged. Download it again.", "Bộ cài bị hỏng. Tải lại bộ cài."));
                string relative = name.Substring(expectedRoot.Length);
                // The top folder's own entry leaves an empty remainder and is skipped.
                if (relative.Length == 0) continue;
                // Names containing another slash, ".." or a colon are refused, so each file is
                // written directly into the target folder.
                if (relative.Contains("..") || relative.Contains(":") || relative.Contains("/"))
                    throw new InvalidOperationException(Say("The installer is damaged. Download it again.", "Bộ cài bị hỏng. Tải lại bộ cài."));
                using (Stream inputFile = entry.Open())
                using (FileStream outputFile = File.Create(Path.Combine(folder, relative)))
                {
                    inputFile.CopyTo(outputFile);
                }
            }
        }
    }
}
