/*
 * xUnit tests of the core against the database. They cover full-text index rebuild and incremental
 * update, most-frequent-term queries, the startup scheduling of the index upkeep and its
 * rescheduling after a config change, and field mapping with remembered settings. Each test makes
 * its own collection through TestData. What tests share is the database, the config file and the
 * background task queue.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Lucene.Net.Index;
using Telravio.Core;
using Telravio.Core.Util;
using Xunit;

namespace Telravio.Tests
{
	public class CoreTests
	{
		/// <summary>
		/// Opens a reader on the collection's current index; each caller disposes of it with using.
		/// </summary>
		static IndexReader Open(Collection c)
		{
			return new FullTextIndex(c).GetIndexReader();
		}

		[Fact]
		public void RebuildIndexesEachImageOnceAndKeepsOnlyTheLiveFolder()
		{
			Collection c = TestData.NewCollection();
			TestData.AddImage(c, 1, 1, DateTime.Now, "Title", "Red barn", "Creator", "Smith", "Notes", "secret");
			TestData.AddImage(c, 2, 1, DateTime.Now, "Title", "Blue barn", "Notes", "");
			// Rebuilding twice checks that the second run replaces the first index folder rather
			// than keeping both: only idx_00000002 remains.
			new FullTextIndex(c).RebuildIndex();
			new FullTextIndex(c).RebuildIndex();
			string[] folders = Directory.GetDirectories(Path.Combine(c.PhysicalResourcePathRoot, "__ftindex")).Select(Path.GetFileName).ToArray();
			Assert.Equal(new[] { "idx_00000002" }, folders);
			using (IndexReader r = Open(c))
			{
				// Image 2's empty Notes value still leaves it a document, so there are two
				// documents for two images.
				Assert.Equal(2, r.NumDocs);
				Assert.Equal(2, r.DocFreq(new Term("_all", "barn")));
				// Notes is not keyword-searchable, so its value reaches the notes field but not
				// the combined _all field.
				Assert.Equal(0, r.DocFreq(new Term("_all", "secret")));
				Assert.Equal(1, r.DocFreq(new Term("notes", "secret")));
			}
			// A successful rebuild records its time in the lastindexed property.
			Assert.NotNull(Properties.GetProperties(c).Get("lastindexed", null));
		}

		[Fact]
		public void RebuildWithoutResourcePathLogsAndStops()
		{
			// Passing false leaves ResourcePath empty, so the rebuild has no folder to write to.
			Collection c = TestData.NewCollection(false);
			TextWriter saved = Console.Error;
			StringWriter log = new StringWriter();
			// Swapping Console.Error is how the test reads the logged message; finally restores
			// the writer even if the rebuild throws.
			Console.SetError(log);
			try { new FullTextIndex(c).RebuildIndex(); }
			finally { Console.SetError(saved); }
			Assert.Contains("Invalid resource path for collection " + c.ID, log.ToString());
			Assert.Null(Properties.GetProperties(c).Get("lastindexed", null));
		}

		[Fact]
		public void UpdateRebuildsAMissingIndexThenReplacesOnlyModifiedImages()
		{
			Collection c = TestData.NewCollection();
			TestData.AddImage(c, 1, 1, DateTime.Now.AddHours(-1), "Title", "old title");
			TestData.AddImage(c, 2, 1, DateTime.Now.AddHours(-1), "Title", "other");
			// With no index yet, UpdateIndex builds one from all images.
			new FullTextIndex(c).UpdateIndex();
			using (IndexReader r = Open(c)) Assert.Equal(2, r.NumDocs);

			TestData.Sql("UPDATE FieldData SET FieldValue='new title' WHERE CollectionID={p0} AND ImageID=1", c.ID);
			// Setting Modified one second ahead places image 1 after the last indexing time, so
			// the next update picks it up.
			TestData.Sql("UPDATE Images SET Modified={p1} WHERE CollectionID={p0} AND ID=1", c.ID, DateTime.Now.AddSeconds(1));
			TestData.AddImage(c, 3, 1, DateTime.Now.AddSeconds(1), "Title", "third");
			new FullTextIndex(c).UpdateIndex();
			using (IndexReader r = Open(c))
			{
				Assert.Equal(3, r.NumDocs);
				// Exactly one document for image 1's _id shows that the update replaced the
				// document instead of adding a second one.
				Assert.Equal(1, r.DocFreq(new Term("_id", new ImageIdentifier(1, c.ID).ToString())));
				Assert.Equal(0, r.DocFreq(new Term("title", "old")));
				Assert.Equal(1, r.DocFreq(new Term("title", "new")));
			}

			// an update that fails on a row the database can't hand over leaves the index to the next update
			TestData.AddImage(c, 4, 1, DateTime.Now.AddSeconds(2), "Title", "fourth");
			// Setting Created to an all-zero date makes reading image 4 fail. Once the date is
			// restored, the next update indexes image 4, so the failed run did not count it as
			// indexed.
			TestData.Sql("UPDATE Images SET Created='0000-00-00' WHERE CollectionID={p0} AND ID=4", c.ID);
			Assert.ThrowsAny<Exception>(() => new FullTextIndex(c).UpdateIndex());
			TestData.Sql("UPDATE Images SET Created=Modified WHERE CollectionID={p0} AND ID=4", c.ID);
			new FullTextIndex(c).UpdateIndex();
			using (IndexReader r = Open(c)) Assert.Equal(1, r.DocFreq(new Term("title", "fourth")));
		}

		[Fact]
		public void MostFrequentTermsOverAFieldAndWithinLimits()
		{
			Collection c = TestData.NewCollection();
			TestData.AddImage(c, 1, 1, DateTime.Now, "Title", "red barn from");
			TestData.AddImage(c, 2, 1, DateTime.Now, "Title", "red house from");
			TestData.AddImage(c, 3, 1, DateTime.Now, "Title", "blue barn red from");
			FullTextIndex fti = new FullTextIndex(c);
			// Before any rebuild there is no index, so both term queries return null.
			Assert.Null(fti.GetHighFrequencyTerms(2, "title"));
			Assert.Null(fti.GetHighFrequencyTerms(FullTextIndex.JunkWords, 5, "title", new FullTextIndex.TermLimit("title", "barn")));
			fti.RebuildIndex();
			// The word from is in every title yet is left out. red (3 documents) and barn (2) are
			// the top two, with barn listed first.
			Assert.Equal(new[] { "barn", "red" }, fti.GetHighFrequencyTerms(2, "title").Select(t => t.Term));
			FullTextIndex.TermInfo[] limited = fti.GetHighFrequencyTerms(FullTextIndex.JunkWords, 5, "title", new FullTextIndex.TermLimit("title", "barn"));
			// Limiting to documents that contain barn (images 1 and 3) counts blue once and red
			// twice; barn itself and the junk word from are left out.
			Assert.Equal(new[] { "blue:1", "red:2" }, limited.Select(t => t.Term + ":" + t.Frequency));
		}

		[Fact]
		public void InitializeQueuesTheUpkeepAndASettingsChangeRequeuesTheRebuild()
		{
			InitializeAttribute.RunAll();
			BackgroundTask check = BackgroundTask.FindTask("Full-text index check and update");
			// The check task is queued 20 to 31 seconds ahead of now.
			Assert.InRange((check.RunAt - DateTime.Now).TotalSeconds, 20, 31);
			BackgroundTask rebuild = BackgroundTask.FindTask("Full-text index rebuild");
			// With fullindex.days=0 and 2:00 AM in the config, the rebuild falls on Sunday at
			// 02:00. The edit below to 3 and 4:30 AM moves it to Wednesday at 04:30, since the day
			// number follows DayOfWeek.
			Assert.Equal(DayOfWeek.Sunday, rebuild.RunAt.DayOfWeek);
			Assert.Equal(TimeSpan.FromHours(2), rebuild.RunAt.TimeOfDay);

			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telravio.config");
			string saved = File.ReadAllText(path);
			try
			{
				// replaced as editors and sed -i do, in the settings' own time format
				File.WriteAllText(path + ".new", saved.Replace("fullindex.days=0", "fullindex.days=3").Replace("2:00 AM", "4:30 AM"));
				// File.Replace puts the new file in place in one step rather than writing into the
				// old one.
				File.Replace(path + ".new", path, null);
				// waits for the requeue that reads the new file; change events of earlier writes may come first
				for (int i = 0; i < 100 && ((rebuild = BackgroundTask.FindTask("Full-text index rebuild")) == null || rebuild.RunAt.DayOfWeek != DayOfWeek.Wednesday); i++) Thread.Sleep(100);
				Assert.Equal(DayOfWeek.Wednesday, rebuild.RunAt.DayOfWeek);
				Assert.Equal(new TimeSpan(4, 30, 0), rebuild.RunAt.TimeOfDay);
			}
			finally
			{
				// Writing back the saved text restores the original schedule settings for later
				// tests.
				File.WriteAllText(path, saved);
			}

			// Waits up to 60 seconds for the check task to run. A new task queued at least 20
			// seconds ahead shows that the task rescheduled itself.
			BackgroundTask next = check;
			for (int i = 0; i < 600 && (next == check || next == null); i++)
			{
				Thread.Sleep(100);
				next = BackgroundTask.FindTask("Full-text index check and update");
			}
			Assert.True(next.RunAt > DateTime.Now.AddSeconds(20));
		}

		[Fact]
		public void FieldMappingFromColumnsAndFromACollectionIsRemembered()
		{
			Collection target = TestData.NewCollection();
			DataTable table = new DataTable();
			foreach (string column in new[] { "title", "CREATOR", "notes", "Dait", "xyzzy" }) table.Columns.Add(column);
			FieldMapping m = new FieldMapping(table, target);
			// Columns match fields ignoring case, and Dait still reaches Date, while xyzzy matches
			// nothing and maps to null. Results follow the order of the columns listed here.
			Assert.Equal(new[] { "Creator", "Date", "Notes", "Title", null }, new[] { "CREATOR", "Dait", "notes", "title", "xyzzy" }.Select(m.GetMapping));
			// The date field is offered as the target Date::start; Date::end is used just below.
			Assert.Contains("Date::start", m.TargetFields);
			m.AddMapping("xyzzy", "Date::end");
			m.AddMapping("unknown", "Title");
			// GetMappedField drops the ::end part and returns the field name.
			Assert.Equal("Date", m.GetMappedField("xyzzy"));
			// A mapping for a column the table lacks is ignored.
			Assert.DoesNotContain("unknown", m.SourceFields);
			m.StoreSetting("separator", ";");
			m.Remember();

			// A new mapping for the same table and collection reads back what Remember stored.
			FieldMapping again = new FieldMapping(table, target);
			Assert.Equal("Date::end", again.GetMapping("xyzzy"));
			Assert.Equal(";", again.GetSetting("separator"));

			// fields without a DC name, stored as empty, are matched by name
			Collection source = TestData.NewCollection();
			TestData.Sql("UPDATE FieldDefinitions SET DCName='' WHERE DCName IS NULL AND CollectionID IN ({p0},{p1})", source.ID, target.ID);
			FieldMapping fromcollection = new FieldMapping(source, target);
			// Each source field maps to its namesake, and SourceFields lists them alphabetically.
			Assert.Equal(new[] { "Creator", "Date", "Notes", "Title" }, fromcollection.SourceFields.Select(fromcollection.GetMapping));
		}
	}
}
