using System;
using System.Xml;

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
	}
}
