/*
 * Holds a user group's ID and title and sorts assignees by name, ignoring case. GetByID loads the
 * groups for a list of IDs in one query on UserGroups and returns them as an array.
 */
using System;
using System.Collections;
using System.Data;

namespace Telravio.Core
{
	/// <summary>
	/// A group of users.
	/// </summary>
	public class UserGroup : IPrivilegeAssignee, IComparable
	{
		private int id;
		private string title;

		public int ID
		{
			get { return id; }
		}

		public string GetName()
		{
			return title;
		}

		public int CompareTo(object obj)
		{
			// The argument is cast to IPrivilegeAssignee, so groups sort among any assignees by
			// name; an object of another type throws.
			return String.Compare(GetName(), ((IPrivilegeAssignee)obj).GetName(), true);
		}

		/// <summary>
		/// The groups with these IDs, in that order; an empty array for none.
		/// </summary>
		public static UserGroup[] GetByID(int[] ids)
		{
			ArrayList groups = new ArrayList();
			// Null or empty input returns an empty array without opening a connection.
			if (ids != null && ids.Length > 0)
				using (DBConnection conn = DBConnector.GetConnection())
				{
					Query q = User.GetIDQuery(conn, "SELECT ID, Title FROM UserGroups WHERE ID IN ({ids}) ORDER BY FIELD(ID, {ids})", ids);
					foreach (DataRow row in conn.SelectQuery(q).Rows)
					{
						UserGroup g = new UserGroup();
						g.id = conn.DataToInt(row[0], 0);
						g.title = conn.DataToString(row[1]);
						groups.Add(g);
					}
				}
			return (UserGroup[])groups.ToArray(typeof(UserGroup));
		}
	}
}
