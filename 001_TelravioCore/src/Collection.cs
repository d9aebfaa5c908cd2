using System;
using System.Data;

namespace Telravio.Core
{
	public enum CollectionType
	{
		Local,
		Remote
	}

	/// <summary>
	/// Marks a collection whose images live elsewhere; it has no local full-text index.
	/// </summary>
	public interface IRemoteCollection
	{
	}

	/// <summary>
	/// A collection of images, as stored in the Collections table.
	/// </summary>
	public class Collection
	{
		int id;
		CollectionType type;
		string resourcepath;

		public int ID
		{
			get { return id; }
		}

		public CollectionType Type
		{
			get { return type; }
		}

		/// <summary>
		/// The folder of the collection's files, where its full-text index lives; "" when unset.
		/// </summary>
		public string PhysicalResourcePathRoot
		{
			get { return resourcepath; }
		}

		public static Collection GetByID(int id)
		{
			return GetByID(true, id);
		}

		/// <summary>
		/// With checkuser, a collection is only returned to a signed-in user; background tasks,
		/// which run for nobody, pass false.
		/// </summary>
		public static Collection GetByID(bool checkuser, int id)
		{
			if (checkuser && User.CurrentUser() == null) return null;
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, "SELECT Type,ResourcePath FROM Collections WHERE ID={id}");
				q.AddParam("id", id);
				DataTable t = conn.SelectQuery(q);
				if (t.Rows.Count == 0) return null;
				Collection c = new Collection();
				c.id = id;
				c.type = (CollectionType)conn.DataToInt(t.Rows[0]["Type"], 0);
				c.resourcepath = conn.DataToString(t.Rows[0]["ResourcePath"]) ?? "";
				return c;
			}
		}

		public static int[] GetCollectionIDs()
		{
			using (DBConnection conn = DBConnector.GetConnection())
				return conn.TableToArray(conn.SelectQuery(new Query(conn, "SELECT ID FROM Collections ORDER BY ID"))) ?? new int[0];
		}

		public Field[] GetFields()
		{
			using (DBConnection conn = DBConnector.GetConnection())
			{
				Query q = new Query(conn, "SELECT Name,Type,DCName,DCElement FROM FieldDefinitions WHERE CollectionID={id} ORDER BY ID");
				q.AddParam("id", id);
				DataTable t = conn.SelectQuery(q);
				Field[] fields = new Field[t.Rows.Count];
				for (int i = 0; i < fields.Length; i++)
				{
					DataRow r = t.Rows[i];
					fields[i] = new Field(conn.DataToString(r["Name"]), (FieldType)conn.DataToInt(r["Type"], 0), conn.DataToString(r["DCName"]), conn.DataToString(r["DCElement"]));
				}
				return fields;
			}
		}
	}
}
