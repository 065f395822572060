// Stand-in for the nxSecSetter library, which can't be had here: it sets the code access
// security policy through the runtime's own policy levels (kept in memory, never saved).
namespace nxSecSetter
{
	using System.Security;
	using System.Security.Policy;

	public class soapSec
	{
		/// <summary>
		/// Adds to the User policy level the code group Name, which grants the named
		/// permission set Permission to code from Url; one of that name is replaced
		/// </summary>
		public void SetSecurety(string Name, string Description, string Permission, string Url)
		{
			System.Collections.IEnumerator levels = SecurityManager.PolicyHierarchy();
			while(levels.MoveNext())
			{
				PolicyLevel level = (PolicyLevel)levels.Current;
				if(level.Label != "User")
					continue;
				NamedPermissionSet permissions = level.GetNamedPermissionSet(Permission);
				if(permissions == null)
					throw new PolicyException("Unknown permission set: " + Permission);
				UnionCodeGroup group = new UnionCodeGroup(new UrlMembershipCondition(Url), new PolicyStatement(permissions));
				group.Name = Name;
				group.Description = Description;
				foreach(CodeGroup child in level.RootCodeGroup.Children)
				{
					if(child.Name == Name)
						level.RootCodeGroup.RemoveChild(child);
				}
				level.RootCodeGroup.AddChild(group);
			}
		}
	}
}
