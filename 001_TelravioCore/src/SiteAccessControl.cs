using System;
using System.Collections;
using System.Data;

namespace Telravio.Core
{
	/// <summary>
	/// The site-wide access control list, stored in the table AccessControl as read when created.
	/// </summary>
	public class SiteAccessControl : IAccessControl
	{
		private DataTable table;

		public SiteAccessControl()
		{
			using (DBConnection conn = DBConnector.GetConnection())
				table = conn.SelectQuery(new Query(conn, "SELECT UserID, GroupID, GrantPriv, DenyPriv FROM AccessControl"));
		}

		#region IAccessControl
		public int[] GetPrivilegedUsers()
		{
			return GetIDs(0);
		}

		public int[] GetPrivilegedGroups()
		{
			return GetIDs(1);
		}

		public Privilege GetGrantedPrivileges(IPrivilegeAssignee assignee)
		{
			return GetPrivileges(assignee, 2);
		}

		public Privilege GetDeniedPrivileges(IPrivilegeAssignee assignee)
		{
			return GetPrivileges(assignee, 3);
		}
		#endregion

		private int[] GetIDs(int column)
		{
			ArrayList ids = new ArrayList();
			foreach (DataRow row in table.Rows)
				if (Convert.ToInt32(row[column]) != 0)
					ids.Add(Convert.ToInt32(row[column]));
			return (int[])ids.ToArray(typeof(int));
		}

		private Privilege GetPrivileges(IPrivilegeAssignee assignee, int column)
		{
			int[] key = GetKey(assignee);
			foreach (DataRow row in table.Rows)
				if (Convert.ToInt32(row[0]) == key[0] && Convert.ToInt32(row[1]) == key[1])
					return (Privilege)Convert.ToInt32(row[column]);
			return Privilege.None;
		}

		/// <summary>
		/// The UserID and GroupID of the assignee's row.
		/// </summary>
		private static int[] GetKey(IPrivilegeAssignee assignee)
		{
			return assignee is User ? new int[] { ((User)assignee).ID, 0 } : new int[] { 0, ((UserGroup)assignee).ID };
		}

		/// <summary>
		/// Puts the user with this login or the group with this title on the list, with no privileges.
		/// </summary>
		public static void Add(string name)
		{
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, "INSERT IGNORE INTO AccessControl (UserID, GroupID) SELECT ID, 0 FROM Users WHERE Login={name} UNION SELECT 0, ID FROM UserGroups WHERE Title={name}");
				q.AddParam("name", name);
				conn.ExecQuery(q);
			}
		}

		/// <summary>
		/// Sets what the assignee is granted and denied, putting it on the list if needed.
		/// </summary>
		public static void SetPrivileges(IPrivilegeAssignee assignee, Privilege granted, Privilege denied)
		{
			int[] key = GetKey(assignee);
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, "INSERT INTO AccessControl (UserID, GroupID, GrantPriv, DenyPriv) VALUES ({user}, {group}, {grant}, {deny}) ON DUPLICATE KEY UPDATE GrantPriv={grant}, DenyPriv={deny}");
				q.AddParam("user", key[0]);
				q.AddParam("group", key[1]);
				q.AddParam("grant", (int)granted);
				q.AddParam("deny", (int)denied);
				conn.ExecQuery(q);
			}
		}
	}
}
