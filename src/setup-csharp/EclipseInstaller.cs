/*
 * Installs, starts and removes a per-user launcher package. With no arguments, Main starts an
 * existing install directly, or otherwise shows a small progress window whose Shown event starts
 * Install on a background thread. Install fetches package.json, checks its RSA signature with
 * Verify, downloads the archive, compares its SHA-256 with the signed value, unpacks it into the
 * install folder, then calls Register and Launch. The static window, status and progress fields
 * are shared between Main, Install and Show, so Install and Show rely on Main having built the
 * window first. The /uninstall and /register arguments skip the window entirely.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

internal static class NeroxisInstaller
{
    /// <summary>
    /// Not readonly because Main replaces it from the ECLIPSE_DOWNLOAD_BASE variable, so the value
    /// must end with a slash before file names are appended.
    /// </summary>
    private static string DownloadBase = "http://203.0.113.10:8090/download/";
    private const string PackageName = "BAR-Neroxis-Launcher-win64.zip";
    /// <summary>
    /// Hex text of the RSA public key modulus; Verify turns each pair of characters into one byte.
    /// </summary>
    private const string PublicModulus =
        "BA7EBFBB7732D1BA7DCCC2E2DAF567F9E93F81621857EE6902FA3751CE0217F5"
      + "5084D5DE9CFB46146A623490D3DDDFE894349D4A04EBED98C49494A7716E6FBE"
      + "ED7F0E793DF639ECF6102BDF2632966A95B3EBC534129E78CB904DE8BE3DA744"
      + "06F798C47F044C262AAC2788326757B548DE39CC94E8E70E649EE95ADB048BD7"
      + "709F9679ECA97DA3BF9C62F758D5D634555814859D9C59F681592D3C8DA599CB"
      + "C6498F18F245C924A74417388C71839223E56385512F5C8A7EB7EEDA4F7AC2CB"
      + "EC9991F2A82012FD06EAD41B4D6C0C9BB8826FB15BC8BEE5F59178DA57AD679A"
      + "EF0107B8F2928CD808443FF49D4BFF081AADD4D820CBF758903A4A2BA26CDD49"
      + "8758D9729829CF21ABB3FCA2B91D2CC3F74ECC655BC3D5F5F2DB9613F9CEAD48"
      + "DE2439865AAE1448A7229CDDF85C475DB3B06114D48ABB072990152067D485A8"
      + "BFC9C2AF56A486CCEF9E7104645A7588134DE6901BA526692527DD3036191604"
      + "382FC7D5A137DCB4B7DC1BA4CDD0B433CC4434271C755102A184A7C75C74C7B1";
    private const string UninstallKeys = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Main switches this to a separate key name when the install folder is overridden, so a test
    /// install gets its own uninstall entry and Uninstall leaves the shortcuts alone.
    /// </summary>
    private static string registryName = "EclipseLauncher";

    private static Form window;
    private static Label status;
    private static ProgressBar progress;

    [STAThread]
    private static void Main(string[] args)
    {
        string home = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NeroxisLauncher");
        string overridden = Environment.GetEnvironmentVariable("ECLIPSE_INSTALL_DIR");
        if (!string.IsNullOrEmpty(overridden))
        {
            home = overridden;
            registryName = "EclipseLauncher-test";
        }
        string server = Environment.GetEnvironmentVariable("ECLIPSE_DOWNLOAD_BASE");
        if (!string.IsNullOrEmpty(server)) DownloadBase = server;
        string script = Path.Combine(home, "bar-map-launcher.bat");
        // Only the first argument selects a mode, compared without regard to case; for example
        // "/UNINSTALL /Quiet" still removes quietly.
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";

        if (mode == "/uninstall")
        {
            Uninstall(home, args.Length > 1 && args[1].ToLowerInvariant() == "/quiet");
            return;
        }
        if (mode == "/register")
        {
            Register(home);
            return;
        }
        // An install counts as complete only when both the batch script and app\launcher.jar
        // exist; it is then re-registered and started without any window.
        if (File.Exists(script) && File.Exists(Path.Combine(home, "app", "launcher.jar")))
        {
            Register(home);
            Launch(home, script);
            return;
        }

        Application.EnableVisualStyles();
        window = new Form();
        window.Text = "Eclipse";
        window.ClientSize = new Size(460, 130);
        window.FormBorderStyle = FormBorderStyle.FixedDialog;
        window.MaximizeBox = false;
        window.StartPosition = FormStartPosition.CenterScreen;
        window.BackColor = Color.FromArgb(18, 20, 25);
        try { window.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch (Exception) { }

        Label title = new Label();
        title.Text = "Installing Eclipse for Beyond All Reason";
        title.ForeColor = Color.FromArgb(240, 150, 46);
        title.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        title.SetBounds(20, 18, 420, 24);

        status = new Label();
        status.Text = "Connecting...";
        status.ForeColor = Color.FromArgb(226, 230, 237);
        status.Font = new Font("Segoe UI", 9f);
        status.SetBounds(20, 50, 420, 20);

        progress = new ProgressBar();
        progress.SetBounds(20, 82, 420, 18);

        window.Controls.Add(title);
        window.Controls.Add(status);
        window.Controls.Add(progress);
        // Waiting for Shown ensures the window handle exists before the worker calls Invoke or
        // BeginInvoke, and the background flag lets the process end once the window closes.
        window.Shown += delegate {
            Thread worker = new Thread(() => Install(home, script));
            worker.IsBackground = true;
            worker.Start();
        };
        Application.Run(window);
    }

    private static void Install(string home, string script)
    {
        // A new GUID in "N" form (32 hex digits) keeps parallel runs from sharing temp files; the
        // extraction folder name is derived from it.
        string zip = Path.Combine(Path.GetTempPath(), "neroxis-launcher-" + Guid.NewGuid().ToString("N") + ".zip");
        string folder = zip + ".dir";
        try
        {
            string description;
            using (WebClient client = new WebClient())
                description = client.DownloadString(DownloadBase + "package.json");
            string sha256 = Field(description, "sha256");
            string signature = Field(description, "signature");
            // A missing field or a failed check stops the install before anything is downloaded or
            // written.
            if (sha256 == null || signature == null || !Verify(sha256, signature))
                throw new Exception("The package information on the server is not signed by the publisher.");

            using (WebClient client = new WebClient())
            {
                ManualResetEvent done = new ManualResetEvent(false);
                Exception failure = null;
                // Integer division by 1048576 shows whole megabytes, so 5,242,880 received bytes
                // reads as 5; an unknown total of -1 shows as 0.
                client.DownloadProgressChanged += (sender, e) =>
                {
                    Show("Downloading... " + (e.BytesReceived / 1048576) + " of "
                        + (e.TotalBytesToReceive / 1048576) + " MB", e.ProgressPercentage);
                };
                client.DownloadFileCompleted += (sender, e) => { failure = e.Error; done.Set(); };
                client.DownloadFileAsync(new Uri(DownloadBase + PackageName), zip);
                // Blocks the worker until the completed event fires, so the download runs as if it
                // were synchronous while progress events still update the window.
                done.WaitOne();
                if (failure != null) throw failure;
            }

            Show("Checking the download...", 100);
            string actual;
            using (FileStream stream = File.OpenRead(zip))
            using (SHA256 hash = SHA256.Create())
                actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (actual != sha256)
                throw new Exception("The download does not match its signed checksum, please try again.");

            Show("Unpacking...", 100);
            ZipFile.ExtractToDirectory(zip, folder);
            string[] subfolders = Directory.GetDirectories(folder);
            // When the archive unpacks to exactly one subdirectory, that directory becomes the
            // install folder; loose files beside it are not counted, and otherwise the whole
            // extraction folder is used.
            string source = subfolders.Length == 1 ? subfolders[0] : folder;
            // The old install is deleted completely before the move, because Directory.Move fails
            // when the target already exists.
            if (Directory.Exists(home)) Directory.Delete(home, true);
            Directory.CreateDirectory(Path.GetDirectoryName(home));
            Directory.Move(source, home);

            Register(home);
            Show("Starting the launcher...", 100);
            Launch(home, script);
            // Closing the window ends Application.Run and so the process; the launcher started
            // just before keeps running on its own.
            window.Invoke(new MethodInvoker(() => window.Close()));
        }
        catch (Exception ex)
        {
            window.Invoke(new MethodInvoker(() => {
                MessageBox.Show(window, "The installation did not work:\n\n" + ex.Message,
                    "Eclipse", MessageBoxButtons.OK, MessageBoxIcon.Error);
                window.Close();
            }));
        }
        finally
        {
            // Cleanup runs on success and failure alike, and each step ignores its own errors so
            // one leftover cannot hide the other.
            try { File.Delete(zip); } catch (Exception) { }
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (Exception) { }
        }
    }

    private static void Register(string home)
    {
        try
        {
            Directory.CreateDirectory(home);
            string uninstaller = Path.Combine(home, "EclipseSetup.exe");
            // The running executable is copied into the install folder to serve as the
            // uninstaller, unless it is already running from there, since copying a file onto
            // itself would fail.
            if (!string.Equals(Path.GetFullPath(Application.ExecutablePath),
                Path.GetFullPath(uninstaller), StringComparison.OrdinalIgnoreCase))
                File.Copy(Application.ExecutablePath, uninstaller, true);
            // Written under the current user's hive, so no elevation is needed and the entry is
            // per user.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKeys + @"\" + registryName))
            {
                key.SetValue("DisplayName", "Eclipse");
                key.SetValue("DisplayIcon", uninstaller);
                key.SetValue("Publisher", "Eclipse");
                key.SetValue("InstallLocation", home);
                key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /uninstall /quiet");
                key.SetValue("DisplayVersion", DateTime.Now.ToString("yyyy.MM.dd"));
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                key.SetValue("URLInfoAbout", "http://203.0.113.10:8090/");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is read in kilobytes.
                key.SetValue("EstimatedSize", 170000, RegistryValueKind.DWord);
            }
        }
        catch (Exception) { }
    }

    private static void Uninstall(string home, bool quiet)
    {
        Application.EnableVisualStyles();
        if (!quiet && MessageBox.Show(
            "Remove Eclipse from this computer?\n\nBeyond All Reason and its maps stay as they are.",
            "Eclipse", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Only javaw processes whose executable lies under the install folder are stopped; reading
        // MainModule can throw for other users' processes, and such processes are skipped.
        foreach (Process process in Process.GetProcessesByName("javaw"))
        {
            try
            {
                if (process.MainModule.FileName.StartsWith(home, StringComparison.OrdinalIgnoreCase))
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (Exception) { }
        }
        foreach (Environment.SpecialFolder folder in new[] {
            Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
        {
            foreach (string shortcut in new[] { "Eclipse.lnk", "Neroxis launcher.lnk" })
            {
                if (registryName == "EclipseLauncher")
                {
                    try { File.Delete(Path.Combine(Environment.GetFolderPath(folder), shortcut)); }
                    catch (Exception) { }
                }
            }
        }
        // The false argument makes a missing key a no-op rather than an error.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKeys + @"\" + registryName, false); }
        catch (Exception) { }
        if (!quiet)
            MessageBox.Show("Eclipse was removed.", "Eclipse", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // The folder cannot be deleted while this executable may be running from it, so a detached
        // cmd waits through three pings before removing it, after this process has exited.
        if (Directory.Exists(home) && File.Exists(Path.Combine(home, "EclipseSetup.exe")))
        {
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe",
                "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + home + "\"");
            info.WorkingDirectory = Path.GetTempPath();
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            Process.Start(info);
        }
    }

    /// <summary>
    /// Marshals the update onto the UI thread without waiting, and clamps the percentage so that,
    /// for example, -1 becomes 0 and 150 becomes 100.
    /// </summary>
    private static void Show(string text, int percent)
    {
        window.BeginInvoke(new MethodInvoker(() => {
            status.Text = text;
            progress.Value = Math.Max(0, Math.Min(100, percent));
        }));
    }

    /// <summary>
    /// Starts the batch script through cmd with the install folder as its working directory and
    /// does not wait for it.
    /// </summary>
    private static void Launch(string home, string script)
    {
        ProcessStartInfo info = new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"");
        info.WorkingDirectory = home;
        info.CreateNoWindow = true;
        info.UseShellExecute = false;
        Process.Start(info);
    }

    /// <summary>
    /// Returns the first quoted string value for the key, or null when the key is absent, its value
    /// is empty or its value is not a quoted string.
    /// </summary>
    private static string Field(string json, string name)
    {
        Match match = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"([^\"]+)\"");
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// The signature covers the ASCII hex checksum text, not the archive itself, so the archive is
    /// tied to it only through the later hash comparison.
    /// </summary>
    private static bool Verify(string sha256, string signatureBase64)
    {
        try
        {
            byte[] modulus = new byte[PublicModulus.Length / 2];
            for (int i = 0; i < modulus.Length; i++)
                modulus[i] = Convert.ToByte(PublicModulus.Substring(i * 2, 2), 16);
            RSAParameters parameters = new RSAParameters();
            parameters.Modulus = modulus;
            // The bytes 1, 0, 1 encode the common public exponent 65537.
            parameters.Exponent = new byte[] { 1, 0, 1 };
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(parameters);
                return rsa.VerifyData(Encoding.ASCII.GetBytes(sha256),
                    Convert.FromBase64String(signatureBase64),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        catch (Exception) { return false; }
    }
}
