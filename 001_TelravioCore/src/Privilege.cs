using System;

namespace Telravio.Core
{
	/// <summary>
	/// Site-wide privileges a user or group can be granted or denied.
	/// </summary>
	[Flags]
	public enum Privilege
	{
		None = 0,
		Modify = 1,
		ResetPassword = 2
	}

	/// <summary>
	/// A user or a group that can appear on an access control list.
	/// </summary>
	public interface IPrivilegeAssignee
	{
		string GetName();
	}

	/// <summary>
	/// An access control list: who is on it and what each is granted and denied.
	/// </summary>
	public interface IAccessControl
	{
		int[] GetPrivilegedUsers();
		int[] GetPrivilegedGroups();
		Privilege GetGrantedPrivileges(IPrivilegeAssignee assignee);
		Privilege GetDeniedPrivileges(IPrivilegeAssignee assignee);
	}
}
