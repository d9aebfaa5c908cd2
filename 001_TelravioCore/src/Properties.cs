/*
 * Holds only a collection ID. Keys, Get and Set each open their own connection and query the
 * Properties table, so nothing is cached and every read sees the stored value at that moment.
 */
using System;
using System.Collections;
using System.Data;

namespace Telravio.Core
{
	/// <summary>
	/// A collection's named values, kept in the Properties table.
	/// </summary>
	public class Properties
	{
		int collid;

		private Properties(int collid)
		{
			this.collid = collid;
		}

		/// <summary>
		/// Only the collection's ID is kept, so a null collection throws here.
		/// </summary>
		public static Properties GetProperties(Collection coll)
		{
			return new Properties(coll.ID);
		}

		public string[] Keys
		{
			get
			{
				using (DBConnection conn = DBConnector.GetConnection())
				{
					Query q = new Query(conn, "SELECT PropertyKey FROM Properties WHERE CollectionID={coll}");
					q.AddParam("coll", collid);
					DataTable t = conn.SelectQuery(q);
					string[] keys = new string[t.Rows.Count];
					for (int i = 0; i < keys.Length; i++) keys[i] = conn.DataToString(t.Rows[i][0]);
					return keys;
				}
			}
		}

		public string Get(string key, string def)
		{
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, "SELECT PropertyValue FROM Properties WHERE CollectionID={coll} AND PropertyKey={key}");
				q.AddParam("coll", collid);
				q.AddParam("key", key);
				DataTable t = conn.SelectQuery(q);
				// def is returned only when no row exists; a row whose value is NULL yields null
				// rather than def.
				return t.Rows.Count == 0 ? def : conn.DataToString(t.Rows[0][0]);
			}
		}

		public void Set(string key, string val)
		{
			using (DBConnection conn = DBConnector.GetConnection())
			{
				// REPLACE deletes any row clashing on a unique key before inserting. If
				// CollectionID and PropertyKey form such a key, setting a key again overwrites its
				// value.
				Query q = new Query(conn, "REPLACE INTO Properties (CollectionID,PropertyKey,PropertyValue) VALUES ({coll},{key},{val})");
				q.AddParam("coll", collid);
				q.AddParam("key", key);
				q.AddParam("val", val);
				conn.ExecQuery(q);
			}
		}
	}
}
