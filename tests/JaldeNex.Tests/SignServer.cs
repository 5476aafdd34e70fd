using System.Diagnostics;

namespace JaldeNex.Tests;

/// <summary>stubs/signserver, serving a new root for the tests of one collection.</summary>
public sealed class SignServer : IDisposable
{
    public const string Signer = "Subject: /CN=JaldeNex test signer";
    readonly Process process;
    public readonly string Dir, Server;

    public SignServer()
    {
        (Dir, Server) = Client.NewRoot();
        var info = new ProcessStartInfo("bash") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(Client.Root, "stubs", "signserver"));
        info.ArgumentList.Add(Dir);
        process = Process.Start(info)!;
        process.StandardOutput.ReadLine();  // "serving ...", once its certificate is made
        _ = process.StandardOutput.ReadToEndAsync();
    }

    /// <summary>What the share still holds for NAME, in Input$ and Output$.</summary>
    public string[] Left(string name) => new[] { "Input$", "Output$" }
        .SelectMany(share => Directory.GetFileSystemEntries(Path.Combine(Dir, share), name + "*")).ToArray();

    /// <summary>osslsigncode's report on a file's signature.</summary>
    public static string Verify(string file)
    {
        var info = new ProcessStartInfo("osslsigncode") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "verify", "-in", file }) info.ArgumentList.Add(arg);
        return Client.Finish(Process.Start(info)!).Output;
    }

    public void Dispose()
    {
        process.Kill(entireProcessTree: true);
        Directory.Delete(Dir, true);
    }
}

[CollectionDefinition("share")]
public class ShareCollection : ICollectionFixture<SignServer> { }
