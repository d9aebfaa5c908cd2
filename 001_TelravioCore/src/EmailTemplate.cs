using System;
using System.Data;

namespace Telravio.Core
{
	/// <summary>
	/// Email texts stored in the table EmailTemplates.
	/// </summary>
	public class EmailTemplate
	{
		/// <summary>
		/// Fills the named template's subject and body with args ({0}, {1}, ...).
		/// </summary>
		public static void GetEmail(string name, out string from, out string subject, out string body, params object[] args)
		{
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, "SELECT Sender, Subject, Body FROM EmailTemplates WHERE Name={name}");
				q.AddParam("name", name);
				DataTable t = conn.SelectQuery(q);
				if (t.Rows.Count == 0)
					throw new CoreException("No email template " + name);
				from = conn.DataToString(t.Rows[0][0]);
				subject = String.Format(conn.DataToString(t.Rows[0][1]), args);
				body = String.Format(conn.DataToString(t.Rows[0][2]), args);
			}
		}
	}
}
