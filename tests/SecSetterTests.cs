/*
 * Checks that UpdateClient.SecSetter adds a named code group to the runtime's User policy level,
 * granting a named permission set to URLs matching a pattern. It also checks that the call returns
 * false for a permission set that doesn't exist.
 */
namespace Dalmemex.Tests
{
  using System.Security;
  using System.Security.Policy;
  using Xunit;

  public class SecSetterTests
  {
    static PolicyLevel UserLevel()
    {
      System.Collections.IEnumerator levels = SecurityManager.PolicyHierarchy();
      while (levels.MoveNext())
        if (((PolicyLevel)levels.Current).Label == "User")
          return (PolicyLevel)levels.Current;
      return null;
    }

    static bool Granted(string url)
    {
      // ResolveMatchingCodeGroups keeps only the groups whose membership condition matches this
      // Url evidence. The test group is therefore found only for a URL under the granted pattern.
      Evidence evidence = new Evidence(new object[] { new Url(url) }, null);
      foreach (CodeGroup group in UserLevel().RootCodeGroup.ResolveMatchingCodeGroups(evidence).Children)
        if (group.Name == "Efferre-Start tests")
          return group.PolicyStatement.PermissionSet.IsUnrestricted();
      return false;
    }

    [Fact]
    public void SecSetterGrantsThePermissionSetToTheUrl()
    {
      Update.UpdateClient client = new Update.UpdateClient("http://127.0.0.1:8123/update");
      Assert.True(client.SecSetter("Efferre-Start tests", "granted by a test", "FullTrust", "http://127.0.0.1:8123/update*"));
      Assert.True(Granted("http://127.0.0.1:8123/update/Main.dll"));
      Assert.False(Granted("http://127.0.0.1:8123/other/Main.dll"));

      Assert.False(client.SecSetter("Efferre-Start tests", "granted by a test", "NoSuchSet", "http://127.0.0.1:8123/update*"));
    }
  }
}
