/*
 * Builds a search condition that matches a keyword against stored field values, either as the
 * whole value or as a substring, and emits it as SQL, as a Lucene query fragment or as XML. The
 * comparefullvalue flag chooses both the SQL pattern and the search engine: true keeps the
 * Database engine and false switches to Lucene. The XML constructor and ToXml use the same text
 * and comparefullvalue attributes and the field as first child, so a written condition can be read
 * back.
 */
namespace Telravio.Core {
    using System.Xml;

    public class ExactTextCondition : TextCondition {
        /// <summary>
        /// Defaults to true, which matches the Database engine set by the parameterless
        /// constructor.
        /// </summary>
        private bool comparefullvalue = true;

        public ExactTextCondition()
            => searchengine = Telravio.Core.SearchEngine.Database;

        public ExactTextCondition(XmlNode node) : this() {
            field = new SearchField(node.FirstChild);
            keyword = node.Attributes["text"].Value;

            // Without this attribute, the defaults from the parameterless constructor stay:
            // full-value comparison on the Database engine.
            XmlAttribute cfv = node.Attributes["comparefullvalue"];
            if (cfv != null) {
                comparefullvalue = (cfv.Value == "yes");
                searchengine = comparefullvalue ? Telravio.Core.SearchEngine.Database : Telravio.Core.SearchEngine.Lucene;
            }
        }

        public ExactTextCondition(bool comparefullvalue) : this() {
            this.comparefullvalue = comparefullvalue;
            searchengine = comparefullvalue ? Telravio.Core.SearchEngine.Database : Telravio.Core.SearchEngine.Lucene;
        }

        /// <summary>
        /// Rejects only null or empty, unlike the base check, which may ask the database.
        /// </summary>
        protected override bool IsValidKeyword(string s) => (s != null && s.Length > 0);

        internal override string WhereCondition() {
            using (DBConnection db = DBConnector.GetConnection(false)) {
                // Without % wildcards, LIKE must match the entire stored value. The other branch
                // wraps the keyword in % so that any value containing it matches.
                if (comparefullvalue) return string.Format("(FieldData.FieldValue LIKE {1}'{0}')", db.LikeEncode(keyword), db.UnicodeStringPrefix());
                else return string.Format("(FieldData.FieldValue LIKE {1}'%{0}%')", db.LikeEncode(keyword), db.UnicodeStringPrefix());
            }
        }

        internal override string GetLuceneCondition(Collection coll) {
            SignedKeyword k = GetSignedKeyword(keyword, false);
            // Unlike the base class, the term is not parenthesized, so "-Red" yields "-{0}:red",
            // with {0} left for the field names.
            return InsertFieldNamesInLuceneCondition(coll, string.Format("{1}{{0}}:{0}", k.keyword, k.sign));
        }

        internal override XmlElement ToXml(XmlDocument doc) {
            // exact="yes" marks this element apart from a plain TextCondition's text element,
            // though the XML constructor here does not read it.
            XmlElement el1 = doc.CreateElement("text");
            XmlAttribute att = doc.CreateAttribute("text");
            att.Value = keyword;
            el1.Attributes.Append(att);
            att = doc.CreateAttribute("exact");
            att.Value = "yes";
            el1.Attributes.Append(att);
            att = doc.CreateAttribute("comparefullvalue");
            att.Value = comparefullvalue ? "yes" : "no";
            el1.Attributes.Append(att);
            el1.AppendChild(field.ToXml(doc));
            return el1;
        }

        public override string ToString()
            => string.Format("ExactTextCondition (text='{0}' full={1})", keyword, comparefullvalue);
    }
}
