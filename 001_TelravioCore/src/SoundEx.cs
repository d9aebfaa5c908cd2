using System;
using System.Text;

namespace Telravio.Core
{
	/// <summary>
	/// Compares words by how they sound (American Soundex).
	/// </summary>
	public class SoundEx
	{
		const string CODES = "01230120022455012623010202";

		/// <summary>
		/// The letter and three digits, e.g. "R163" for Robert; "" for a word without letters.
		/// </summary>
		public static string GetCode(string word)
		{
			StringBuilder b = new StringBuilder();
			char last = ' ';
			foreach (char ch in word.ToUpperInvariant())
			{
				if (ch < 'A' || ch > 'Z') continue;
				char code = CODES[ch - 'A'];
				if (b.Length == 0) b.Append(ch);
				else if (code != '0' && code != last) b.Append(code);
				if (ch != 'H' && ch != 'W') last = code;
				if (b.Length == 4) break;
			}
			return b.Length == 0 ? "" : b.ToString().PadRight(4, '0');
		}

		/// <summary>
		/// Zero when both words sound alike.
		/// </summary>
		public static int Compare(string a, string b)
		{
			return string.Compare(GetCode(a), GetCode(b), StringComparison.Ordinal);
		}
	}
}
