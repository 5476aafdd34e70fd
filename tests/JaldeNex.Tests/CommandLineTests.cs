/*
 * Checks that help is printed with exit code 1 when no arguments or /? are given, and that a
 * missing action, server or input is reported before the help text.
 */
namespace JaldeNex.Tests;

public class CommandLineTests
{
    [Theory]
    [InlineData]
    [InlineData("/?")]
    public void HelpIsPrintedAndExitsWithOne(params string[] args)
    {
        var (code, output) = Client.Run(args);

        Assert.Equal(1, code);
        Assert.StartsWith("/help /h : Display help", output);
    }

    [Theory]
    [InlineData("You must define an action : Sign or ClickOnce", "-Server=a\\b", "-Input=x")]
    [InlineData("You must define a server adress", "Sign", "-Input=x")]
    [InlineData("You must define a file to sign", "clickONCE", "-Ser=a\\b")]
    public void FirstMissingArgumentIsReportedWithHelp(string message, params string[] args)
    {
        var (code, output) = Client.Run(args);

        Assert.Equal(1, code);
        Assert.StartsWith(message + "\n/help /h : Display help", output);
    }
}
