/*
 * Uses the core library from the command line, signed in as admin. It takes a collection by ID or
 * builds a demo one, rebuilds the collection's full-text index and prints the five most frequent
 * terms. It then runs a text, an exact-text and an owner search one at a time. Next it runs all
 * three together after a round trip through saved-search XML. Finally it maps sample CSV column
 * names onto the collection's fields.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using Telravio.Core;

namespace Telravio.Example
{
	/// <summary>
	/// Uses the core library on the database: Example.exe [collection ID]; without an ID it makes a
	/// small demo collection in a temporary folder.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// The admin principal is set on the thread before any core call, as the tests' SignIn
			// does.
			Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("admin"), new string[0]);
			Collection coll = Collection.GetByID(args.Length > 0 ? int.Parse(args[0]) : Demo());
			FullTextIndex index = new FullTextIndex(coll);
			index.RebuildIndex();
			FullTextIndex.TermInfo[] terms = index.GetHighFrequencyTerms(5);
			foreach (FullTextIndex.TermInfo t in terms) Console.WriteLine("Term {0}: {1} images", t.Term, t.Frequency);

			// The most frequent term is the keyword of the searches.
			TextCondition text = new TextCondition();
			text.Keyword = terms[terms.Length - 1].Term;
			ExactTextCondition exact = new ExactTextCondition(false);
			exact.Keyword = text.Keyword;
			OwnerCondition owner = new OwnerCondition();
			owner.FindPublic = owner.FindOwn = true;
			SearchCondition[] conditions = { text, exact, owner };
			foreach (SearchCondition c in conditions) Show(c.ToString(), SearchCondition.Search(coll, new SearchCondition[] { c }));
			XmlDocument doc = new XmlDocument();
			// Serializing the conditions and loading them back shows that the saved form finds the
			// same images as the live conditions.
			doc.LoadXml(SearchCondition.ToXml(conditions).OuterXml);
			Show(doc.OuterXml, SearchCondition.Search(coll, SearchCondition.FromXml(doc)));

			FieldMapping map = new FieldMapping("title,Creator,Titel,Subject".Split(','), coll.GetFields());
			// The ?? operator prints (none) for a column that GetMapping leaves unmapped.
			foreach (string s in map.SourceFields) Console.WriteLine("CSV column {0} -> field {1}", s, map.GetMapping(s) ?? "(none)");
		}

		static void Show(string search, int[] ids)
		{
			Console.WriteLine("{0}: images {1}", search, string.Join(",", ids));
		}

		/// <summary>
		/// Type 1 keeps the site's background index upkeep away from the demo collection.
		/// </summary>
		static int Demo()
		{
			using (DBConnection conn = DBConnector.GetConnection())
			{
				// The new ID is one above the highest collection ID, or 1 when the table is empty.
				int id = conn.TableToArray(conn.SelectQuery(new Query(conn, "SELECT COALESCE(MAX(ID),0)+1 FROM Collections")))[0];
				// One batch inserts the collection and two fields (Creator has no Dublin Core
				// name). It adds three images owned by users 1, 0 and 2. It also inserts their
				// values, joined to the new fields by field name.
				Query q = new Query(conn, @"INSERT INTO Collections (ID,Title,Type,ResourcePath) VALUES ({id},'Example',1,{path});
INSERT INTO FieldDefinitions (CollectionID,Name,DCName) VALUES ({id},'Title','Title'),({id},'Creator',NULL);
INSERT INTO Images (ID,CollectionID,UserID,Modified) VALUES (1,{id},1,NOW()),(2,{id},0,NOW()),(3,{id},2,NOW());
INSERT INTO FieldData (ImageID,CollectionID,FieldID,FieldValue) SELECT v.i,{id},f.ID,v.t FROM FieldDefinitions f JOIN
(SELECT 1 i,'Title' n,'Red apple' t UNION SELECT 1,'Creator','Smith' UNION SELECT 2,'Title','Green apple' UNION SELECT 3,'Title','Red car') v
ON f.Name=v.n WHERE f.CollectionID={id}");
				q.AddParam("id", id);
				// The resource path is a new temporary folder named after the ID, for example
				// telravio-example-7 for ID 7.
				q.AddParam("path", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telravio-example-" + id)).FullName);
				conn.ExecQuery(q);
				return id;
			}
		}
	}
}
