using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using Telravio.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telravio.Tests
{
	/// <summary>
	/// Makes test data in the database through the core's own Query.
	/// </summary>
	static class TestData
	{
		/// <summary>
		/// Runs SQL whose values are {p0}, {p1}...; returns the first column of the first row, if any.
		/// </summary>
		public static object Sql(string sql, params object[] values)
		{
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, sql);
				for (int i = 0; i < values.Length; i++) q.AddParam("p" + i, values[i]);
				System.Data.DataTable t = conn.SelectQuery(q);
				return t.Rows.Count > 0 && t.Columns.Count > 0 ? t.Rows[0][0] : null;
			}
		}

		/// <summary>
		/// A collection in a new temporary folder, with the fields Title (Dublin Core name "Title"),
		/// Creator (element "creator"), Date (a date field) and Notes (not keyword-searchable).
		/// Type 1 (remote) keeps the running site's index upkeep away from it; RebuildIndex and
		/// UpdateIndex still index it.
		/// </summary>
		public static Collection NewCollection(bool withpath = true)
		{
			SignIn("admin");
			int id = Convert.ToInt32(Sql("SELECT COALESCE(MAX(ID),0)+1 FROM Collections"));
			string path = withpath ? Path.Combine(Path.GetTempPath(), "telravio-test-" + Guid.NewGuid().ToString("N")) : "";
			if (withpath) Directory.CreateDirectory(path);
			Sql("INSERT INTO Collections (ID,Title,Type,ResourcePath) VALUES ({p0},'Test',1,{p1})", id, path);
			Sql("INSERT INTO FieldDefinitions (CollectionID,Name,Type,DCName,DCElement,KeywordSearchable) VALUES " +
				"({p0},'Title',0,'Title','title',1),({p0},'Creator',0,NULL,'creator',1),({p0},'Date',1,NULL,NULL,1),({p0},'Notes',0,NULL,NULL,0)", id);
			return Collection.GetByID(id);
		}

		/// <summary>
		/// Adds an image owned by userid with one value a field, given as name and value pairs.
		/// </summary>
		public static void AddImage(Collection c, int imageid, int userid, DateTime modified, params string[] fieldvalues)
		{
			Sql("INSERT INTO Images (ID,CollectionID,UserID,Created,Modified) VALUES ({p0},{p1},{p2},{p3},{p3})", imageid, c.ID, userid, modified);
			for (int i = 0; i < fieldvalues.Length; i += 2)
				Sql("INSERT INTO FieldData (ImageID,CollectionID,FieldID,FieldValue) SELECT {p0},{p1},ID,{p3} FROM FieldDefinitions WHERE CollectionID={p1} AND Name={p2}",
					imageid, c.ID, fieldvalues[i], fieldvalues[i + 1]);
		}

		public static void SignIn(string login)
		{
			Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(login), new string[0]);
		}
	}
}
