/*
 * Filters search results by owner, using three separate flags: public items (owner ID 0, or NULL
 * in SQL), items of the current user, and items of other users. The flags are read from and
 * written to an "owner" XML element with yes/no attributes. Each of the eight flag combinations
 * becomes either an SQL WHERE fragment on UserID or a Lucene clause on the _owner field, both
 * built around the current user's ID.
 */
using System;
using System.Xml;

namespace Telravio.Core
{
	public class OwnerCondition : SearchCondition
	{
		private bool findpublic = false;
		private bool findown = false;
		private bool findothers = false;

		public OwnerCondition () : base ()
		{
		}

		public OwnerCondition (XmlNode node) : this ()
		{
			// Any attribute other than public, own or others throws. A value other than "yes"
			// counts as false, and a missing attribute keeps its default of false.
			foreach (XmlAttribute a in node.Attributes) {
				switch (a.Name) {
				case "public":
					findpublic = (a.Value == "yes");
					break;
				case "own":
					findown = (a.Value == "yes");
					break;
				case "others":
					findothers = (a.Value == "yes");
					break;
				default:
					throw new CoreException ("Invalid attribute");
				}
			}
		}

		public bool FindPublic {
			get { return findpublic; }
			set { findpublic = value; }
		}

		public bool FindOwn {
			get { return findown; }
			set { findown = value; }
		}

		public bool FindOthers {
			get { return findothers; }
			set { findothers = value; }
		}
		
		internal override bool SearchOnImageTable ()
		{
			return true;
		}
		
		internal override string WhereCondition ()
		{
			User u = User.CurrentUser ();
			
			if (findpublic) {
				if (findown) {
					if (findothers) {
						return "1=1";
					} else {
						// Public and own without others: rows with no owner or owner 0, plus rows
						// of the current user (for example ID 7 gives "UserID=7").
						return String.Format ("UserID IS NULL OR UserID=0 OR UserID={0}", u.ID);
					}
				} else {
					if (findothers) {
						return String.Format ("UserID IS NULL OR UserID<>{0}",  u.ID);
					} else {
						return "UserID IS NULL OR UserID=0";
					}
				}
			} else {
				if (findown) {
					if (findothers) {
						// Own and others without public: any non-zero owner. Under SQL comparison
						// rules, NULL owners fail "<>0" and are left out.
						return "UserID<>0";
					} else {
						return String.Format ("UserID={0}", u.ID);
					}
				} else {
					if (findothers) {
						return String.Format ("UserID<>0 AND UserID<>{0}", u.ID);
					} else {
						// With all flags false, this condition is never true, so no rows match.
						return "0=1";
					}
				}
			}
		}

		internal override string GetLuceneCondition (Collection coll)
		{
			User u = User.CurrentUser ();
			
			if (findpublic) {
				if (findown) {
					if (findothers) {
						return null;
					} else {
						return String.Format ("_owner:({0} OR {1})", FullTextIndex.Number.ToIndex (0), FullTextIndex.Number.ToIndex (u.ID));
					}
				} else {
					if (findothers) {
						// Public and others: the leading "-" makes Lucene exclude only documents
						// owned by the current user.
						return String.Format ("-_owner:{0}", FullTextIndex.Number.ToIndex (u.ID));
					} else {
						return String.Format ("_owner:{0}", FullTextIndex.Number.ToIndex (0));
					}
				}
			} else {
				if (findown) {
					if (findothers) {
						return String.Format ("-_owner:{0}", FullTextIndex.Number.ToIndex (0));
					} else {
						return String.Format ("_owner:{0}", FullTextIndex.Number.ToIndex (u.ID));
					}
				} else {
					if (findothers) {
						return String.Format ("-_owner:{0} AND -_owner:{1}", FullTextIndex.Number.ToIndex (0), FullTextIndex.Number.ToIndex (u.ID));
					} else {
						return String.Format ("_owner:{0}", FullTextIndex.Number.ToIndex (-1)); // Find nothing
					}
				}
			}
		}

		internal override XmlElement ToXml (XmlDocument doc)
		{
			// All three attributes are always written, so the XML constructor restores exactly
			// these flags.
			XmlElement elem = doc.CreateElement ("owner");
			XmlAttribute attr = doc.CreateAttribute ("public");
			attr.Value = findpublic ? "yes" : "no";
			elem.Attributes.Append (attr);
			attr = doc.CreateAttribute ("own");
			attr.Value = findown ? "yes" : "no";
			elem.Attributes.Append (attr);
			attr = doc.CreateAttribute ("others");
			attr.Value = findothers ? "yes" : "no";
			elem.Attributes.Append (attr);
			return elem;
		}

		public override string ToString ()
		{
			return String.Format ("OwnerCondition (public={0} own={1} others={2})", findpublic, findown, findothers);
		}
	}
}
