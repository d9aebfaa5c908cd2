using System;
using System.Collections;
using System.Linq;
using System.Xml;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Telravio.Core.Util;

namespace Telravio.Core
{
	public enum SearchEngine
	{
		Database,
		Lucene
	}

	/// <summary>
	/// The field a condition looks in; no name means all keyword-searchable fields.
	/// </summary>
	public class SearchField
	{
		string name;

		public SearchField(string name)
		{
			this.name = name;
		}

		public SearchField(XmlNode node)
		{
			XmlAttribute a = node == null ? null : node.Attributes["name"];
			if (a != null) name = a.Value;
		}

		public string Name
		{
			get { return name; }
		}

		internal XmlElement ToXml(XmlDocument doc)
		{
			XmlElement el = doc.CreateElement("field");
			if (name != null) el.SetAttribute("name", name);
			return el;
		}
	}

	/// <summary>
	/// A condition of a search, run as a SQL where-clause or as a Lucene query.
	/// </summary>
	public abstract class SearchCondition
	{
		protected SearchField field = new SearchField((string)null);
		protected SearchEngine searchengine;

		protected SearchCondition()
		{
			searchengine = Configuration.Instance.ContainsKey("search.method") && Configuration.Instance.GetString("search.method") == "lucene" ? SearchEngine.Lucene : SearchEngine.Database;
		}

		public SearchField Field
		{
			get { return field; }
			set { field = value; }
		}

		internal abstract string WhereCondition();

		internal abstract string GetLuceneCondition(Collection coll);

		internal abstract XmlElement ToXml(XmlDocument doc);

		/// <summary>
		/// True when the where-clause is on the Images table rather than on FieldData.
		/// </summary>
		internal virtual bool SearchOnImageTable()
		{
			return false;
		}

		/// <summary>
		/// Puts the index field name in place of {0}: the lower-case field name, or "_all" for all
		/// fields.
		/// </summary>
		internal string InsertFieldNamesInLuceneCondition(Collection coll, string condition)
		{
			return string.Format(condition, field.Name == null ? "_all" : field.Name.ToLower());
		}

		#region Search and saved searches
		/// <summary>
		/// Returns the IDs of the collection's images that meet all conditions, in ascending order;
		/// with no conditions, all its images. Lucene conditions run together as one query on the
		/// collection's live index, the others as SQL.
		/// </summary>
		public static int[] Search(Collection coll, SearchCondition[] conditions)
		{
			int[] result = null;
			ArrayList lucene = new ArrayList();
			using (DBConnection conn = DBConnector.GetConnection())
			{
				foreach (SearchCondition c in conditions)
				{
					if (c.searchengine == SearchEngine.Lucene)
					{
						lucene.Add(c);
						continue;
					}
					// Without a field name, only keyword-searchable fields are searched, as in the index.
					Query q = new Query(conn, c.SearchOnImageTable() ?
						"SELECT ID FROM Images WHERE CollectionID={coll} AND ({@where})" :
						"SELECT DISTINCT FieldData.ImageID FROM FieldData JOIN FieldDefinitions ON FieldData.FieldID=FieldDefinitions.ID " +
						"WHERE FieldData.CollectionID={coll} AND (FieldDefinitions.Name={field} OR {field} IS NULL AND FieldDefinitions.KeywordSearchable=1) AND ({@where})");
					q.AddParam("coll", coll.ID);
					q.AddParam("field", c.field.Name);
					q.AddParam("@where", c.WhereCondition());
					result = Intersect(result, conn.TableToArray(conn.SelectQuery(q)));
				}
				if (lucene.Count > 0) result = Intersect(result, SearchIndex(coll, lucene));
				if (result == null)
				{
					Query q = new Query(conn, "SELECT ID FROM Images WHERE CollectionID={coll} ORDER BY ID");
					q.AddParam("coll", coll.ID);
					result = conn.TableToArray(conn.SelectQuery(q)) ?? new int[0];
				}
			}
			return result;
		}

		private static int[] Intersect(int[] result, int[] ids)
		{
			if (ids == null) ids = new int[0];
			if (result != null) return IntegerListTools.Intersect(result, ids);
			Array.Sort(ids);
			return ids;
		}

		private static int[] SearchIndex(Collection coll, ArrayList conditions)
		{
			BooleanQuery query = new BooleanQuery();
			query.Add(new TermQuery(new Term("_coll", FullTextIndex.Number.ToIndex(coll.ID))), Occur.MUST);
			QueryParser parser = new QueryParser(LuceneVersion.LUCENE_48, "_all", new StandardAnalyzer(LuceneVersion.LUCENE_48));
			foreach (SearchCondition c in conditions)
			{
				string s = c.GetLuceneCondition(coll);
				if (s == null) continue;
				Lucene.Net.Search.Query q = parser.Parse(s);
				BooleanQuery b = q as BooleanQuery;
				// Negative clauses alone match nothing, so they join the query beside _coll.
				if (b != null && b.Clauses.All(x => x.IsProhibited)) foreach (BooleanClause x in b.Clauses) query.Add(x);
				else query.Add(q, Occur.MUST);
			}
			IndexReader reader = new FullTextIndex(coll).GetIndexReader();
			if (reader == null) throw new CoreException("The full-text index of collection " + coll.ID + " cannot be opened");
			using (reader)
			{
				IndexSearcher searcher = new IndexSearcher(reader);
				ScoreDoc[] hits = searcher.Search(query, Math.Max(1, reader.MaxDoc)).ScoreDocs;
				int[] ids = new int[hits.Length];
				for (int i = 0; i < hits.Length; i++)
				{
					string id = searcher.Doc(hits[i].Doc).Get("_id");
					ids[i] = int.Parse(id.Substring(id.IndexOf(':') + 1));
				}
				return ids;
			}
		}

		/// <summary>
		/// Writes the conditions as the children of a search element.
		/// </summary>
		public static XmlDocument ToXml(SearchCondition[] conditions)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("search");
			doc.AppendChild(root);
			foreach (SearchCondition c in conditions) root.AppendChild(c.ToXml(doc));
			return doc;
		}

		/// <summary>
		/// Reads conditions written by ToXml; an unknown element is a CoreException.
		/// </summary>
		public static SearchCondition[] FromXml(XmlDocument doc)
		{
			ArrayList a = new ArrayList();
			foreach (XmlElement e in doc.DocumentElement.SelectNodes("*"))
			{
				if (e.Name == "text" && e.GetAttribute("exact") == "yes") a.Add(new ExactTextCondition(e));
				else if (e.Name == "text") a.Add(new TextCondition(e));
				else if (e.Name == "owner") a.Add(new OwnerCondition(e));
				else throw new CoreException("Unknown search condition " + e.Name);
			}
			return (SearchCondition[])a.ToArray(typeof(SearchCondition));
		}
		#endregion
	}
}
