/*
 * xUnit tests of the search conditions on a three-image collection. Where the database and index
 * methods differ, the tests run under both. SetMethod rewrites search.method in the config file
 * and waits until Configuration reports the new value. Dispose sets the method back to database
 * after each test. The tests cover keyword, exact-text and owner conditions and the XML round trip
 * of saved searches.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Telravio.Core;
using Xunit;

namespace Telravio.Tests
{
	public class SearchTests : IDisposable
	{
		/// <summary>
		/// Images 1 (admin's), 2 (public) and 3 (user 2's, "apple" only in Notes, which is not
		/// keyword-searchable), indexed.
		/// </summary>
		static Collection Fill()
		{
			Collection c = TestData.NewCollection();
			TestData.AddImage(c, 1, 1, DateTime.Now, "Title", "Red apple", "Creator", "Smith");
			TestData.AddImage(c, 2, 0, DateTime.Now, "Title", "Green apple");
			TestData.AddImage(c, 3, 2, DateTime.Now, "Title", "Red car", "Notes", "apple");
			new FullTextIndex(c).RebuildIndex();
			return c;
		}

		static void SetMethod(string method)
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telravio.config");
			// The regex replaces the whole search.method line in place and keeps the rest of the
			// file.
			File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "search.method=.*", "search.method=" + method));
			// Polls up to 200 times at 50 ms, about ten seconds, for the configuration to pick up
			// the change.
			for (int i = 0; i < 200 && Configuration.Instance.GetString("search.method") != method; i++) Thread.Sleep(50);
			Assert.Equal(method, Configuration.Instance.GetString("search.method"));
		}

		public void Dispose()
		{
			SetMethod("database");
		}

		static TextCondition Text(string keyword, string field = null)
		{
			TextCondition t = new TextCondition();
			t.Keyword = keyword;
			t.Field = new SearchField(field);
			return t;
		}

		static int[] Find(Collection c, params SearchCondition[] conditions)
		{
			return SearchCondition.Search(c, conditions);
		}

		[Fact]
		public void KeywordSearchRunsOnTheDatabaseOrTheIndex()
		{
			Collection c = Fill();
			foreach (string method in new string[] { "database", "lucene" })
			{
				SetMethod(method);
				// apple matches images 1 and 2 by title; image 3 has apple only in Notes, which
				// keyword search skips.
				Assert.Equal(new[] { 1, 2 }, Find(c, Text("apple")));
				// only the database matches a part of a word
				Assert.Equal(method == "lucene" ? new int[0] : new[] { 1, 2 }, Find(c, Text("app")));
				// +smith requires Smith, which only image 1's Creator holds.
				Assert.Equal(new[] { 1 }, Find(c, Text("+smith"), Text("apple")));
				// a negative-only condition
				Assert.Equal(new[] { 2 }, Find(c, Text("-red", "Title")));
				// With no conditions, every image is found.
				Assert.Equal(new[] { 1, 2, 3 }, Find(c));
				Assert.Throws<CoreException>(() => Text(""));
				// Under lucene, quoted phrases and minus terms stay whole; the database splits the
				// text into plain words without quotes or minus signs.
				Assert.Equal(method == "lucene" ? new[] { "\"green apple\"", "red", "-car" } : new[] { "red", "green", "apple", "car" },
					TextCondition.SplitTerms("red \"green apple\" -car"));
			}
		}

		[Fact]
		public void ExactTextComparesTheFullValueOrAPart()
		{
			Collection c = Fill();
			ExactTextCondition full = new ExactTextCondition(true);
			full.Keyword = "red apple";
			ExactTextCondition part = new ExactTextCondition(false);
			part.Keyword = "red";
			// A full match needs the whole value: "red apple" equals image 1's title, but "red"
			// alone equals no value. A part match on "red" finds images 1 and 3.
			Assert.Equal(new[] { 1 }, Find(c, full));
			Assert.Equal(new[] { 1, 3 }, Find(c, part));
			full.Keyword = "red";
			Assert.Empty(Find(c, full));
		}

		[Fact]
		public void OwnerFindsPublicOwnAndOthersImages()
		{
			Collection c = Fill();
			foreach (string method in new string[] { "database", "lucene" })
			{
				SetMethod(method);
				for (int i = 0; i < 8; i++)
				{
					OwnerCondition o = new OwnerCondition();
					o.FindPublic = (i & 1) != 0;
					o.FindOwn = (i & 2) != 0;
					o.FindOthers = (i & 4) != 0;
					// The bits of i set the three flags, so eight runs cover every combination.
					// For example, i = 5 sets public and others and expects images 2 and 3.
					int[] expected = Array.FindAll(new[] { 1, 2, 3 }, id => id == 2 && o.FindPublic || id == 1 && o.FindOwn || id == 3 && o.FindOthers);
					Assert.Equal(expected, Find(c, o));
				}
			}
		}

		[Fact]
		public void SavedSearchLoadsAndFindsTheSameImages()
		{
			Collection c = Fill();
			ExactTextCondition part = new ExactTextCondition(false);
			part.Keyword = "apple";
			OwnerCondition o = new OwnerCondition();
			o.FindPublic = o.FindOthers = true;
			SearchCondition[] conditions = { Text("-smith"), part, o };
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(SearchCondition.ToXml(conditions).OuterXml);
			SearchCondition[] loaded = SearchCondition.FromXml(doc);
			Assert.Equal(new[] { typeof(TextCondition), typeof(ExactTextCondition), typeof(OwnerCondition) }, Array.ConvertAll(loaded, x => x.GetType()));
			// The conditions must all hold: the owner choice drops admin's own image 1, and image
			// 3 fails at least one other condition, which leaves image 2.
			Assert.Equal(new[] { 2 }, Find(c, conditions));
			Assert.Equal(new[] { 2 }, Find(c, loaded));

			doc.LoadXml("<search><date/></search>");
			// A bare date element fails to load with CoreException.
			Assert.Throws<CoreException>(() => SearchCondition.FromXml(doc));
		}
	}
}
