using System;
using System.Data;
using System.Security.Principal;
using System.Threading;

namespace Telravio.Core
{
	/// <summary>
	/// A user account.
	/// </summary>
	public class User
	{
		int id;

		public int ID
		{
			get { return id; }
		}

		/// <summary>
		/// The user signed in to this request or thread, or null when nobody is.
		/// </summary>
		public static User CurrentUser()
		{
			IPrincipal p = System.Web.HttpContext.Current != null ? System.Web.HttpContext.Current.User : Thread.CurrentPrincipal;
			if (p == null || !p.Identity.IsAuthenticated) return null;
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, "SELECT ID FROM Users WHERE Login={login}");
				q.AddParam("login", p.Identity.Name);
				int[] ids = conn.TableToArray(conn.SelectQuery(q));
				if (ids == null) return null;
				User u = new User();
				u.id = ids[0];
				return u;
			}
		}
	}
}
