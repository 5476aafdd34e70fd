/*
 * Runs the ClickOnce action against a signing stub and against bare share roots where the test
 * plays the server itself. The stub-backed test checks that a folder comes back signed with its
 * subfolders intact and that the share is emptied of the job's entries. Request waits for the
 * client's .ClickOnce marker in Input$, reads any .Param beside it, then answers with an .Ok file
 * in Output$ so the client can finish.
 */
namespace JaldeNex.Tests;

[Collection("share")]
public class ClickOnceTests(SignServer server)
{
    [Fact]
    public void SignsFolderAndClearsShare()
    {
        var folder = Path.Combine(server.Dir, "folder", "clickapp");
        var exe = Client.CopyOfExe(folder);
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "readme.txt"), "kept");
        var output = Path.Combine(server.Dir, "clickout");

        // -Pu is given so the client has a setting to send; the stub then signs app.exe and writes
        // the whole folder to output.
        Assert.Equal(0, Client.Run("ClickOnce", server.Server, "-Input=" + folder, "-O=" + output, "-Pu=Me").Code);
        Assert.NotEqual(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(output, "app.exe")));
        Assert.Contains(SignServer.Signer, SignServer.Verify(Path.Combine(output, "app.exe")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(output, "sub", "readme.txt")));
        // Left matches every entry whose name starts with clickapp, so a leftover marker, .Param
        // or folder copy in either share fails here.
        Assert.Empty(server.Left("clickapp"));
    }

    [Fact]
    public void ParamHoldsEachGivenSettingInOrder()
    {
        // The settings are passed in a different order from the expected text, so the .Param must
        // list keys in its own fixed order; an empty -Pu= still yields a Publisher= line.
        Assert.Equal(string.Join("\n", "ProviderUrl=http://host/app?v=2", "UseManifestForTrust=true", "Publisher=",
                "Name=App", "SupportURL=http://support", "SetupUrl=http://setup"),
            SentParam("-Set=http://setup", "-A=App", "-Pu=", "-Su=http://support", "-U=true", "-ProviderUrl=http://host/app?v=2"));
        // With no settings no .Param file is written, so SentParam returns null.
        Assert.Null(SentParam());
    }

    [Fact]
    public void FolderWithTrailingSeparatorKeepsItsName()
    {
        // Input "app/" must still produce markers named app, which the assertion in Request
        // checks.
        Assert.Equal("Publisher=Me", Request("app/", "-Pu=Me"));
    }

    static string? SentParam(params string[] settings) => Request("app", settings);

    /// <summary>
    /// Answers a ClickOnce request for the folder app, given as INPUT, on a share of its own whose Output$
    /// also holds another job's folder; returns the .Param it was sent.
    /// </summary>
    static string? Request(string input, params string[] settings)
    {
        var (dir, serverArgument) = Client.NewRoot();
        Directory.CreateDirectory(Path.Combine(dir, "Input$"));
        Directory.CreateDirectory(Path.Combine(dir, "Output$", "app"));
        Directory.CreateDirectory(Path.Combine(dir, "Output$", "other"));
        Directory.CreateDirectory(Path.Combine(dir, "app"));
        var client = Client.Start(["ClickOnce", serverArgument, "-Input=" + Path.Combine(dir, input), .. settings]);

        string? marker;
        // Polls every 50 ms; if the client exits without writing a marker, marker stays null and
        // the next assertion fails instead of looping forever.
        while ((marker = Directory.GetFiles(Path.Combine(dir, "Input$"), "*.ClickOnce").FirstOrDefault()) == null
            && !client.HasExited) Thread.Sleep(50);
        Assert.Equal("app.ClickOnce", Path.GetFileName(marker));
        var param = Path.Combine(dir, "Input$", "app.Param");
        var sent = File.Exists(param) ? File.ReadAllText(param) : null;
        // The .Ok file stands in for the server's reply; without it the client would keep waiting.
        File.WriteAllText(Path.Combine(dir, "Output$", "app.Ok"), "");

        Assert.Equal(0, Client.Finish(client).Code);
        // The other job's folder in Output$ must survive the client's cleanup.
        Assert.True(Directory.Exists(Path.Combine(dir, "Output$", "other")));
        Directory.Delete(dir, true);
        return sent;
    }
}
