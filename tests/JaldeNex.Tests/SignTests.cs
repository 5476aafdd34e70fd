/*
 * Exercises the Sign action through the shared signing stub: signing to a separate output and in
 * place, the server's error text reaching both console and log, and failure on a root with no
 * Input$ share.
 */
namespace JaldeNex.Tests;

[Collection("share")]
public class SignTests(SignServer server)
{
    [Fact]
    public void SignsInPlaceAndToOutput()
    {
        var dir = Path.Combine(server.Dir, "sign");
        var file = Client.CopyOfExe(dir);
        var unsigned = File.ReadAllBytes(file);
        var output = Path.Combine(dir, "signed.exe");

        Assert.Equal(0, Client.Run("Sign", server.Server, "-Input=" + file, "-Output=" + output).Code);
        // With -Output the input file keeps its unsigned bytes; only the output is signed.
        Assert.Equal(unsigned, File.ReadAllBytes(file));
        Assert.Contains(SignServer.Signer, SignServer.Verify(output));

        // The lowercase action and -I short form are accepted, and without an output the input
        // itself is replaced by the signed file.
        Assert.Equal(0, Client.Run("sign", server.Server, "-I=" + file).Code);
        Assert.NotEqual(unsigned, File.ReadAllBytes(file));
        Assert.Contains(SignServer.Signer, SignServer.Verify(file));
        Assert.Empty(server.Left("app.exe"));
    }

    [Fact]
    public void ServersErrorIsPrintedAndLoggedAfresh()
    {
        var file = Path.Combine(server.Dir, "notes.txt");
        File.WriteAllText(file, "not a program");
        // The log's folders do not exist beforehand.
        var log = Path.Combine(server.Dir, "logs", "run", "sign.log");

        Client.Run("Sign", server.Server, "-Input=" + file, "-Log=" + log);
        // The same log is written twice; equality with this run's output alone shows the second
        // run overwrote it rather than appending.
        var (code, output) = Client.Run("Sign", server.Server, "-Input=" + file, "-L=" + log);

        Assert.Equal(1, code);
        Assert.Equal("Initialization error or unsupported input file type.\n", output);
        Assert.Equal(output, File.ReadAllText(log));
    }

    [Fact]
    public void ServerWithoutInputShareFails()
    {
        var (dir, serverArgument) = Client.NewRoot();
        // NewRoot gives an empty folder, so the Input$ share is missing.
        var (code, output) = Client.Run("Sign", serverArgument, "-Input=" + Client.CopyOfExe(dir));

        Assert.Equal(1, code);
        Assert.StartsWith("ServerPath does not exist", output);
        Directory.Delete(dir, true);
    }
}
