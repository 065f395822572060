/*
 * Runs the built Efferre-Start program as a separate process against the shared update server,
 * then checks its exit code, its console output and the files it leaves behind. The cases are an
 * update that copies files and starts a program, an assembly whose Main gets a parameter, the
 * usage text on too few arguments, and a second start while a first instance is still busy. These
 * tests share the "server" collection with the client tests, so they run one at a time against one
 * data folder.
 */
namespace Dalmemex.Tests
{
  using System.Diagnostics;
  using System.IO;
  using System.Threading;
  using MelmeRel.soapUpdate;
  using Xunit;

  [Collection("server")]
  public class ProgramTests
  {
    readonly UpdateServerFixture server;

    public ProgramTests(UpdateServerFixture server)
    {
      this.server = server;
    }

    /// <summary>
    /// Starts Efferre-Start.exe from its build folder, where the User32 stand-in lies, with the Mono runtime named after it
    /// </summary>
    static Process Start(params string[] args)
    {
      string exe = Path.Combine(UpdateServerFixture.Root, "src", "Efferre-Start", "bin", "Debug", "net48", "Efferre-Start");
      // The runtime gets the .exe path first and the test's arguments after it, joined with
      // spaces, so an argument that must stay empty is passed as a pair of quotes.
      ProcessStartInfo info = new ProcessStartInfo(exe, "\"" + exe + ".exe\" " + string.Join(" ", args))
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
      };
      // MONO_IOMAP=all lets Mono resolve Windows-style paths, with backslashes or other letter
      // case, on this file system.
      info.EnvironmentVariables["MONO_IOMAP"] = "all";
      return Process.Start(info);
    }

    static string Run(int exitCode, params string[] args)
    {
      Process process = Start(args);
      string output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      // The captured output is the assertion message, so a wrong exit code shows what the program
      // printed.
      Assert.True(exitCode == process.ExitCode, output);
      return output;
    }

    [Fact]
    public void StartUpdatesAndStartsTheProgramWithItsArguments()
    {
      string dir = UpdateServerFixture.Folder("app");
      string output = Run(0, server.Url, "1", dir, "\"\"", "copy.txt");
      Assert.Contains("Updated files: 2", output);
      Assert.True(File.Exists(Path.Combine(dir, "version.txt")));
      // copy.txt can appear after Efferre-Start has exited, so the test polls for it for up to 50
      // × 100 ms.
      for (int i = 0; i < 50 && !File.Exists(Path.Combine(dir, "copy.txt")); i++)
        Thread.Sleep(100);
      Assert.Equal(File.ReadAllText(Path.Combine(dir, "readme.txt")), File.ReadAllText(Path.Combine(dir, "copy.txt")));
    }

    [Fact]
    public void StartRunsAnAssemblysMainWithItsParameter()
    {
      string dir = UpdateServerFixture.Folder("app");
      string result = Path.Combine(dir, "result.txt");
      Directory.CreateDirectory(Path.Combine(server.Data, "30"));
      File.Copy(Path.Combine(server.Data, "tool.exe"), Path.Combine(server.Data, "30", "tool.exe"));
      // The parameter holds a double space. The expected text shows that tool.exe receives three
      // arguments, which it joins with single spaces.
      server.WriteApp(30, new cUpdate { Run = new[] { new cRun { Name = "tool.exe", Parameter = result + " a  b", Typ = "assembly" } } });
      Run(0, server.Url, "30", dir);
      Assert.Equal(result + " a b", File.ReadAllText(result));
    }

    [Fact]
    public void TooFewArgumentsPrintTheUsage()
    {
      Assert.StartsWith("Usage: Efferre-Start", Run(1, server.Url, "1"));
    }

    [Fact]
    public void SecondStartFindsTheRunningInstanceAndStartsNothing()
    {
      server.WriteApp(31, new cUpdate { Plugin = new[] { new cPlugin
      {
        Name = "slow",
        IsInstalled = new[] { new cIsInstalled { Type = "File", Pfad = "/nonexistent/plugin.dll" } },
        DownloadPfad = server.Url + "/1/version.txt",
        Run = new[] { new cRun { Name = "sleep", Pfad = "/bin", Parameter = "5", Typ = "File" } },
      } } });
      Process first = Start(server.Url, "31", UpdateServerFixture.Folder("app"));
      // Waiting for this line makes sure the first instance is busy with sleep when the second
      // start begins.
      while (!first.StandardOutput.ReadLine().StartsWith("RunProgramm: Wait:True"))
      {
      }

      string dir = UpdateServerFixture.Folder("second");
      // The second target folder is removed, so its absence afterwards shows that the second start
      // updated nothing.
      Directory.Delete(dir);
      string output = Run(1, server.Url, "1", dir);
      Assert.Contains("Finish: Find running Instance", output);
      Assert.False(Directory.Exists(dir));
      // The rest of the first instance's output is read before waiting, so a full output pipe
      // can't hold that process up.
      first.StandardOutput.ReadToEnd();
      first.WaitForExit();
    }
  }
}
