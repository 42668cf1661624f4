/*
 * End-to-end tests that run the built setup program through the Setup helper, each in its own
 * temporary folder that is deleted at the end of the test. They check the files it leaves on disk,
 * its uninstall entry as read back from Mono's registry store, the command lines it sends to the
 * stubs, and which processes it stops. The install test also serves a package from a local
 * HttpListener.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace EclipseSetup.Tests;

public class JobTests
{
    [Fact]
    public void RegisterCopiesTheProgramAndWritesTheUninstallEntry()
    {
        using var setup = new Setup();
        // Null keys means no window is expected, so no keys are pressed while it runs.
        setup.Run(null, "/register");
        string uninstaller = Path.Combine(setup.Install, "EclipseSetup.exe");
        Assert.True(File.Exists(uninstaller));
        Assert.Equal(setup.Install, setup.Entry("InstallLocation"));
        Assert.Equal("\"" + uninstaller + "\" /uninstall", setup.Entry("UninstallString"));
    }

    [Fact]
    public void InstallRefusesPackageInformationNotSignedByThePublisher()
    {
        using var setup = new Setup();
        var zip = new MemoryStream();
        // Disposing the archive writes the zip's central directory, so zip.ToArray() below returns
        // a complete archive.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            archive.CreateEntry("launcher/app/launcher.jar");
        string sha256 = Convert.ToHexStringLower(SHA256.HashData(zip.ToArray()));
        // The signature over the ASCII hex digest is made with a freshly generated key, not the
        // publisher's, so the setup must reject the package information.
        using var otherKey = RSA.Create(3072);
        string signature = Convert.ToBase64String(otherKey.SignData(Encoding.ASCII.GetBytes(sha256),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var files = new Dictionary<string, byte[]> {
            ["/download/package.json"] = Encoding.UTF8.GetBytes($"{{\"sha256\": \"{sha256}\", \"signature\": \"{signature}\"}}"),
            ["/download/BAR-Neroxis-Launcher-win64.zip"] = zip.ToArray(),
        };
        var requested = new List<string>();
        // Binding to port 0 lets the OS pick a free port, which is released straight away so that
        // HttpListener can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // The serving loop is not awaited: it answers each request in the background while the
        // test runs, with 404 for unknown paths.
        Task.Run(async () => {
            while (true)
            {
                var context = await server.GetContextAsync();
                string path = context.Request.Url.AbsolutePath;
                // The lock is needed because the test thread reads this list while the server
                // thread appends to it.
                lock (requested) requested.Add(path);
                if (files.TryGetValue(path, out byte[] body)) context.Response.OutputStream.Write(body);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });

        setup.DownloadBase = $"http://127.0.0.1:{port}/download/";
        setup.Run("Return");

        // Only package.json may be fetched: after the signature is rejected, the zip must not be
        // downloaded and no install folder created.
        lock (requested) Assert.Equal(new[] { "/download/package.json" }, requested);
        Assert.False(Directory.Exists(setup.Install));
    }

    [Fact]
    public void StartRegistersAndRunsTheInstalledLauncherScript()
    {
        using var setup = new Setup();
        // Fakes an existing install with an empty jar and script, so running with no arguments
        // takes the start path.
        Directory.CreateDirectory(Path.Combine(setup.Install, "app"));
        File.WriteAllText(Path.Combine(setup.Install, "app", "launcher.jar"), "");
        File.WriteAllText(Path.Combine(setup.Install, "bar-map-launcher.bat"), "");

        string output = setup.Run(null);

        Assert.Contains("cmd.exe /c " + Path.Combine(setup.Install, "bar-map-launcher.bat") + "\n", output);
        Assert.Contains("in " + setup.Install + "\n", output);
        Assert.Equal(setup.Install, setup.Entry("InstallLocation"));
    }

    [Fact]
    public void QuietUninstallStopsTheLauncherAndRemovesTheEntryAndFolder()
    {
        using var setup = new Setup();
        setup.Run(null, "/register");
        string elsewhere = Path.Combine(setup.Folder, "elsewhere");
        Directory.CreateDirectory(elsewhere);
        // Both copies of sleep are named javaw, but only the one inside the install folder may be
        // stopped by the uninstall.
        File.Copy("/bin/sleep", Path.Combine(setup.Install, "javaw"));
        File.Copy("/bin/sleep", Path.Combine(elsewhere, "javaw"));
        using Process launcher = Process.Start(Path.Combine(setup.Install, "javaw"), "300");
        using Process other = Process.Start(Path.Combine(elsewhere, "javaw"), "300");
        try
        {
            setup.Run(null, "/uninstall", "/quiet");

            Assert.True(launcher.HasExited);
            Assert.False(other.HasExited);
            Assert.Null(setup.Entry("InstallLocation"));
            Assert.False(Directory.Exists(setup.Install));
        }
        finally { other.Kill(); }
    }

    [Fact]
    public void UninstallAnsweredNoKeepsTheEntryAndFolder()
    {
        using var setup = new Setup();
        setup.Run(null, "/register");

        // Tab moves the focus to the second button before Return presses it, which answers no to
        // the uninstall question.
        setup.Run("Tab Return", "/uninstall");

        Assert.Equal(setup.Install, setup.Entry("InstallLocation"));
        Assert.True(File.Exists(Path.Combine(setup.Install, "EclipseSetup.exe")));
    }
}
