using System;
using Lucene.Net.Documents;
using Lucene.Net.Index;

namespace Telravio.Core
{
	public partial class FullTextIndex
	{
		/// <summary>
		/// Turns database rows into Lucene documents, one per image.
		/// </summary>
		partial class DocumentWriter
		{
			/// <summary>
			/// Stored, tokenized text whose term vectors are kept for the term frequency queries.
			/// </summary>
			internal static readonly Lucene.Net.Documents.FieldType TextWithVectors = new Lucene.Net.Documents.FieldType(TextField.TYPE_STORED) { StoreTermVectors = true };

			public DocumentWriter(DBConnection conn, IndexWriter writer)
			{
				this.conn = conn;
				this.writer = writer;
			}
		}
	}
}
