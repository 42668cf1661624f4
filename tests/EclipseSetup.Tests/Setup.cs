using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EclipseSetup.Tests;

// Runs the built EclipseSetup.exe under mono as a user does: a fresh HOME and ECLIPSE_INSTALL_DIR
// in a temp folder, and stubs/ first on PATH.
sealed class Setup : IDisposable
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public readonly string Folder = Directory.CreateTempSubdirectory("eclipse-").FullName;
    public string Install => Path.Combine(Folder, "install");
    public string DownloadBase;

    public Process Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(Root, "src/setup-csharp/bin/Debug/net48/EclipseSetup.exe"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        info.Environment["HOME"] = Path.Combine(Folder, "home");
        info.Environment["ECLIPSE_INSTALL_DIR"] = Install;
        if (DownloadBase != null) info.Environment["ECLIPSE_DOWNLOAD_BASE"] = DownloadBase;
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
        return Process.Start(info);
    }

    // Runs the program to its end, pressing keys (xdotool) once the program shows a window;
    // returns all that it and the processes it started printed.
    public string Run(string keys, params string[] args)
    {
        using Process program = Start(args);
        // Output is read asynchronously before waiting, so a full output pipe cannot stall the
        // program.
        var output = program.StandardOutput.ReadToEndAsync();
        // Waits up to 60 seconds in one-second steps. Keys are sent only while a visible window
        // titled exactly Eclipse exists, since xdotool search exits with 0 only when it finds one.
        for (int i = 0; i < 60 && !program.WaitForExit(1000); i++)
            if (keys != null && Xdotool("search --onlyvisible --name ^Eclipse$") == 0) Xdotool("key " + keys);
        // A program still running at the end is killed along with the processes it started.
        if (!program.HasExited) program.Kill(true);
        Assert.Equal(0, program.ExitCode);
        return output.Result;
    }

    static int Xdotool(string arguments)
    {
        using Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true });
        xdotool.WaitForExit();
        return xdotool.ExitCode;
    }

    // A value of the uninstall entry, read from Mono's registry store; null when there is none.
    public string Entry(string name)
    {
        // Mono keeps the registry as XML files under HOME. This is the uninstall key for
        // eclipselauncher-test.
        string values = Path.Combine(Folder, "home/.mono/registry/CurrentUser/software/microsoft/windows",
            "currentversion/uninstall/eclipselauncher-test/values.xml");
        return File.Exists(values)
            ? XDocument.Load(values).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value
            : null;
    }

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>
    /// Climbs from the test binaries to the first ancestor folder that holds src/setup-csharp.
    /// </summary>
    static string FindRoot(string folder) =>
        Directory.Exists(Path.Combine(folder, "src/setup-csharp")) ? folder : FindRoot(Path.GetDirectoryName(folder));
}
