/*
 * Drives Update.UpdateClient against the shared update server. Each test lays out files under the
 * server's data folder for its own application number and in a fresh local folder. It then runs
 * Check or UploadFile and compares the local folder or the uploaded zip with what was served. The
 * cases cover which files get downloaded and with what write time, the dated copy of replaced
 * files, plug-in installs decided by file and registry checks, and chunked uploads with one
 * retried chunk.
 */
namespace Dalmemex.Tests
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.IO.Compression;
  using System.Linq;
  using MelmeRel.soapUpdate;
  using Xunit;

  [Collection("server")]
  public class UpdateClientTests
  {
    readonly UpdateServerFixture server;

    public UpdateClientTests(UpdateServerFixture server)
    {
      this.server = server;
    }

    /// <summary>
    /// The write time is set after writing, because writing resets it to now. The tests choose
    /// these times to make a local file match the served one or differ from it.
    /// </summary>
    static void WriteFile(string dir, string name, string text, DateTime time)
    {
      Directory.CreateDirectory(dir);
      File.WriteAllText(Path.Combine(dir, name), text);
      File.SetLastWriteTime(Path.Combine(dir, name), time);
    }

    [Fact]
    public void CheckDownloadsNewAndChangedFilesOnly()
    {
      string app = Path.Combine(server.Data, "10");
      string dir = UpdateServerFixture.Folder("app");
      DateTime time = new DateTime(2026, 1, 2, 3, 4, 5, 678);
      WriteFile(app, "new.txt", "new", time);
      WriteFile(app, "changed.txt", "changed", time);
      WriteFile(app, "touched.txt", "touched", time);
      WriteFile(app, "same.txt", "same", time);
      WriteFile(app, "skip.txt", "skip", time);
      // Local state: changed.txt has other text and touched.txt has the same text but is one day
      // older. same.txt matches in text and time, while new.txt and skip.txt are missing. Three
      // updates are therefore expected.
      WriteFile(dir, "changed.txt", "old", time);
      WriteFile(dir, "touched.txt", "touched", time.AddDays(-1));
      WriteFile(dir, "same.txt", "same", time);

      Update.UpdateClient client = new Update.UpdateClient(server.Url);
      List<string> messages = new List<string>();
      int updated = -1, downloads = 0, finished = 0;
      client.OnUpdate += messages.Add;
      client.OnDownload += (max, pos) => downloads++;
      client.OnFinish += () => finished++;
      client.OnFinishFiles += files => updated = files;
      client.AddNotToDownload("SKIP.txt");
      Assert.True(client.Check(10, "", dir, false));

      Assert.Equal(3, updated);
      Assert.Equal(1, finished);
      Assert.True(downloads > 0);
      Assert.Contains("Update file:changed.txt", messages);
      Assert.DoesNotContain("Update file:same.txt", messages);
      Assert.False(File.Exists(Path.Combine(dir, "skip.txt")));
      foreach (string name in new[] { "new.txt", "changed.txt", "touched.txt" })
      {
        Assert.Equal(File.ReadAllText(Path.Combine(app, name)), File.ReadAllText(Path.Combine(dir, name)));
        Assert.Equal(time, File.GetLastWriteTime(Path.Combine(dir, name)));
      }

      // A second run with a new client over the same folder updates nothing. This shows that the
      // first run left matching contents and write times.
      client = new Update.UpdateClient(server.Url);
      client.OnFinishFiles += files => updated = files;
      client.AddNotToDownload("skip.txt");
      client.Check(10, "", dir, false);
      Assert.Equal(0, updated);
    }

    [Fact]
    public void CheckMovesReplacedFilesIntoTheDatedFolder()
    {
      string dir = UpdateServerFixture.Folder("app");
      // The server serves application 11 with debug path "debug" from <data>/11/debug.
      WriteFile(Path.Combine(server.Data, "11", "debug"), "lib.txt", "debug build", DateTime.Now);
      WriteFile(dir, "lib.txt", "release build", DateTime.Now);

      Update.UpdateClient client = new Update.UpdateClient(server.Url);
      // With this flag set, the local lib.txt that Check replaces is moved into a folder named
      // with today's date as yyMMdd inside the target folder. The path of that folder is passed to
      // OnUpdateDirCreated.
      client._MakeCopyOfUpdatesFiles = true;
      string created = null;
      client.OnUpdateDirCreated += path => created = path;
      client.Check(11, "debug", dir, false);

      string dated = Path.Combine(dir, DateTime.Now.ToString("yyMMdd"));
      // The reported path may contain backslashes, so they are turned into slashes before
      // comparing.
      Assert.Equal(dated, created.Replace('\\', '/'));
      Assert.Equal("release build", File.ReadAllText(Path.Combine(dated, "lib.txt")));
      Assert.Equal("debug build", File.ReadAllText(Path.Combine(dir, "lib.txt")));
    }

    [Fact]
    public void CheckInstallsMissingPlugins()
    {
      string dir = UpdateServerFixture.Folder("app");
      string present = UpdateServerFixture.Folder("plugin");
      File.WriteAllText(Path.Combine(present, "plugin.dll"), "");
      // The File checks below name a Windows-style path with this variable and a backslash, which
      // has to resolve to this folder.
      Environment.SetEnvironmentVariable("EFFERRE_PLUGINS", present);
      Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\EfferreStartTests\Present").Close();
      cIsInstalled fileThere = new cIsInstalled { Type = "File", Pfad = @"%EFFERRE_PLUGINS%\plugin.dll" };
      cIsInstalled fileMissing = new cIsInstalled { Type = "File", Pfad = @"%EFFERRE_PLUGINS%\missing.dll" };
      cIsInstalled keyThere = new cIsInstalled { Type = "Reg", Pfad = @"HKEY_CURRENT_USER\Software\EfferreStartTests\Present" };
      cIsInstalled keyMissing = new cIsInstalled { Type = "Reg", Pfad = @"HKEY_CURRENT_USER\Software\EfferreStartTests\Missing" };
      Func<string, cIsInstalled[], cPlugin> plugin = (name, installed) => new cPlugin
      {
        Name = name,
        IsInstalled = installed,
        DownloadPfad = server.Url + "/tool.exe",
        Parameter = name + ".installed",
        Run = new[] { new cRun { Name = "touch", Pfad = "/bin", Parameter = name + ".ran", Typ = "File" } },
      };
      // Plug-in "file" has its key but lacks its file, and "key" has its file but lacks its key,
      // so both get installed. "there" passes both checks and is skipped, so a plug-in counts as
      // installed only when every check passes. Installing leaves <name>.installed, written by
      // tool.exe from the Parameter, and <name>.ran, made by touch.
      server.WriteApp(12, new cUpdate { Plugin = new[] {
        plugin("file", new[] { keyThere, fileMissing }),
        plugin("key", new[] { fileThere, keyMissing }),
        plugin("there", new[] { fileThere, keyThere }) } });

      // an older, longer download of the installer is overwritten
      File.WriteAllBytes(Path.Combine(dir, "tool.exe"), new byte[100000]);
      new Update.UpdateClient(server.Url).Check(12, "", dir, false);

      // The equal bytes show that no tail of the 100000 zero bytes remains after the smaller
      // installer was written.
      Assert.Equal(File.ReadAllBytes(Path.Combine(server.Data, "tool.exe")), File.ReadAllBytes(Path.Combine(dir, "tool.exe")));
      // An ordinal sort fixes the order, so the comparison doesn't depend on how the file system
      // lists files.
      Assert.Equal(new[] { "file.installed", "file.ran", "key.installed", "key.ran", "tool.exe" },
        Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
    }

    [Fact]
    public void UploadFileSendsAZipOfTheFiles()
    {
      string dir = UpdateServerFixture.Folder("upload");
      File.WriteAllText(Path.Combine(dir, "small.txt"), "small");
      // Random bytes barely compress, so big.bin keeps the zip near 300000 bytes.
      byte[] big = new byte[300000];
      new Random(1).NextBytes(big);
      File.WriteAllBytes(Path.Combine(dir, "big.bin"), big);

      Update.UpdateClient client = new Update.UpdateClient(server.Url);
      double percent = 0;
      client.OnUploadFile += p => percent = p;
      // The server names the upload <CustId>_<AppId>.zip, so the arguments "20" and "Cust1" give
      // Cust1_20.zip. Progress ends at 100.
      Assert.True(client.UploadFile("20", "Cust1", Path.Combine(dir, "small.txt"), false));
      Assert.Equal(100, percent);
      using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(server.Data, "Cust1_20.zip")))
      {
        Assert.Equal("small", new StreamReader(zip.Entries.Single(e => e.Name == "small.txt").Open()).ReadToEnd());
      }

      // the first try of a chunk fails after the server took it: the retry sends it under the same index
      bool failed = false;
      // This handler is added next to the earlier one and throws only on the first progress
      // report. UploadFile still returns true, and the byte-equal big.bin below shows the resent
      // chunk ends up in the file just once.
      client.OnUploadFile += p => { if (!failed) { failed = true; throw new IOException("no answer"); } };
      Assert.True(client.UploadFile("21", "Cust1", new[] { Path.Combine(dir, "small.txt"), Path.Combine(dir, "big.bin") }, true));
      using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(server.Data, "Cust1_21.zip")))
      {
        Assert.Equal(2, zip.Entries.Count);
        MemoryStream content = new MemoryStream();
        zip.GetEntry("big.bin").Open().CopyTo(content);
        Assert.Equal(big, content.ToArray());
      }
    }
  }
}
