using System;
using System.Data;
using System.Text;
using MySqlConnector;

namespace Telravio.Core
{
	/// <summary>
	/// Hands out connections to the MariaDB database named by the setting "database.connection".
	/// </summary>
	public class DBConnector
	{
		/// <summary>
		/// Gets an open connection.
		/// </summary>
		public static DBConnection GetConnection()
		{
			return GetConnection(true);
		}

		/// <summary>
		/// Gets a connection; an unopened one only serves the SQL helper methods.
		/// </summary>
		public static DBConnection GetConnection(bool open)
		{
			return new DBConnection(Configuration.Instance.GetString("database.connection"), open);
		}
	}

	/// <summary>
	/// A database connection with the helpers that turn values and keywords into SQL.
	/// </summary>
	public class DBConnection : IDisposable
	{
		MySqlConnection connection;

		internal DBConnection(string connectionstring, bool open)
		{
			connection = new MySqlConnection(connectionstring);
			if (open) connection.Open();
		}

		public void Dispose()
		{
			connection.Dispose();
		}

		internal MySqlCommand CreateCommand()
		{
			return connection.CreateCommand();
		}

		#region SQL text helpers
		/// <summary>
		/// Escapes a value for use inside a quoted LIKE pattern.
		/// </summary>
		public string LikeEncode(string s)
		{
			return s.Replace("\\", "\\\\\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("'", "''");
		}

		public string UnicodeStringPrefix()
		{
			return "N";
		}

		/// <summary>
		/// A keyword needs at least one letter or digit to match anything.
		/// </summary>
		public bool IsValidKeyword(string s)
		{
			if (s != null) foreach (char c in s) if (char.IsLetterOrDigit(c)) return true;
			return false;
		}

		/// <summary>
		/// Every word of the keyword must appear in the column; a word with a leading '-' must not.
		/// </summary>
		public string TextComparison(string column, string keyword)
		{
			StringBuilder sql = new StringBuilder();
			foreach (string word in keyword.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
			{
				string w = word.TrimStart('+', '-');
				if (w.Length == 0) continue;
				if (sql.Length > 0) sql.Append(" AND ");
				sql.AppendFormat("{0} {1}LIKE {2}'%{3}%'", column, word[0] == '-' ? "NOT " : "", UnicodeStringPrefix(), LikeEncode(w));
			}
			return sql.Length == 0 ? "0=1" : "(" + sql + ")";
		}
		#endregion

		#region Data conversion
		public int DataToInt(object o, int def)
		{
			return o == null || o is DBNull ? def : Convert.ToInt32(o);
		}

		public string DataToString(object o)
		{
			return o == null || o is DBNull ? null : o.ToString();
		}

		public bool DataToBool(object o, bool def)
		{
			return o == null || o is DBNull ? def : Convert.ToBoolean(o);
		}

		public DateTime DataToDateTime(object o, DateTime def)
		{
			return o == null || o is DBNull ? def : Convert.ToDateTime(o);
		}
		#endregion

		#region Queries
		public DataTable SelectQuery(Query query)
		{
			DataTable table = new DataTable();
			using (MySqlCommand cmd = query.GetCommand())
			using (MySqlDataReader reader = cmd.ExecuteReader())
				table.Load(reader);
			return table;
		}

		/// <summary>
		/// Runs a statement that returns no rows; returns the number of rows affected.
		/// </summary>
		public int ExecQuery(Query query)
		{
			using (MySqlCommand cmd = query.GetCommand())
				return cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Returns the first column as integers, or null when there are no rows.
		/// </summary>
		public int[] TableToArray(DataTable table)
		{
			if (table.Rows.Count == 0) return null;
			int[] a = new int[table.Rows.Count];
			for (int i = 0; i < a.Length; i++) a[i] = DataToInt(table.Rows[i][0], 0);
			return a;
		}
		#endregion
	}
}
