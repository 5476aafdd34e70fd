/*
 * Hands a file or a folder to a signing server through shared folders and waits for the answer.
 * Each public method copies its input into the server's Input$ share and writes an empty trigger
 * file beside it. It then polls the Output$ share until a matching .Ok or .Err marker appears. On
 * .Ok the result is copied back and the server-side result and marker are deleted; on .Err the
 * marker's text is logged and thrown. Logging goes through an optional object and is skipped when
 * none is given.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JaldeNex
{
  class Process
  {
    /// <summary>
    /// Optional object, called through dynamic dispatch as Log(message, LogType); when it is null,
    /// every log call is skipped.
    /// </summary>
    private dynamic main;

    public Process(dynamic main = null)
    {
      this.main = main;
    }

    /// <summary>
    /// Example: server \\srv and inputPath C:\a\b.exe copy the file to \\srv\Input$\b.exe and
    /// create \\srv\Input$\b.exe.Sign. The method then waits for \\srv\Output$\b.exe.Ok or .Err,
    /// and on .Ok copies \\srv\Output$\b.exe to outputPath.
    /// </summary>
    public void Sign(string server, string inputPath, string outputPath)
    {
      string serverPathInput = Path.Combine(server, "Input$");
      string serverPathOutput = Path.Combine(server, "Output$");

      string inputFile = Path.GetFileName(inputPath);
      string serverFileInput = Path.Combine(serverPathInput, Path.GetFileName(inputPath));
      string serverFileOutput = Path.Combine(serverPathOutput, Path.GetFileName(inputPath));
      string serverFileToSign = Path.Combine(serverPathInput, inputFile + ".Sign");
      string serverFileError = Path.Combine(serverPathOutput, inputFile + ".Err");
      string serverFileOk = Path.Combine(serverPathOutput, inputFile + ".Ok");

      // Only Input$ is checked here; a missing Output$ share shows up later as a timeout.
      if (!Directory.Exists(serverPathInput))
        throw new Exception("ServerPath does not exist : " + serverPathInput);

      if (!File.Exists(inputPath))
        throw new Exception("FileToSign does not exist : " + inputPath);

      // Leftover markers from an earlier request are removed first, so that an old .Ok or .Err
      // cannot end the wait below at once.
      if (File.Exists(serverFileToSign)) File.Delete(serverFileToSign);
      if (File.Exists(serverFileOk)) File.Delete(serverFileOk);
      if (File.Exists(serverFileError)) File.Delete(serverFileError);

      if (this.main != null)
        this.main.Log("Start copying to server", LogType.Standard);

      if (this.main != null)
        this.main.Log("Copy of : " + inputPath, LogType.FileCopy);

      // Overwrites a previous upload of the same name. The trigger below is written only after
      // this copy returns, so the input is complete once the trigger exists.
      File.Copy(inputPath, serverFileInput, true);

      if (this.main != null)
        this.main.Log("Copy finished", LogType.Standard);

      //Ask user to signin the file
      File.WriteAllText(serverFileToSign, "");

      // The loop below has no pause: it re-checks both markers continuously until one exists or 30
      // seconds after this start time have passed. Because it uses the non-short-circuit &, both
      // File.Exists calls run on every pass.
      var start = DateTime.Now;
      var timeOutMax = 30;

      //Wait
      while (!File.Exists(serverFileError) & !File.Exists(serverFileOk))
      {
        if (start.AddSeconds(timeOutMax) < DateTime.Now)
        {
          throw new Exception("TimeOut when Signin : " + inputPath);
        }
      }

      // .Ok is tested first, so if both markers exist the request counts as a success.
      if (File.Exists(serverFileOk))
      {

        if (this.main != null)
          this.main.Log("Signin ok", LogType.Blue);

        // A null or empty outputPath makes the signed file replace the input in place.
        if (outputPath == null | outputPath == "")
          outputPath = inputPath;

        if (File.Exists(outputPath)) File.Delete(outputPath);

        if (this.main != null)
          this.main.Log("Start copying from server", LogType.Standard);

        if (this.main != null)
          this.main.Log("Copy of : " + serverFileOutput, LogType.FileCopy);

        File.Copy(serverFileOutput, outputPath, true);
        File.Delete(serverFileOk);
        File.Delete(serverFileOutput);

        if (this.main != null)
          this.main.Log("Copy finished", LogType.Standard);
      }

      else if (File.Exists(serverFileError))
      {
        // The .Err file's text becomes the exception message. The marker is left in place and is
        // deleted by the cleanup at the start of the next call for the same name.
        var erreur = File.ReadAllText(serverFileError);
        if (this.main != null)
          this.main.Log(erreur, LogType.Red);
        throw new Exception(erreur);

      }

    }

    /// <summary>
    /// Unlike Sign, inputPath is a folder, it is copied recursively, and the wait lasts 60 seconds.
    /// Optional settings are sent in a .Param file, and the result folder Output$\&lt;name&gt; is
    /// copied to outputPath, which gets no default.
    /// </summary>
    public void ClickOnce(string server, string inputPath, string outputPath, string providerUrl, string useManifestForTrust, string publisher, string applicationName, string supportURL, string SetupUrl)
    {
      string serverPathInput = Path.Combine(server, "Input$");
      string serverPathOutput = Path.Combine(server, "Output$");

      // Trailing separators are trimmed because Path.GetFileName("C:\\app\\") returns an empty
      // string, which would point every server path at the shares themselves.
      inputPath = inputPath.TrimEnd('\\', '/');
      string inputFile = Path.GetFileName(inputPath);
      string serverFileInput = Path.Combine(serverPathInput, Path.GetFileName(inputPath));
      string serverFileOutput = Path.Combine(serverPathOutput, Path.GetFileName(inputPath));
      string serverFileToSign = Path.Combine(serverPathInput, inputFile + ".ClickOnce");
      string serverFileParam = Path.Combine(serverPathInput, inputFile + ".Param");
      string serverFileError = Path.Combine(serverPathOutput, inputFile + ".Err");
      string serverFileOk = Path.Combine(serverPathOutput, inputFile + ".Ok");

      if (!Directory.Exists(inputPath))
        throw new Exception("FileToSign does not exist : " + inputPath);

      if (File.Exists(serverFileToSign)) File.Delete(serverFileToSign);
      if (File.Exists(serverFileOk)) File.Delete(serverFileOk);
      if (File.Exists(serverFileError)) File.Delete(serverFileError);
      if (File.Exists(serverFileParam)) File.Delete(serverFileParam);

      if (this.main != null)
        this.main.Log("Start copying to server", LogType.Standard);

      CopyDirectory(inputPath, serverFileInput, true);

      if (this.main != null)
        this.main.Log("Copy finished", LogType.Standard);

      // Create Parameter
      string finalParam = "";

      // Each non-null argument adds one Key=Value line, with a newline only between entries.
      // Example: only publisher "P" and applicationName "A" give "Publisher=P" + NewLine +
      // "Name=A". An empty string still gives "Key=". If every argument is null, no .Param file is
      // written.
      if (providerUrl != null)
        finalParam = finalParam + "ProviderUrl=" + providerUrl;

      if (useManifestForTrust != null)
      {
        if (finalParam != "") finalParam = finalParam + Environment.NewLine;
        finalParam = finalParam + "UseManifestForTrust=" + useManifestForTrust;
      }

      if (publisher != null)
      {
        if (finalParam != "") finalParam = finalParam + Environment.NewLine;
        finalParam = finalParam + "Publisher=" + publisher;
      }

      if (applicationName != null)
      {
        if (finalParam != "") finalParam = finalParam + Environment.NewLine;
        finalParam = finalParam + "Name=" + applicationName;
      }

      if (supportURL != null)
      {
        if (finalParam != "") finalParam = finalParam + Environment.NewLine;
        finalParam = finalParam + "SupportURL=" + supportURL;
      }

      if (SetupUrl != null)
      {
        if (finalParam != "") finalParam = finalParam + Environment.NewLine;
        finalParam = finalParam + "SetupUrl=" + SetupUrl;
      }

      if (finalParam != "")
        File.WriteAllText(serverFileParam, finalParam);


      //Ask user to ClickOnce the file
      File.WriteAllText(serverFileToSign, "");

      var start = DateTime.Now;
      var timeOutMax = 60;

      //Wait
      while (!File.Exists(serverFileError) & !File.Exists(serverFileOk))
      {
        if (start.AddSeconds(timeOutMax) < DateTime.Now)
        {
          throw new Exception("TimeOut when Signin : " + inputPath);
        }
      }

      if (File.Exists(serverFileOk))
      {

        if (this.main != null)
          this.main.Log("Signin ok", LogType.Blue);


        if (this.main != null)
          this.main.Log("Start copying from server", LogType.Standard);

        // The result folder is copied into outputPath, which is created if it is missing. The
        // folder is then deleted from the server together with its contents.
        CopyDirectory(serverFileOutput, outputPath, true);

        Directory.Delete(serverFileOutput, true);
        File.Delete(serverFileOk);
        if (File.Exists(serverFileParam)) File.Delete(serverFileParam);

        if (this.main != null)
          this.main.Log("Copy finished", LogType.Standard);
      }

      else if (File.Exists(serverFileError))
      {
        var erreur = File.ReadAllText(serverFileError);
        if (this.main != null)
          this.main.Log(erreur, LogType.Red);
        throw new Exception(erreur);

      }

    }

    /// <summary>
    /// Copies files first, then recurses into each subfolder. Example: C:\app\x.dll goes to
    /// \\srv\Input$\app\x.dll, and C:\app\lib is copied to \\srv\Input$\app\lib. A backslash is
    /// appended to both paths so that names can be concatenated. The method returns false when a
    /// source folder at any level does not exist. With overwriteexisting set to false, CopyTo
    /// throws on a file that already exists.
    /// </summary>
    private bool CopyDirectory(string SourcePath, string DestinationPath, bool overwriteexisting)
    {
      bool ret = true;
      SourcePath = SourcePath.EndsWith(@"\") ? SourcePath : SourcePath + @"\";
      DestinationPath = DestinationPath.EndsWith(@"\") ? DestinationPath : DestinationPath + @"\";

      if (Directory.Exists(SourcePath))
      {
        if (!Directory.Exists(DestinationPath))
          Directory.CreateDirectory(DestinationPath);

        foreach (string fls in Directory.GetFiles(SourcePath))
        {
          if (this.main != null)
            this.main.Log("Copy of : " + fls, LogType.FileCopy);

          FileInfo flinfo = new FileInfo(fls);
          flinfo.CopyTo(DestinationPath + flinfo.Name, overwriteexisting);
        }
        foreach (string drs in Directory.GetDirectories(SourcePath))
        {
          DirectoryInfo drinfo = new DirectoryInfo(drs);
          // A false result from a subfolder is remembered, but copying of the remaining subfolders
          // continues.
          if (!CopyDirectory(drs, DestinationPath + drinfo.Name, overwriteexisting))
            ret = false;
        }

      }
      else
      {
        ret = false;
      }
      return ret;
    }

  }
}
