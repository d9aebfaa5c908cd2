using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Security.Principal;
using System.Threading;

namespace Telravio.Core
{
	/// <summary>
	/// A user account. The password is stored as the hex SHA-256 of it; NULL means none.
	/// </summary>
	public class User : IPrivilegeAssignee, IComparable
	{
		private const string columns = "SELECT ID, Login, FirstName, LastName, Email, Administrator FROM Users ";

		#region Properties
		private int id;
		private string login;
		private string firstname;
		private string lastname;
		private string email;
		private bool administrator;

		public int ID
		{
			get { return id; }
		}

		public string Login
		{
			get { return login; }
			set { login = value; }
		}

		public string FirstName
		{
			get { return firstname; }
			set { firstname = value; }
		}

		public string LastName
		{
			get { return lastname; }
			set { lastname = value; }
		}

		public string FullName
		{
			get { return (firstname + " " + lastname).Trim(); }
		}

		public string Email
		{
			get { return email; }
			set { email = value; }
		}

		public bool Administrator
		{
			get { return administrator; }
			set { administrator = value; }
		}
		#endregion

		public string GetName()
		{
			return FullName.Length > 0 ? FullName + " (" + login + ")" : login;
		}

		public int CompareTo(object obj)
		{
			return String.Compare(GetName(), ((IPrivilegeAssignee)obj).GetName(), true);
		}

		#region Lookup
		/// <summary>
		/// The user signed in to this request or thread, or null when nobody is.
		/// </summary>
		public static User CurrentUser()
		{
			IPrincipal p = System.Web.HttpContext.Current != null ? System.Web.HttpContext.Current.User : Thread.CurrentPrincipal;
			if (p == null || !p.Identity.IsAuthenticated) return null;
			User[] users = Select(columns + "WHERE Login={p}", p.Identity.Name);
			return users.Length > 0 ? users[0] : null;
		}

		public static User GetByID(int id)
		{
			User[] users = Select(columns + "WHERE ID={p}", id);
			return users.Length > 0 ? users[0] : null;
		}

		/// <summary>
		/// The users with these IDs, in that order; an empty array for none.
		/// </summary>
		public static User[] GetByID(int[] ids)
		{
			if (ids == null || ids.Length == 0)
				return new User[0];
			using (DBConnection conn = DBConnector.GetConnection())
				return Read(conn, GetIDQuery(conn, columns + "WHERE ID IN ({ids}) ORDER BY FIELD(ID, {ids})", ids));
		}

		/// <summary>
		/// The distinct upper-case beginnings of the logins, of the given length, sorted.
		/// </summary>
		public static string[] GetLoginPatterns(int length)
		{
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, "SELECT DISTINCT UPPER(LEFT(Login, {p})) FROM Users ORDER BY 1");
				q.AddParam("p", length);
				DataTable t = conn.SelectQuery(q);
				string[] patterns = new string[t.Rows.Count];
				for (int i = 0; i < patterns.Length; i++)
					patterns[i] = conn.DataToString(t.Rows[i][0]);
				return patterns;
			}
		}

		/// <summary>
		/// The users whose login begins with the pattern ("A" or "A*"), sorted by login.
		/// </summary>
		public static User[] GetByLoginPattern(string pattern)
		{
			return Select(columns + "WHERE LEFT(Login, CHAR_LENGTH({p}))={p} ORDER BY Login", pattern.TrimEnd('*'));
		}

		/// <summary>
		/// True if the login exists and the password is its stored one.
		/// </summary>
		public static bool CheckPassword(string login, string password)
		{
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, "SELECT ID FROM Users WHERE Login={login} AND Password=SHA2({password}, 256)");
				q.AddParam("login", login);
				q.AddParam("password", password);
				return conn.TableToArray(conn.SelectQuery(q)) != null;
			}
		}

		/// <summary>
		/// Administrators hold every privilege; others what the site-wide list grants them or their
		/// groups and denies neither.
		/// </summary>
		public static bool HasPrivilege(Privilege privilege, User user)
		{
			if (user == null)
				return false;
			if (user.Administrator)
				return true;
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, "SELECT BIT_OR(GrantPriv) & ~BIT_OR(DenyPriv) FROM AccessControl WHERE UserID={p} OR GroupID IN (SELECT GroupID FROM UserGroupMembers WHERE UserID={p})");
				q.AddParam("p", user.id);
				Privilege held = (Privilege)conn.DataToInt(conn.SelectQuery(q).Rows[0][0], 0);
				return (held & privilege) == privilege;
			}
		}

		/// <summary>
		/// A query whose {ids} stands for one parameter per ID.
		/// </summary>
		internal static Query GetIDQuery(DBConnection conn, string sql, int[] ids)
		{
			string list = "";
			for (int i = 0; i < ids.Length; i++)
				list += (i > 0 ? ",{id" : "{id") + i + "}";
			Query q = new Query(conn, sql.Replace("{ids}", list));
			for (int i = 0; i < ids.Length; i++)
				q.AddParam("id" + i, ids[i]);
			return q;
		}

		private static User[] Select(string sql, object p)
		{
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, sql);
				q.AddParam("p", p);
				return Read(conn, q);
			}
		}

		private static User[] Read(DBConnection conn, Query q)
		{
			DataTable t = conn.SelectQuery(q);
			User[] users = new User[t.Rows.Count];
			for (int i = 0; i < users.Length; i++)
			{
				DataRow row = t.Rows[i];
				User u = users[i] = new User();
				u.id = conn.DataToInt(row[0], 0);
				u.login = conn.DataToString(row[1]);
				u.firstname = conn.DataToString(row[2]);
				u.lastname = conn.DataToString(row[3]);
				u.email = conn.DataToString(row[4]);
				u.administrator = conn.DataToBool(row[5], false);
			}
			return users;
		}
		#endregion

		#region Changes
		/// <summary>
		/// Stores a new user or the changes of an existing one.
		/// </summary>
		public void Update()
		{
			if (login == null || login.Trim().Length == 0)
				throw new CoreException("A user needs a login.");
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, id == 0
					? "INSERT INTO Users (Login, FirstName, LastName, Email, Administrator) VALUES ({login}, {first}, {last}, {email}, {admin})"
					: "UPDATE Users SET Login={login}, FirstName={first}, LastName={last}, Email={email}, Administrator={admin} WHERE ID={id}");
				q.AddParam("login", login.Trim());
				q.AddParam("first", firstname);
				q.AddParam("last", lastname);
				q.AddParam("email", email);
				q.AddParam("admin", administrator);
				q.AddParam("id", id);
				try
				{
					conn.ExecQuery(q);
				}
				catch (DbException e)
				{
					throw new CoreException(e.Message);
				}
				if (id == 0)
					id = conn.DataToInt(conn.SelectQuery(new Query(conn, "SELECT LAST_INSERT_ID()")).Rows[0][0], 0);
			}
		}

		/// <summary>
		/// Deletes the user with its group memberships and access control entries.
		/// </summary>
		public void Delete()
		{
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, "DELETE FROM UserGroupMembers WHERE UserID={id}; DELETE FROM AccessControl WHERE UserID={id}; DELETE FROM Users WHERE ID={id}");
				q.AddParam("id", id);
				conn.ExecQuery(q);
			}
		}

		/// <summary>
		/// Sets the password; an empty or null one removes it, so that the user cannot sign in.
		/// </summary>
		public void SetPassword(string password)
		{
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, "UPDATE Users SET Password=SHA2({password}, 256) WHERE ID={id}");
				q.AddParam("password", password == "" ? null : password);
				q.AddParam("id", id);
				conn.ExecQuery(q);
			}
		}
		#endregion
	}
}
