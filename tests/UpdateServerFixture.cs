/*
 * An xUnit collection fixture holding one update server process for the "server" collection, with
 * a temporary data folder of its own. The constructor copies the sample data, compiles tool.exe
 * into the folder, picks a port, starts the server with dotnet and waits until the port accepts
 * connections. Dispose kills the process. Folder and WriteApp let tests make fresh temporary
 * folders and write an application's cUpdate XML.
 */
namespace Dalmemex.Tests
{
  using System;
  using System.Diagnostics;
  using System.IO;
  using System.Net;
  using System.Net.Sockets;
  using System.Threading;
  using MelmeRel.soapUpdate;
  using Xunit;

  /// <summary>
  /// Starts the stand-in update server (stubs/UpdateServer) on a free loopback port with a
  /// data folder of its own: the shipped sample data and tool.exe, a small .NET program that
  /// writes its arguments to the file named by the first one
  /// </summary>
  public class UpdateServerFixture : IDisposable
  {
    public static readonly string Root = FindRoot();
    public readonly string Data = Folder("data");
    public readonly string Url;
    readonly Process server;

    public UpdateServerFixture()
    {
      string sample = Path.Combine(Root, "stubs", "UpdateServer", "data");
      foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
      {
        // Keeps each file's path relative to the sample folder. The +1 skips the separator after
        // the sample folder's path.
        string target = Path.Combine(Data, file.Substring(sample.Length + 1));
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(file, target);
      }
      var options = new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(Data, "tool.exe") };
      var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options,
        "class Tool { static void Main(string[] args) { System.IO.File.WriteAllText(args[0], string.Join(\" \", args)); } }");
      Assert.Empty(result.Errors);

      // Port 0 lets the system pick a free port. The listener is stopped at once so the server can
      // bind that port.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      Url = "http://127.0.0.1:" + port;
      ProcessStartInfo info = new ProcessStartInfo("dotnet", string.Format("\"{0}\" --data \"{1}\" --urls {2}",
        Path.Combine(Root, "stubs", "UpdateServer", "bin", "Debug", "net10.0", "UpdateServer.dll"), Data, Url)) { UseShellExecute = false };
      // A double underscore in an environment variable maps to the configuration key
      // Logging:LogLevel:Default, so the server logs only errors.
      info.EnvironmentVariables["Logging__LogLevel__Default"] = "Error";
      server = Process.Start(info);
      // Tries to connect every 100 ms. Once i reaches 300, after about 30 seconds, the filter no
      // longer catches the SocketException and the fixture fails.
      for (int i = 0; ; i++)
      {
        try
        {
          new TcpClient("127.0.0.1", port).Close();
          break;
        }
        catch (SocketException) when (i < 300)
        {
          Thread.Sleep(100);
        }
      }
    }

    public static string Folder(string name)
    {
      // The GUID gives each call a new empty folder, so tests never see each other's files.
      string dir = Path.Combine(Path.GetTempPath(), "efferre-" + name + "-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }

    /// <summary>
    /// Writes the plug-ins and programs of an application
    /// </summary>
    public void WriteApp(int AppId, cUpdate update)
    {
      using (FileStream file = File.Create(Path.Combine(Data, AppId + ".xml")))
        new System.Xml.Serialization.XmlSerializer(typeof(cUpdate), "http://tempuri.org/").Serialize(file, update);
    }

    static string FindRoot()
    {
      string dir = AppDomain.CurrentDomain.BaseDirectory;
      // Walks up parent folders until one holds stubs. TrimEnd is needed because BaseDirectory
      // ends in a separator, and GetDirectoryName of "/a/b/" gives "/a/b" rather than the parent.
      while (!Directory.Exists(Path.Combine(dir, "stubs")))
        dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
      return dir;
    }

    public void Dispose()
    {
      server.Kill();
      server.WaitForExit();
    }
  }

  [CollectionDefinition("server")]
  public class ServerCollection : ICollectionFixture<UpdateServerFixture>
  {
  }
}
