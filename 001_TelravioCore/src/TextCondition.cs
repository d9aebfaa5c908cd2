/*
 * Represents a keyword search against field values and turns it into a SQL WHERE fragment, a
 * Lucene query fragment or XML. The search.method configuration value decides both how keywords
 * are validated and how user input is split into terms: "lucene" selects the Lucene rules, and
 * anything else selects the database rules. Subclasses share GetSignedKeyword, which takes a
 * leading + or - sign off a keyword before Lucene syntax is built.
 */
namespace Telravio.Core {
    using System;
    using System.Collections;
    using System.Text.RegularExpressions;
    using System.Xml;

    public class TextCondition : SearchCondition {
        /// <summary>
        /// Assigned directly by the XML constructor; only the Keyword setter runs IsValidKeyword on
        /// it.
        /// </summary>
        protected string keyword;

        public TextCondition() {}

        public TextCondition(XmlNode node) : this() {
            field = new SearchField(node.FirstChild);
            keyword = node.Attributes["text"].Value;
        }

        public string Keyword {
            get { return keyword; }
            set {
                if (IsValidKeyword(value)) keyword = value;
                else throw new CoreException("Invalid keyword");
            }
        }

        /// <summary>
        /// Null or empty is always rejected. In Lucene mode any other string passes, and otherwise
        /// the database connection decides.
        /// </summary>
        protected virtual bool IsValidKeyword(string s) {
            if (s == null || s.Length == 0) return false;
            else if (Configuration.Instance.ContainsKey("search.method") && Configuration.Instance.GetString("search.method") == "lucene") return true;
            else using (DBConnection db = DBConnector.GetConnection(false)) return db.IsValidKeyword(s);
        }

        internal override string WhereCondition() {
            using (DBConnection db = DBConnector.GetConnection(false)) {
                return db.TextComparison("FieldData.FieldValue", keyword);
            }
        }

        /// <summary>
        /// Holds a keyword split into its Lucene sign and the lowercased remainder.
        /// </summary>
        protected struct SignedKeyword {
            public char sign;
            public string keyword;
        }

        /// <summary>
        /// Expects a non-empty keyword. It lowercases the keyword and takes a leading + or - as the
        /// sign, defaulting to +, so "-Cat" gives sign '-' and "cat". With quote set, the rest is
        /// wrapped in double quotes unless it already starts and ends with one.
        /// </summary>
        protected SignedKeyword GetSignedKeyword(string keyword, bool quote) {
            string k = keyword.ToLower();
            char s;
            switch (k[0]) {
                case '+':
                case '-':
                    s = k[0];
                    k = k.Substring(1);
                    break;
                default:
                    s = '+';
                    break;
            }
            if (quote) if (k[0] != '"' || k[k.Length - 1] != '"') k = "\"" + k + "\"";
            SignedKeyword item;
            item.keyword = k;
            item.sign = s;
            return item;
        }

        internal override string GetLuceneCondition(Collection coll) {
            SignedKeyword k = GetSignedKeyword(keyword, false);
            // For "Foo bar" this produces "+{0}:(foo bar)". The literal {0} is left for
            // InsertFieldNamesInLuceneCondition, and the parentheses apply the field to every
            // word.
            return InsertFieldNamesInLuceneCondition(coll, string.Format("{1}{{0}}:({0})", k.keyword, k.sign));
        }

        internal override XmlElement ToXml(XmlDocument doc) {
            XmlElement el1 = doc.CreateElement("text");
            XmlAttribute att = doc.CreateAttribute("text");
            att.Value = keyword;
            el1.Attributes.Append(att);
            el1.AppendChild(field.ToXml(doc));
            return el1;
        }

        public override string ToString()
            => string.Format("TextCondition (text='{0}')", keyword);


        /// <summary>
        /// Quoted phrases, with an optional +/- prefix, are pulled out whole and listed first, and
        /// then the rest is split on whitespace. For example, cat +"big dog" yields +"big dog" and
        /// then cat.
        /// </summary>
        internal static string[] SplitTermsLucene(string terms) {
            if (terms == null) return null;

            ArrayList a = new ArrayList();

            Regex r = new Regex("[+-]?\"[^\"]*\"");
            string x = r.Replace(terms, (new QuotedTermEvaluator()).GetEvaluator(a));
            a.AddRange(x.Split());

            // Walks backwards so that RemoveAt does not shift entries still to be visited. Empty
            // pieces and empty quote pairs are dropped.
            for (int i = a.Count - 1; i >= 0; i--) {
                string t = ((string) a[i]).Trim();
                if (t == "" || t == "\"\"") a.RemoveAt(i);
                else a[i] = t;
            }
            return (string[]) a.ToArray(typeof(string));
        }

        public static string[] SplitTerms(string terms) {
            if (Configuration.Instance.ContainsKey("search.method") && Configuration.Instance.GetString("search.method") == "lucene") return SplitTermsLucene(terms);

            // Space and every ASCII punctuation character act as separators, so "foo-bar, baz"
            // yields foo, bar and baz.
            char[] terminators = " !\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~".ToCharArray();
            ArrayList l = new ArrayList();
            foreach (string s in terms.Split(terminators)) {
                string t = s.Trim();
                if (t.Length > 0) l.Add(t);
            }
            return (string[]) l.ToArray(typeof(string));
        }

        /// <summary>
        /// Adapter for Regex.Replace: GetEvaluator must be called first to set the list that
        /// ReplaceAndRemember appends to.
        /// </summary>
        private class QuotedTermEvaluator {
            private ArrayList target;

            public string ReplaceAndRemember(Match m) {
                target.Add(m.Value);
                // Returning nothing removes the matched phrase from the text that is split
                // afterwards, so the phrase is not counted twice.
                return "";
            }

            public MatchEvaluator GetEvaluator(ArrayList target) {
                this.target = target;
                return new MatchEvaluator(this.ReplaceAndRemember);
            }
        }
    }
}
