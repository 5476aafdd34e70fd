/*
 * Reads command-line switches to choose between a plain file signing and a ClickOnce signing,
 * checks the required values, then hands them to a Process object's Sign or ClickOnce method.
 * Parsed values live in locals of Main, except the log path, which is a static field so that log
 * can append to the same file from anywhere. Failures at any stage print a message (and write it
 * to the log file once a path is known), show help where useful, and set exit code 1; a completed
 * run sets exit code 0.
 */
using System;
using System.Linq;

namespace JaldeNex
{
    /// <summary>
    /// Because this class is itself named Console, every write to the real console is spelled out
    /// as System.Console.
    /// </summary>
    class Console
    {
        private const string SIGN = "Sign";
        private const string CLICKONCE = "ClickOnce";
        /// <summary>
        /// Null or empty means messages go to the console only; it is filled in during argument
        /// parsing, so checks made after the parsing loop can already write to the file.
        /// </summary>
        private static string logPath = null;
        
        static void Main(string[] args)
        {
            string input = null;
            string output = null;
            string action = null;
            
            string server = null;
            string providerUrl = null;
            string useManifestForTrust = null;
            string publisher = null;
            string setupUrl = null;
            string supportUrl = null;
            string applicationName = null;

            // Help is only recognised as the first argument; anywhere else "/h" is just an unknown
            // argument and is ignored.
            if (args.Count() == 0)
            {
                displayHelp();
                Environment.ExitCode = 1;
                return;
            }
            else if(args[0].ToLower() == "/h" || args[0].ToLower() == "/help" || args[0].ToLower() == "/?")
            {
                displayHelp();
                Environment.ExitCode = 1;
                return;
            }

            // Arguments may come in any order and are matched case-insensitively; a repeated
            // switch overwrites the earlier value, and anything unrecognised is skipped. Every
            // prefix includes the '=', so a bare "-Input" with no value matches nothing.
            foreach (var param in args)
            {
                if (param.ToUpper() == SIGN.ToUpper())
                {
                    action = SIGN;
                }

                else if (param.ToUpper() == CLICKONCE.ToUpper())
                {
                    action = CLICKONCE;
                }

                else if (param.ToUpper().StartsWith(("-Server=").ToUpper()) || param.ToUpper().StartsWith("-Ser=".ToUpper()))
                {
                    // The value is everything after the first '=', so it may itself contain '='.
                    string[] v = param.Split(new[] { '=' }, 2);
                    server = v[1].Trim('\"');

                    // Forces a UNC-style server name: "-Ser=myhost" becomes "\\myhost", while
                    // "-Ser=\\myhost" is left unchanged.
                    if (!server.StartsWith("\\\\"))
                        server = "\\\\" + server;
                }

                else if (param.ToUpper().StartsWith(("-Input=").ToUpper()) || param.ToUpper().StartsWith("-I="))
                {
                    string[] v = param.Split(new[] { '=' }, 2);
                    // Trim removes quotes only at the ends, so "-I=\"C:\\a b.exe\"" yields C:\a
                    // b.exe.
                    input = v[1].Trim('\"');
                }
                
                else if (param.ToUpper().StartsWith(("-Output=").ToUpper()) || param.ToUpper().StartsWith("-O="))
                {
                    string[] v = param.Split(new[] { '=' }, 2);
                    output = v[1].Trim('\"');
                }

                else if (param.ToUpper().StartsWith(("-Log=").ToUpper()) || param.ToUpper().StartsWith("-L="))
                {
                    string[] v = param.Split(new[] { '=' }, 2);
                    logPath = v[1].Trim('\"');
                }

                else if (param.ToUpper().StartsWith(("-ProviderUrl=").ToUpper()) || param.ToUpper().StartsWith("-Pr=".ToUpper()))
                {
                    string[] v = param.Split(new[] { '=' }, 2);
                    providerUrl = v[1].Trim('\"');
                }

                else if (param.ToUpper().StartsWith(("-UseManifestForTrust=").ToUpper()) || param.ToUpper().StartsWith("-U=".ToUpper()))
                {
                    string[] v = param.Split(new[] { '=' }, 2);
                    useManifestForTrust = v[1].Trim('\"');
                }

                else if (param.ToUpper().StartsWith(("-Publisher=").ToUpper()) || param.ToUpper().StartsWith("-Pu=".ToUpper()))
                {
                    string[] v = param.Split(new[] { '=' }, 2);
                    publisher = v[1].Trim('\"');
                }

                else if (param.ToUpper().StartsWith(("-SupportURL=").ToUpper()) || param.ToUpper().StartsWith("-Su=".ToUpper()))
                {
                    string[] v = param.Split(new[] { '=' }, 2);
                    supportUrl = v[1].Trim('\"');
                }

                else if (param.ToUpper().StartsWith(("-ApplicationName=").ToUpper()) || param.ToUpper().StartsWith("-A=".ToUpper()))
                {
                    string[] v = param.Split(new[] { '=' }, 2);
                    applicationName = v[1].Trim('\"');
                }

                else if (param.ToUpper().StartsWith(("-SetupUrl=").ToUpper()) || param.ToUpper().StartsWith("-Set=".ToUpper()))
                {
                    string[] v = param.Split(new[] { '=' }, 2);
                    setupUrl = v[1].Trim('\"');
                }
            }

            // Checks run in this order and stop at the first missing value, so only one problem is
            // reported per run.
            if (action == null)
            {
                log("You must define an action : Sign or ClickOnce");
                displayHelp();
                Environment.ExitCode = 1;
                return;
            }

            if (server == null)
            {
                log("You must define a server adress");
                displayHelp();
                Environment.ExitCode = 1;
                return;
            }

            // Only null is rejected; "-I=" gives an empty string that gets past this check.
            if (input == null)
            {
                log("You must define a file to sign");
                displayHelp();
                Environment.ExitCode = 1;
                return;
            }

            // Without -Output, the same path is passed as both input and output.
            if (output == null)
                output = input;

            // GetDirectoryName gives an empty string for a bare file name such as "run.log", so no
            // directory is created and the file lands in the working directory.
            string logDirectory = string.IsNullOrEmpty(logPath) ? null : System.IO.Path.GetDirectoryName(logPath);
            if (!string.IsNullOrEmpty(logDirectory))
                System.IO.Directory.CreateDirectory(logDirectory);
            // Removing an existing log lets this run's later messages start a fresh file rather
            // than append to the previous run's output.
            if (System.IO.File.Exists(logPath))
            {
                System.IO.File.Delete(logPath);
            }

            // Any exception thrown while signing is reduced to its message, logged, and turned
            // into exit code 1; help is not shown for these failures.
            if (action == SIGN)
            {
                try
                {
                    Process p = new Process(null);
                    p.Sign(server, input, output);
                }
                catch (Exception e)
                {
                    log(e.Message);
                    Environment.ExitCode = 1;
                    return;
                }
            }
            else if (action == CLICKONCE)
            {
                try
                {
                    Process p = new Process(null);
                    p.ClickOnce(server, input, output, providerUrl, useManifestForTrust, publisher, applicationName, supportUrl, setupUrl);
                }
                catch (Exception e)
                {
                    log(e.Message);
                    Environment.ExitCode = 1;
                    return;
                }
            }
            else
            {
                log("This action does not exist");
                displayHelp();
                Environment.ExitCode = 1;
                return;
            }
            // Reached only when the chosen action returned without throwing.
            Environment.ExitCode = 0;
        }

        /// <summary>
        /// Always echoes to the console; the file is opened in append mode and closed again for
        /// each message, so every line is written out before the next step runs.
        /// </summary>
        private static void log(string message)
        {
            System.Console.WriteLine(message);

            if (string.IsNullOrEmpty(logPath))
                return;

            using (System.IO.StreamWriter sw = System.IO.File.AppendText(logPath))
            {
                sw.WriteLine(message);
            }
        }

        /// <summary>
        /// Lists each switch with its short alias as matched in Main; this text goes to the console
        /// only, never to the log file.
        /// </summary>
        private static void displayHelp()
        {
            string message = "/help /h : Display help\r\n" +
                "\r\n" +
                "Sign: Sign a file\r\n" +
                "\t-Server(-Ser): Name of the server\r\n" +
                "\t-Input(-I): The file application to sign\r\n" +
                "\t-Output(-O): If not filled, Output = Input\r\n" +
                "\t-Log(-L): = Log path\r\n" +
                "\r\n" +
                "ClickOnce : Sign a ClickOnce application\r\n" +
                "\t-Server(-Ser): Name of the server\r\n" +
                "\t-Input(-I): The folder application to sign\r\n" +
                "\t-Output(-O): If not filled, Output = Input\r\n" +
                "\t-Log(-L): = Log path\r\n" +
                "\t-providerUrl(-Pr): Specifies the URL which ClickOnce will examine for application updates\r\n" +
                "\t-UseManifestForTrust(-U): Digital signature of the application manifest\r\n" +
                "\t-Publisher(-Pu): Publisher name\r\n" +
                "\t-SupportURL(-Su): Specifies the link that appears in Add or Remove Programs\r\n" +
                "\t-ApplicationName(-A): Name of the application\r\n" +
                "\t-SetupUrl(-Set): URL of the.application(write in setup.exe)";

            System.Console.WriteLine(message);
        }
    }

    public enum LogType
    {
        Standard,
        Bold,
        Red,
        FileCopy,
        Blue,
        Green
    }
}
