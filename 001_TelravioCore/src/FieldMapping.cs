/*
 * Pairs each source field name (column captions of a table, or field names of a collection) with a
 * target field name of a collection, or with null when unmapped. Constructors seed the source
 * keys, build the list of selectable targets and run automatic matching passes. The
 * collection-based constructors then overlay maps saved earlier in the target collection's
 * properties. Remember stores the current pairs and settings under a key derived from the set of
 * source names, so Recall can restore them for the same source layout.
 */
using System;
using System.Collections;
using System.Data;

namespace Telravio.Core
{
	[Serializable]
	public class FieldMapping
	{
		/// <summary>
		/// Column captions, not column names, become the source keys.
		/// </summary>
		private static string[] GetColumnNames(DataTable table)
		{
			ArrayList a = new ArrayList();
			foreach (DataColumn c in table.Columns) a.Add(c.Caption);
            return (string[])a.ToArray(typeof(string));
		}

		/// <summary>
		/// The chained constructor runs automatic matching first, then Recall, so saved choices
		/// override automatic ones.
		/// </summary>
		public FieldMapping(DataTable source, Collection target) : this(GetColumnNames(source), target.GetFields())
		{
			collid = target.ID;
			Recall();
		}
		public FieldMapping(Collection source, Collection target) : this(source.GetFields(), target.GetFields())
		{
			collid = target.ID;
			Recall();
		}

		/// <summary>
		/// Sorted by source name, with null meaning unmapped; the sorted key order makes
		/// GetSourceFieldHash independent of the order of the source columns.
		/// </summary>
		SortedList mapping = new SortedList();
		ArrayList targets = new ArrayList();
		/// <summary>
		/// Zero means no collection is known, so Remember and Recall do nothing.
		/// </summary>
		int collid = 0;
		Hashtable settings = new Hashtable();

		public FieldMapping(string[] source, Field[] target)
		{
			// A duplicate source name is kept only once.
			foreach (string s in source) if (!mapping.ContainsKey(s)) mapping.Add(s, null);
			CreateTargetList(target);
			AutoMapFields(target);
		}

		public FieldMapping(Field[] source, Field[] target)
		{
			foreach(Field f in source) if (!mapping.ContainsKey(f.Name)) mapping.Add(f.Name, null);
			CreateTargetList(target);
			AutoMapFields(source, target);
		}

		private void CreateTargetList(Field[] target)
		{
			foreach(Field f in target) 
			{
				targets.Add(f.Name);
				// Date fields offer three extra targets; GetMappedField cuts at "::", so
				// "Date::start" still resolves to the field "Date".
				if (f.Type == FieldType.Date) 
				{
					targets.Add(f.Name + "::internal");
					targets.Add(f.Name + "::start");
					targets.Add(f.Name + "::end");
				}
			}
		}

		/// <summary>
		/// Four passes, each filling only entries that are still null, so a match on DC name beats
		/// one on DC element, then on field name, then on SoundEx. Comparisons ignore case, and the
		/// first matching target wins.
		/// </summary>
		private void AutoMapFields(Field[] targetfields)
		{
			ArrayList keys = new ArrayList(mapping.Keys);
			// DCNames
			foreach(string s in keys) 
				if (mapping[s] == null) 
					foreach(Field f in targetfields)
						if (String.Compare(s, f.DCName, true) == 0) 
						{
							mapping[s] = f.Name; 
							break;
						}
			// Element names
			foreach(string s in keys) 
				if (mapping[s] == null) 
					foreach(Field f in targetfields)
						if (String.Compare(s, f.DCElement, true) == 0) 
						{
							mapping[s] = f.Name; 
							break;
						}
			// Field names
			foreach(string s in keys) 
				if (mapping[s] == null) 
					foreach(Field f in targetfields)
						if (String.Compare(s, f.Name, true) == 0) 
						{
							mapping[s] = f.Name; 
							break;
						}
			// Soundex
			foreach(string s in keys) 
				if (mapping[s] == null) 
					foreach(Field f in targetfields)
						if (SoundEx.Compare(s, f.Name) == 0) 
						{
							mapping[s] = f.Name; 
							break;
						}
		}

		private void AutoMapFields(Field[] sourcefields, Field[] targetfields)
		{
			// DCNames
			foreach(Field sf in sourcefields) 
				if (mapping.ContainsKey(sf.Name)) 
					if ((mapping[sf.Name] == null)) 
						foreach(Field tf in targetfields)
							if (sf.DCName != null && sf.DCName.Length > 0 && String.Compare(sf.DCName, tf.DCName, true) == 0) 
							{
								mapping[sf.Name] = tf.Name; 
								break;
							}
			AutoMapFields(targetfields);
		}

		public string GetMapping(string source)
		{
			return (string)mapping[source];
		}

		public string GetMappedField(string source)
		{
			string s = GetMapping(source);
			if (s == null) return null;
			int i = s.IndexOf("::");
			if (i >= 0) return s.Substring(0, i);
			else return s;
		}

		public void AddMapping(string source, string target)
		{
			// Unknown source names are ignored, so a recalled map saved for another source layout
			// only touches names that overlap.
			if (!mapping.ContainsKey(source)) return;
			// An empty target clears the entry; recalled lines whose target was null come back as
			// empty text and become null again here.
			if (target != null && target.Length == 0) mapping[source] = null;
			else mapping[source] = target;
		}

		public string[] SourceFields
		{
			get { return (string[])(new ArrayList(mapping.Keys).ToArray(typeof(string))); }
		}

		public string[] TargetFields
		{
			get { return (string[])(targets.ToArray(typeof(string))); }
		}

		public void Remember()
		{
			Collection c = collid == 0 ? null : Collection.GetByID(collid);
			if (c == null) return;
			Properties props = Properties.GetProperties(c);
			// Writes one "source<TAB>target" line per key, then one "***key<TAB>value" line per
			// setting; a null target leaves nothing after the tab.
			string mapid = "map" + GetSourceFieldHash();

			// Store field mapping with a hash of mapping field names
			System.IO.StringWriter sw = new System.IO.StringWriter();
			foreach(string key in mapping.Keys) 
			{
				sw.Write(key);
				sw.Write('\t');
				sw.Write((string)mapping[key]);
				sw.Write('\n');
			}
			foreach(string key in settings.Keys) 
			{
				sw.Write("***");
				sw.Write(key);
				sw.Write('\t');
				sw.Write((string)settings[key]);
				sw.Write('\n');
			}
			props.Set(mapid, sw.ToString());
		}

		private void Recall()
		{
			Collection c = collid == 0 ? null : Collection.GetByID(collid);
			if (c == null) return;
			Properties props = Properties.GetProperties(c);
			string mapid = "map" + GetSourceFieldHash();
			// Maps saved for other layouts are applied first and the map for this exact layout
			// last, so its entries win where they overlap.
			foreach (string key in props.Keys) 
				if (key.StartsWith("map") && key != mapid) 
					RecallSingleMapping(props.Get(key, null));
			RecallSingleMapping(props.Get(mapid, null));
		}

		private void RecallSingleMapping(string val)
		{
			if (val == null) return;
			foreach (string line in val.Split('\n'))
            if (line.IndexOf('\t') > 0) 
			{
				string[] parts = line.Split('\t');
				if (parts[0].StartsWith("***")) StoreSetting(parts[0].Substring(3), parts[1]);
				else AddMapping(parts[0], parts[1]);
			}
		}

		private string GetSourceFieldHash()
		{
			System.Text.StringBuilder b = new System.Text.StringBuilder();
			foreach (string s in mapping.Keys) 
			{
				b.Append(s).Append(' ');
			}
			// Hashes the space-joined sorted keys; keys "A" and "B" hash the string "A B ".
			return b.ToString().GetHashCode().ToString();
		}

		public void StoreSetting(string key, string val)
		{
			settings[key] = val;
		}

		public string GetSetting(string key)
		{
			return settings[key] as string;
		}
	}
}
