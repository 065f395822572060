/*
 * Runs an update check against the service, prints its events to the console, and returns 0 when
 * the check succeeds, or 1 on too few arguments or a failed check.
 */
namespace Dalmemex
{
  using System;

  /// <summary>
  /// Start: brings the application up to date from the update service and starts it
  /// </summary>
  public class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length < 3)
      {
        Console.WriteLine("Usage: Efferre-Start <update url> <AppId> <target dir> [<debug path> [<arguments of the program> ...]]");
        return 1;
      }

      Update.UpdateClient client = new Update.UpdateClient(args[0]);
      client.OnUpdate += Console.WriteLine;
      client.OnDebugInfo += Console.WriteLine;
      client.OnFinishFiles += files => Console.WriteLine("Updated files: " + files);

      // Arguments after the fourth are passed through: with six arguments, two are copied from
      // index 4; with three, none are.
      string[] parameter = new string[Math.Max(args.Length - 4, 0)];
      Array.Copy(args, args.Length - parameter.Length, parameter, 0, parameter.Length);
      return client.Check(int.Parse(args[1]), args.Length > 3 ? args[3] : string.Empty, args[2], true, parameter) ? 0 : 1;
    }
  }
}
