using System;
using System.Collections;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Telravio.Core
{
	/// <summary>
	/// SQL text with named values: {name} becomes a parameter, {@name} is pasted as SQL text.
	/// A leading "SELECT TOP n" becomes MariaDB's LIMIT n.
	/// </summary>
	public class Query
	{
		DBConnection conn;
		string sql;
		Hashtable values = new Hashtable();

		public Query(DBConnection conn, string sql)
		{
			this.conn = conn;
			this.sql = sql;
		}

		public void AddParam(string name, object value)
		{
			values[name] = value;
		}

		internal MySqlCommand GetCommand()
		{
			MySqlCommand cmd = conn.CreateCommand();
			string text = sql;
			Match top = Regex.Match(text, @"^\s*SELECT\s+TOP\s+(\S+)", RegexOptions.IgnoreCase);
			if (top.Success) text = "SELECT" + text.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
			cmd.CommandText = Regex.Replace(text, @"\{(@?)(\w+)\}", delegate(Match m)
			{
				string name = m.Groups[1].Value + m.Groups[2].Value;
				if (!values.ContainsKey(name)) throw new CoreException("Missing query value " + name);
				if (m.Groups[1].Length > 0) return Convert.ToString(values[name]);
				if (!cmd.Parameters.Contains("@" + name)) cmd.Parameters.AddWithValue("@" + name, values[name] ?? DBNull.Value);
				return "@" + name;
			});
			return cmd;
		}
	}
}
