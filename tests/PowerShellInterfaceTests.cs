/*
 * Each test runs the built program under mono as a separate process and compares its standard
 * output, split into non-empty lines, with the lines expected. Run supplies PATH and PSModulePath,
 * and a test can replace either to break the program's setup. Each test gets its own temporary
 * folder, which TwoFiles fills with two files of known size.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PowerShellInterface.Tests
{
   public class PowerShellInterfaceTests
   {
      /// <summary>
      /// Four levels above the test build output directory, taken as the repository root.
      /// </summary>
      private static readonly string root = Path.GetFullPath(AppContext.BaseDirectory + "../../../..");
      /// <summary>
      /// xUnit creates a new instance for each test, so every test gets a fresh, empty folder.
      /// </summary>
      private readonly string dir = Directory.CreateTempSubdirectory().FullName;

      // Starts the program as the README does; path and modulePath replace PATH and PSModulePath where given.
      private static string[] Run(string path, string modulePath, params string[] args)
      {
         var info = new ProcessStartInfo("mono", args.Prepend(root + "/src/bin/Debug/net48/PowerShellInterface.exe")) { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
         info.Environment["PATH"] = path ?? root + "/.tools:" + Environment.GetEnvironmentVariable("PATH");
         info.Environment["PSModulePath"] = modulePath ?? root + "/stubs/Modules";
         // A leading byte order mark is trimmed, and dropping empty entries means blank output
         // lines are never counted.
         return Process.Start(info).StandardOutput.ReadToEnd().TrimStart('\uFEFF').Split('\n', StringSplitOptions.RemoveEmptyEntries);
      }

      private string TwoFiles()
      {
         File.WriteAllText(dir + "/a.txt", "a");
         File.WriteAllText(dir + "/Café.txt", "bb");
         // The files are 1 and 2 bytes long, so sorting by Length always lists a.txt before
         // Café.txt.
         return "Get-ChildItem '" + dir + "' | Sort-Object Length;";
      }

      [Fact]
      public void VersionPrintsTheVersionLineAndRunsNothing()
      {
         Assert.EndsWith("version 1.4", Assert.Single(Run(null, null, "/version", "Write-Output", "x")));
      }

      [Fact]
      public void CommandLinePrintsNamesThenTextAndKeepsLaterSwitches()
      {
         string command = TwoFiles() + " Write-Output plain /verbose";
         // "/verbose" comes after the command, so it is passed on as text and printed by
         // Write-Output.
         Assert.Equal(new[] { "# Executing PowerShell command line: " + command, "Name: a.txt", "Name: Café.txt", "plain", "/verbose" }, Run(null, null, command.Split(' ')));
      }

      [Fact]
      public void ErrorsFollowAllResults()
      {
         string[] lines = Run(null, null, "Write-Error boom; Get-Item '" + dir + "/missing'; 'after'");
         // The range 1..3 takes indices 1 and 2, skipping the header line at index 0.
         Assert.Equal(new[] { "after", "! boom" }, lines[1..3]);
         Assert.StartsWith("! Cannot find path", lines[3]);
      }

      [Fact]
      public void VerbosePrintsEveryPropertyAndEndsEachObject()
      {
         string[] lines = Run(null, null, "/verbose", TwoFiles());
         Assert.Contains("Name: Café.txt", lines);
         Assert.Contains("Length: 2", lines);
         // "@" closes each object, once for each of the two files.
         Assert.Equal(2, lines.Count(l => l == "@"));
      }

      [Fact]
      public void InputFileFirstLineReplacesTheCommandLine()
      {
         File.WriteAllText(dir + "/in.txt", "Write-Output first\nWrite-Output second\n");
         Assert.Equal(new[] { "# Executing PowerShell command line: Write-Output first", "first" }, Run(null, null, "/i:" + dir + "/in.txt", "Write-Output", "given"));
      }

      [Fact]
      public void OutputFileIsUtf8WithoutByteOrderMark()
      {
         Assert.Empty(Run(null, null, "/o:" + dir + "/out.txt", TwoFiles()));
         byte[] output = File.ReadAllBytes(dir + "/out.txt");
         // The first byte is '#' and not 0xEF, so no UTF-8 byte order mark was written.
         Assert.Equal((byte)'#', output[0]);
         Assert.Contains("Name: Café.txt", Encoding.UTF8.GetString(output));
      }

      [Fact]
      public void NoSnapInReportsItAndRunsNothing()
      {
         // The empty temporary folder becomes PSModulePath, so no snap-in folder is found.
         Assert.Equal("! Error: No Exchange Management PowerShell snap-ins could be found.", Assert.Single(Run(null, dir, "Write-Output", "x")));
      }

      [Fact]
      public void PowerShellNotStartingIsReported()
      {
         // This PATH leaves out the tools folder, so the PowerShell process cannot start.
         string[] lines = Run("/usr/bin:/bin", null, "Write-Output", "x");
         Assert.StartsWith("! Error:", lines[1]);
         Assert.StartsWith("# ! ", lines[2]);
      }
   }
}
