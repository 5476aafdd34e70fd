/*
 * Starts the built net48 executable under mono with redirected output, collects its exit code and
 * combined text, and creates temporary share roots. The project root and build configuration come
 * from assembly metadata, so the paths follow the build that produced the tests.
 */
using System.Diagnostics;
using System.Reflection;

namespace JaldeNex.Tests;

/// <summary>Runs the built JaldeNex.exe the way the README starts it, and makes share roots.</summary>
static class Client
{
    /// <summary>
    /// Single throws if the key is missing or repeated, failing the static initialisation of
    /// Client.
    /// </summary>
    static string Metadata(string key) => typeof(Client).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    public static readonly string Root = Metadata("ProjectRoot");
    static readonly string Exe = Path.Combine(Root, "src", "bin", Metadata("Configuration"), "net48", "JaldeNex.exe");

    public static Process Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Exe);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // Makes Mono ignore case and accept backslashes in paths, which the Windows-style share
        // paths need.
        info.Environment["MONO_IOMAP"] = "all";
        return Process.Start(info)!;
    }

    public static (int Code, string Output) Run(params string[] args) => Finish(Start(args));

    public static (int Code, string Output) Finish(Process process)
    {
        // Stderr is drained asynchronously while stdout is read, so neither full pipe can block
        // the child; the result is stdout followed by stderr.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>A new empty folder, and the -Server value that Mono maps onto it.</summary>
    public static (string Dir, string Server) NewRoot()
    {
        var dir = Directory.CreateTempSubdirectory("jaldenex-").FullName;
        // For example /tmp/jaldenex-x1 becomes -Server=tmp\jaldenex-x1.
        return (dir, "-Server=" + dir.TrimStart('/').Replace('/', '\\'));
    }

    public static string CopyOfExe(string dir)
    {
        Directory.CreateDirectory(dir);
        var copy = Path.Combine(dir, "app.exe");
        // File.Copy throws if app.exe already exists in dir.
        File.Copy(Exe, copy);
        return copy;
    }
}
