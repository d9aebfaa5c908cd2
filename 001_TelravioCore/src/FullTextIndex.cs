/*
 * Builds and queries Lucene full-text indexes, one per collection, under a "__ftindex" folder in
 * each collection's resource root. A rebuild pages field rows out of the database and uses
 * DocumentWriter to turn the rows of each image into one Lucene document. It writes into a temp
 * directory, moves that to the next numbered "idx_" directory and deletes older ones. An update
 * deletes the documents of images modified since the stored "lastindexed" ticks and indexes those
 * images again. Term statistics come from the index terms or from term vectors. Static tasks queue
 * periodic updates and scheduled full rebuilds.
 */
using System;
using System.IO;
using System.Collections;
using System.Data;
using System.Text;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Util;
using Telravio.Core.Util;

namespace Telravio.Core
{
	/// <summary>
	/// Encapsulates a single-collection full-text index.
	/// </summary>
	public partial class FullTextIndex
	{
		const string FTPATH = "__ftindex";
		/// <summary>
		/// Rows fetched per database round trip in IndexDocuments.
		/// </summary>
		const int BATCH_SIZE = 10000;
        const string INDEX_TASK_TITLE = "Full-text index rebuild";

        /// <summary>
        /// Encodes a numeric value in a sortable string format.
        /// </summary>
        public class Number
        {
            /// <summary>
                /// Formats a long integer number in an index-sortable format.
            /// </summary>
            /// <param name="number">Number to convert</param>
            /// <returns>Index-sortable string</returns>
            public static string ToIndex(long number)
            {
                // A negative n maps to 'n' plus the 16 hex digits of long.MaxValue + n + 1, so -1
                // gives "n7fffffffffffffff" and long.MinValue gives "n0000000000000000". Positives
                // get 'p', so 255 gives "p00000000000000ff". Because 'n' sorts before 'p' and the
                // digits are zero-padded lowercase hex, string order matches numeric order.
                if (number < 0) return 'n' + Convert.ToString(long.MaxValue + number + 1, 16).PadLeft(16, '0');
                else return 'p' + Convert.ToString(number, 16).PadLeft(16, '0');
            }
            /// <summary>
            /// Parses a long integer number in an index-sortable format.
            /// </summary>
            /// <param name="number">Index-sortable string</param>
            /// <returns>Number</returns>
            public static long FromIndex(string number)
            {
                // Every encoded value is one prefix letter plus 16 hex digits, 17 characters in
                // all.
                if (number.Length != 17) throw new ArgumentException("Not a valid indexed numeric value", "number");
                switch (number[0])
                {
                    case 'n':
                        // Reverses the negative offset: "n7fffffffffffffff" gives long.MaxValue -
                        // long.MaxValue - 1 = -1.
                        return Convert.ToInt64(number.Substring(1), 16) - long.MaxValue - 1;
                    case 'p':
                        return Convert.ToInt64(number.Substring(1), 16);
                    default:
                        throw new ArgumentException("Not a valid indexed numeric value", "number");
                }
            }
        }

		/// <summary>
		/// The collections this instance works on; UpdateIndex and RebuildIndex loop over them, and
		/// GetIndexReader combines their indexes.
		/// </summary>
		Collection[] collections;

        /// <summary>
        /// Term information, including term string and frequency.
        /// </summary>
        public struct TermInfo : IComparable
        {
            int freq;
            string term;
            /// <summary>
            /// Term frequency for this term.
            /// </summary>
            public int Frequency
            {
                get { return freq; }
            }
            /// <summary>
            /// Actual term string for this term.
            /// </summary>
            public string Term
            {
                get { return term; }
            }
            /// <summary>
            /// Initializes the term information structure to a Lucene term+frequency combination.
            /// </summary>
            /// <param name="t">Lucene term object</param>
            /// <param name="df">Lucene-measured document frequency</param>
            public TermInfo(Lucene.Net.Index.Term t, int df)
            {
                term = t.Text;
                freq = df;
            }
            /// <summary>
            /// Initializes the term information.
            /// </summary>
            /// <param name="t">Term string</param>
            /// <param name="df">Term frequency</param>
            public TermInfo(string t, int df)
            {
                term = t;
                freq = df;
            }
            internal void IncrementFrequency()
            {
                freq++;
            }
            /// <summary>
            /// Compares two terminfo structures.
            /// </summary>
            /// <param name="obj">Object to compare against</param>
            /// <returns></returns>
            public int CompareTo(object obj)
            {
                TermInfo o = (TermInfo)obj;
                // Orders by frequency only, so sorting a list of these gives ascending frequency.
                return Frequency.CompareTo(o.Frequency);
            }
            /// <summary>
            /// Comparer utilized strictly for alphabetical sorting.
            /// </summary>
            public class AlphabeticComparer : IComparer
            {
                /// <summary>
                /// Compares two term information structures.
                /// </summary>
                /// <param name="a">Structure A</param>
                /// <param name="b">Structure B</param>
                /// <returns></returns>
                public int Compare(object a, object b)
                {
                    return string.Compare(((TermInfo)a).Term, ((TermInfo)b).Term);
                }
            }
        }

        /// <summary>
        /// Limits a term query to documents containing a given term in a given field.
        /// </summary>
        public struct TermLimit
        {
            public readonly string Field;
            public readonly string Term;
            public TermLimit(string field, string term)
            {
                this.Field = field;
                Term = term;
            }
        }

        /// <summary>
        /// A very small hashtable containing words with little to no real information content.
        /// </summary>
        public static readonly Hashtable JunkWords;
        /// <summary>
        /// Fills the default exclusion table used by the shorter GetHighFrequencyTerms overloads.
        /// </summary>
        static FullTextIndex()
        {
            JunkWords = new Hashtable();
            JunkWords.Add("from", null);
            JunkWords.Add("yes", null);
        }
        /// <summary>
        /// Creates an indexer for several collections.
        /// </summary>
		public FullTextIndex(params Collection[] c) 
		{ 
			collections = c; 
		}

        internal string GetFullTextRoot(string collectionroot)
        {
            return Path.Combine(collectionroot, FTPATH);
        }

        /// <summary>
        /// Picks the "idx_" directory with the largest 8-digit suffix; names whose last 8
        /// characters do not parse are skipped. Returns null when the root folder does not exist or
        /// no directory qualifies.
        /// </summary>
        internal string GetCurrentIndexPath(string collectionroot)
        {
            string basepath = GetFullTextRoot(collectionroot);
            if (!Directory.Exists(basepath)) return null;
            int i = -1;
            string bestpath = null;
            foreach (string s in Directory.GetDirectories(basepath, "idx_????????")) {
                try {
                    int j = int.Parse(s.Substring(s.Length - 8));
                    if (j > i) 
                    { 
                        i = j; 
                        bestpath = s; 
                    }
                }
                catch(FormatException) {}
            }
            return bestpath;
        }

        internal string GetNewIndexPath(string collectionroot)
        {
            string basepath = GetFullTextRoot(collectionroot);
            string newpath;
            string cur;

            cur = GetCurrentIndexPath(collectionroot);
            if (cur == null) newpath = Path.Combine(basepath, "idx_00000001");
            else 
            {
                int i;
                i = int.Parse(cur.Substring(cur.Length-8));
                // Counts up from the current number until a free name is found: if the current
                // index is idx_00000007 and idx_00000008 already exists, idx_00000009 is returned.
                do 
                {
                    i++;
                    newpath = Path.Combine(basepath, string.Format("idx_{0:00000000}", i));
                }
                while (Directory.Exists(newpath));
            }
            return newpath;
        }

        internal void RemoveOldIndexDirectories(string collectionroot)
        {
            string basepath = GetFullTextRoot(collectionroot);
            string cur = GetCurrentIndexPath(collectionroot);
            if (cur == null) return;
            int i = int.Parse(cur.Substring(cur.Length-8));
            foreach (string s in Directory.GetDirectories(basepath, "idx_????????")) 
            {
                try 
                {
                    int j = int.Parse(s.Substring(s.Length - 8));
                    // Any failure while deleting an old directory is swallowed, and the loop moves
                    // on to the next one.
                    if (j < i) Directory.Delete(s, true);
                }
                catch {}
            }
        }

        partial class DocumentWriter
        {
            DBConnection conn;
            IndexWriter writer;

            Document doc;
            ImageIdentifier last;
            int lastid;
            StringBuilder alldata;
            /// <summary>
            /// Rows must arrive grouped by image, as IndexDocuments orders them; a change of image
            /// closes the previous document through Flush and starts a new one carrying the image's
            /// id, collection, owner and day-resolution dates.
            /// </summary>
            public void AddRow(DataRow row)
            {
                // Kept even when the row's text is empty and skipped below.
                lastid = conn.DataToInt(row["ID"], int.MaxValue);
                ImageIdentifier imgid = new ImageIdentifier(conn.DataToInt(row["ImageID"], 0), conn.DataToInt(row["CollectionID"], 0));

                string text = conn.DataToString(row["FieldValue"]);

                int notBefore = conn.DataToInt(row["StartDate"], int.MinValue);
                int notAfter = conn.DataToInt(row["EndDate"], int.MaxValue);
                string origVal = conn.DataToString(row["OriginalValue"]);
                // Field names are lowercased, so Lucene field names and term limits use the
                // lowercase form.
                string name = conn.DataToString(row["Name"]).ToLower();
                bool keywordsearchable = conn.DataToBool(row["KeywordSearchable"], false);
                DateTime created = conn.DataToDateTime(row["Created"], DateTime.MinValue);
                DateTime modified = conn.DataToDateTime(row["Modified"], DateTime.MinValue);
                int userid = conn.DataToInt(row["UserID"], 0);

                if (text == null || text.Length == 0) return;

                // The open document persists across batches, so an image whose rows are split
                // between two queries still yields one document.
                if (imgid != last) 
                {
                    Flush();
                    doc = new Document();
                    doc.Add(new StringField("_id", imgid.ToString(), Lucene.Net.Documents.Field.Store.YES));
                    doc.Add(new StringField("_coll", Number.ToIndex(imgid.CollectionID), Lucene.Net.Documents.Field.Store.YES));
                    doc.Add(new StringField("_owner", Number.ToIndex(userid), Lucene.Net.Documents.Field.Store.YES));
                    doc.Add(new StringField("_created", DateTools.DateToString(created, DateResolution.DAY), Lucene.Net.Documents.Field.Store.YES));
                    doc.Add(new StringField("_modified", DateTools.DateToString(modified, DateResolution.DAY), Lucene.Net.Documents.Field.Store.YES));
                    last = imgid;
                    alldata = new StringBuilder();
                }
                // Only fields marked keyword-searchable feed the combined "_all" field; the
                // per-field entries below are added for every field.
                if (keywordsearchable) 
                {
                    alldata.Append(text).Append(' ');
                    if (origVal != null && origVal.Length > 0) alldata.Append(origVal).Append(' ');
                }
				// The MinValue and MaxValue defaults stand for a missing date bound, so no
				// "__start" or "__end" field is written for them.
				if (notBefore != int.MinValue) doc.Add(new StringField(name + "__start", Number.ToIndex(notBefore), Lucene.Net.Documents.Field.Store.YES));
				if (notAfter != int.MaxValue) doc.Add(new StringField(name + "__end", Number.ToIndex(notAfter), Lucene.Net.Documents.Field.Store.YES));
				if (origVal != null && origVal.Length > 0) doc.Add(new TextField(name + "__origval", origVal, Lucene.Net.Documents.Field.Store.YES));
                
				doc.Add(new Lucene.Net.Documents.Field(name, text, TextWithVectors));
            }
            /// <summary>
            /// Must be called once more after the last row, or the final image is never written; an
            /// image with no keyword-searchable text gets no "_all" field.
            /// </summary>
            public void Flush()
            {
                if (doc != null) 
                {
                    if (alldata.Length > 0) doc.Add(new Lucene.Net.Documents.Field("_all", alldata.ToString(), TextWithVectors));
                    writer.AddDocument(doc);
                }
            }
        }

		/// <summary>
		/// Pages through the rows with a keyset on the (ImageID, ID) pair, ordered the same way. If
		/// a batch ends at image 42, row 900, the next one starts after that pair, and the loop
		/// stops at the first empty batch.
		/// </summary>
		private void IndexDocuments(DBConnection conn, IndexWriter writer, Collection coll, DateTime modifiedsince)
		{
            Console.WriteLine("Indexing...");
			DocumentWriter dwriter = new DocumentWriter(conn, writer);
			int lastid = 0;
			ImageIdentifier lastimage = new ImageIdentifier(0, 0);
			int rows = 0;

			for (;;) 
			{
				Query q = new Query(conn,
@"
SELECT TOP {top} FieldData.ID,FieldData.ImageID,FieldData.CollectionID,
FieldData.FieldValue,FieldData.StartDate,FieldData.EndDate,FieldData.OriginalValue,
FieldDefinitions.Name,FieldDefinitions.KeywordSearchable,
Images.Created,Images.Modified,Images.UserID
FROM (FieldData JOIN FieldDefinitions ON FieldData.FieldID=FieldDefinitions.ID)
JOIN Images ON FieldData.ImageID=Images.ID AND FieldData.CollectionID=Images.CollectionID
WHERE FieldData.CollectionID={collid} 
AND (FieldData.ImageID>{lastimageid} OR 
	(FieldData.ImageID={lastimageid} AND FieldData.ID>{lastid}))
AND (Images.Modified>={modifiedsince} {@allimages})
ORDER BY FieldData.ImageID,FieldData.ID");	
				q.AddParam("collid", coll.ID);
				q.AddParam("top", BATCH_SIZE);
				q.AddParam("lastimageid", lastimage.ID);
				q.AddParam("lastid", lastid);
				q.AddParam("modifiedsince", modifiedsince);
				// With no cutoff, images whose Modified is NULL are included as well, so a full
				// build skips none.
				q.AddParam("@allimages", 
					modifiedsince == DateTime.MinValue ? "OR Images.Modified IS NULL" : "");
				DataTable data = conn.SelectQuery(q);
				if (data.Rows.Count == 0) break;
				foreach(DataRow row in data.Rows) 
				{
					rows++;
					if ((rows % 1000) == 0) Console.WriteLine(rows);
					dwriter.AddRow(row);
				}
				DataRow last = data.Rows[data.Rows.Count-1];
				lastimage = new ImageIdentifier(conn.DataToInt(last["ImageID"], 0),
					conn.DataToInt(last["CollectionID"], 0));
				lastid = conn.DataToInt(last["ID"], int.MaxValue);
			}
			dwriter.Flush();
			Console.WriteLine("Indexed {0} rows", rows);
		}

        /// <summary>
        /// Rebuilds the full index for this collection.
        /// </summary>
		public void RebuildIndex()
		{
			foreach (Collection c in collections) RebuildIndex(c);
		}

        /// <summary>
        /// Writes a fresh index into the first free "temp_N" directory. On failure it rolls back
        /// and deletes that directory, so the current index stays untouched.
        /// </summary>
        private void RebuildIndex(Collection coll) {
            // no local indexing for remote collections
            if (coll is IRemoteCollection) return;
            // The time is taken before reading any data, so images changed during the build have
            // Modified at or after the stored mark and the next update picks them up.
            DateTime date = DateTime.Now;
            Properties p = Properties.GetProperties(coll);
            string path = coll.PhysicalResourcePathRoot;
            if (path == "") 
            {
                TransactionLog.Instance.Add("Full-text index problem", "Invalid resource path for collection " + coll.ID.ToString());
                return;
            }
            string basepath = GetFullTextRoot(path);
            string tmppath;
            int i = 0;
            do
            {
                i++;
                tmppath = Path.Combine(basepath, string.Format("temp_{0}", i));
            }
            while (Directory.Exists(tmppath));
            Directory.CreateDirectory(tmppath);
            Console.WriteLine("Indexing into {0}", tmppath);
            IndexWriter writer = new IndexWriter(Lucene.Net.Store.FSDirectory.Open(tmppath), new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48)) { OpenMode = OpenMode.CREATE });

            DBConnection conn = DBConnector.GetConnection();
            try { IndexDocuments(conn, writer, coll, DateTime.MinValue); }
            catch { writer.Rollback(); Directory.Delete(tmppath, true); throw; }
            finally { if (conn != null) conn.Dispose(); }

            // Merged into a single segment before the directory is moved into place.
            writer.ForceMerge(1);
            writer.Dispose();

            // The finished index becomes the highest-numbered "idx_" directory, which readers pick
            // from then on; only after that are lower-numbered directories removed.
            Directory.Move(tmppath, GetNewIndexPath(coll.PhysicalResourcePathRoot));
            p.Set("lastindexed", date.Ticks.ToString());
            RemoveOldIndexDirectories(coll.PhysicalResourcePathRoot);
        }

        /// <summary>
        /// Performs incremental updates for indexes associated with this collection.
        /// </summary>
        public void UpdateIndex()
        {
            foreach (Collection c in collections) UpdateIndex(c);
        }

        /// <summary>
        /// Falls back to a full rebuild when no "lastindexed" mark is stored or the current index
        /// cannot be opened; a missing mark makes long.Parse throw, which leads to the same
        /// fallback.
        /// </summary>
        private void UpdateIndex(Collection coll) {
            // no local indexing for remote collections
            if (coll is IRemoteCollection) return;
            DateTime date = DateTime.Now;
            Properties p = Properties.GetProperties(coll);
            IndexReader reader = null;
            DateTime lastindex;
            try 
            {
                lastindex = new DateTime(long.Parse(p.Get("lastindexed", null)));
                reader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(GetCurrentIndexPath(coll.PhysicalResourcePathRoot)));
            }
            catch 
            {
                RebuildIndex(coll);
                return;
            }
            using (reader)
            using (DBConnection conn = DBConnector.GetConnection()) 
            {
                Query q = new Query(conn, 
                    @"SELECT ID FROM Images 
					WHERE CollectionID={collid} AND Modified>={lastindex}");
                q.AddParam("collid", coll.ID);
                q.AddParam("lastindex", lastindex);
                int c = 0;
                // Uses the same Modified >= mark test as IndexDocuments, so each image removed
                // here is indexed again below.
                int[] modified = conn.TableToArray(conn.SelectQuery(q));
                // Deletes go through the writer; the reader only counts the documents removed.
                IndexWriter writer = new IndexWriter(Lucene.Net.Store.FSDirectory.Open(GetCurrentIndexPath(coll.PhysicalResourcePathRoot)), new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48)) { OpenMode = OpenMode.APPEND });
                if (modified != null) 
                {
                    foreach (int i in modified) 
                    {
                        // Documents are keyed by the same "_id" string DocumentWriter stores, so
                        // this removes every document of that image.
                        Term t = new Term("_id", (new ImageIdentifier(i, coll.ID)).ToString());
                        c += reader.DocFreq(t);
                        writer.DeleteDocuments(t);
                    }
                }
                reader.Dispose();
                Console.WriteLine("Removed {0} documents", c);
                // On failure the writer is rolled back, which drops the deletes as well, and
                // "lastindexed" is left unchanged for a later retry.
                try { IndexDocuments(conn, writer, coll, lastindex); }
                catch { writer.Rollback(); throw; }
                writer.ForceMerge(1);
                writer.Dispose();
            }
            // The new mark is the time taken before the update began.
            p.Set("lastindexed", date.Ticks.ToString());
        }

        /// <summary>
        /// Gets the full text index reader.
        /// </summary>
        /// <returns>Index reader object</returns>
		public IndexReader GetIndexReader()
		{
            try 
            {
                if (collections.Length == 1) return DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(GetCurrentIndexPath(collections[0].PhysicalResourcePathRoot)));
                ArrayList arlist = new ArrayList(collections.Length);
                foreach (Collection c in collections) arlist.Add(DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(GetCurrentIndexPath(c.PhysicalResourcePathRoot))));
                return new MultiReader((IndexReader[])arlist.ToArray(typeof(IndexReader)));
            }
            catch (Exception e) 
            {
                TransactionLog.Instance.AddException("Indexing", "Acquisition of IndexReader failed", e);
                return null;
            }
		}
        /// <summary>
        /// Gets terms with highest frequencies, sorted by ascending frequency, over all fields.
        /// </summary>
        /// <param name="numterms">Number of terms to return</param>
        /// <returns>Term information for highest frequency index terms</returns>
        public TermInfo[] GetHighFrequencyTerms(int numterms)
        {
			// Uses the combined "_all" field and the default junk words.
			return GetHighFrequencyTerms(JunkWords, numterms, "_all");
        }
        /// <summary>
        /// Gets terms with highest frequencies, sorted by ascending frequency, over included fields.
        /// </summary>
        /// <param name="numterms">Number of terms to return</param>
        /// <param name="field">Limiting field</param>
        /// <returns>Term information for highest frequency index terms</returns>
        public TermInfo[] GetHighFrequencyTerms(int numterms, string field) 
        {
			return GetHighFrequencyTerms(JunkWords, numterms, field);
        }
        /// <summary>
        /// Gets terms with highest frequencies, sorted by ascending frequency, over included fields.
        /// </summary>
        /// <param name="junkwords">List of words to exclude</param>
        /// <param name="numterms">Number of terms to return</param>
        /// <param name="field">Limiting field</param>
        /// <returns>Term information for highest frequency index terms</returns>
        public TermInfo[] GetHighFrequencyTerms(Hashtable junkwords, int numterms, string field)
        {
			if (field == null || field.Length == 0) return null;
			IndexReader r = GetIndexReader();
			if (r == null) return null;
		    ArrayList frequencies = new ArrayList();
			Terms terms = MultiFields.GetTerms(r, field);
			TermsEnum termenum = terms == null ? TermsEnum.EMPTY : terms.GetEnumerator();
			while (termenum.MoveNext()) 
			{
				Term t = new Term(field, termenum.Term);
				string text = t.Text;
                if (text.Length < 3 || (junkwords != null && junkwords.ContainsKey(text))) { }
				else frequencies.Add(new TermInfo(t, termenum.DocFreq));
			}
			frequencies.Sort();
            r.Dispose();
			return (TermInfo[])frequencies.GetRange(Math.Max(frequencies.Count - numterms, 0), Math.Min(numterms, frequencies.Count)).ToArray(typeof(TermInfo));
		}

        /// <summary>
        /// Gets terms with highest frequencies, sorted by ascending frequency, over included fields.
        /// </summary>
        /// <param name="junkwords">List of words to exclude</param>
        /// <param name="numterms">Number of terms to return</param>
        /// <param name="field">Limiting field</param>
		/// <param name="limits">Recursive sub-limits to this query</param>
        /// <returns>Term information for highest frequency index terms</returns>
		public TermInfo[] GetHighFrequencyTerms(Hashtable junkwords, int numterms, string field, params TermLimit[] limits)
        {
			if (field == null || field.Length == 0) return null;
			IndexReader r = GetIndexReader();
			if (r == null) return null;
            ArrayList frequencies = new ArrayList();
			int[] ids = null;

			bool init = true;
			foreach (TermLimit tl in limits) 
			{
				ArrayList docids = new ArrayList();
				// Uses only live documents, so deleted ones are left out of the intersection.
				DocsEnum docs = MultiFields.GetTermDocsEnum(r, MultiFields.GetLiveDocs(r), tl.Field, new BytesRef(tl.Term));
				while(docs != null && docs.NextDoc() != DocIdSetIterator.NO_MORE_DOCS) docids.Add(docs.DocID);
				if (init) 
				{ 
					ids = (int[])docids.ToArray(typeof(int));
					init = false;
				}
				else ids = IntegerListTools.Intersect(ids, (int[])docids.ToArray(typeof(int)));
			}
			if (ids == null)
			{
				r.Dispose();
				return null;
			}

			Hashtable terms = new Hashtable();
			foreach (int id in ids) 
			{
				Terms vec = r.GetTermVector(id, field);
				// Documents without a term vector for the field add nothing.
				if (vec == null) continue;
				TermsEnum vecterms = vec.GetEnumerator();
                while (vecterms.MoveNext()) 
				{
					string t = vecterms.Term.Utf8ToString();
					if (junkwords != null && junkwords.ContainsKey(t)) continue;
					if (terms.ContainsKey(t)) terms[t] = (int)terms[t] + 1;
					else terms.Add(t, 1);
				}
			}
			// The limit terms themselves are removed from the counts, in lowercase form.
			foreach(TermLimit tl in limits) terms.Remove(tl.Term.ToLower());

			foreach (string key in terms.Keys) frequencies.Add(new TermInfo(key, (int)terms[key]));
			frequencies.Sort();
            r.Dispose();
			return (TermInfo[])frequencies.GetRange(Math.Max(frequencies.Count - numterms, 0), Math.Min(numterms, frequencies.Count)).ToArray(typeof(TermInfo));
		}

        #region tasks
        /// <summary>
	    /// Schedule up passive full-text indexing tasks.
	    /// </summary>
	    [Telravio.Core.Util.Initialize]
	    public static void Initialize()
	    {
		    ScheduleFullTextIndexCheckAndUpdateTask();
		    ScheduleFullTextIndexRebuildTask();
		    Configuration.Instance.OnChange += new OnConfigurationChangeDelegate(Configuration_OnChange);
	    }
	
	    private static void Configuration_OnChange(IConfiguration configuration, object arg)
	    {
		    BackgroundTask bt = BackgroundTask.FindTask(INDEX_TASK_TITLE);
		    // If the queued rebuild cannot be dequeued, no second one is scheduled.
		    if (bt != null) try { bt.Dequeue(); } catch { return; }
		    ScheduleFullTextIndexRebuildTask();
	    }
	
	    private static void ScheduleFullTextIndexCheckAndUpdateTask()
	    {
		    // First run 30 seconds after queuing; the task queues a new copy after each run, so
		    // updates repeat.
		    BackgroundTask task = new BackgroundTask(
			    "Full-text index check and update", 
			    -5, 
			    "ftindex",
			    DateTime.Now + TimeSpan.FromSeconds(30.0));
		    task.OnRun += new BackgroundTaskDelegate(FullTextIndexCheckAndUpdateTask);
		    task.Queue();
	    }
	
	    private static void ScheduleFullTextIndexRebuildTask()
	    {
		    string d = Configuration.Instance.ContainsKey("search.lucene.fullindex.days") ? Configuration.Instance.GetString("search.lucene.fullindex.days") : "";
		    string t = Configuration.Instance.ContainsKey("search.lucene.fullindex.start") ? Configuration.Instance.GetString("search.lucene.fullindex.start") : "";
		    Scheduler.Weekdays w = Scheduler.Weekdays.None;
		    // Each digit 0 to 6 in the setting sets bit 1 << digit; "15" sets the bits of values 2
		    // and 32. Other characters are ignored, and no valid digit means every day.
		    foreach (char c in d) if (c >= '0' && c <= '6') w |= (Scheduler.Weekdays)(1 << (c - 48));
		    if (w == Scheduler.Weekdays.None) w = Scheduler.Weekdays.All;
		
		    DateTime s;
		    try 
		    { 
			    // Accepts the culture's short or long time pattern; a missing or unparseable value
			    // falls back to 02:00.
			    s = DateTime.ParseExact(t, new string[] {"t", "T"}, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces);
		    } 
		    catch { s = new DateTime(1, 1, 1, 2, 0, 0); }
		
		    Scheduler.Rule r = new Scheduler.Rule(w, s, TimeSpan.Zero, TimeSpan.Zero);
		
		    BackgroundTask task = new BackgroundTask(
			    INDEX_TASK_TITLE, 
			    -10, 
			    "ftindex",
			    new Scheduler(new Scheduler.Rule[] { r }).GetNextTime());
		    task.OnRun += new BackgroundTaskDelegate(FullTextIndexRebuildTask);
		    task.Queue();
	    }
	
	    private static bool FullTextIndexCheckAndUpdateTask(BackgroundTask task, object info)
	    {
		    try
		    {
			    // Only local collections are updated; an exception ends the pass for the remaining
			    // collections and is logged.
			    foreach (int id in Collection.GetCollectionIDs())
			    {
				    Collection c = Collection.GetByID(false, id);
				    if (c != null && c.Type == CollectionType.Local) new FullTextIndex(c).UpdateIndex();
			    }
		    }
		    catch (Exception e)
		    {
			    TransactionLog.Instance.AddException("Full-text index problem", "UpdateIndex failed", e);
		    }
		    // Requeued even after a failure, so the check keeps running.
		    ScheduleFullTextIndexCheckAndUpdateTask();
		    return true;
	    }
	
	    private static bool FullTextIndexRebuildTask(BackgroundTask task, object info)
	    {
		    try
		    {
			    RebuildAllIndexes();
		    }
		    catch (Exception e)
		    {
			    TransactionLog.Instance.AddException("Full-text index problem", "RebuildAllIndexes failed", e);
		    }
		    // Rebuilds again at the next time the schedule allows, using the configuration as it
		    // is now.
		    ScheduleFullTextIndexRebuildTask();
		    return true;
	    }

	    /// <summary>
	    /// Performs a full rebuild on all the fulltext indexes
	    /// </summary>
	    public static void RebuildAllIndexes()
	    {
		    foreach (int id in Collection.GetCollectionIDs())
		    {
			    Collection c = Collection.GetByID(false, id);
			    if (c != null && c.Type == CollectionType.Local) new FullTextIndex(c).RebuildIndex();
		    }
	    }
        #endregion
    }
}
