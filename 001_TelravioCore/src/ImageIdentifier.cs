/*
 * A value type pairing an image ID with its collection ID; equality, hashing and the
 * "collection:id" text all use both numbers.
 */
using System;

namespace Telravio.Core
{
	/// <summary>
	/// Identifies an image by its ID within its collection; compares by value.
	/// </summary>
	[Serializable]
	public struct ImageIdentifier
	{
		int id;
		int collectionid;

		public ImageIdentifier(int id, int collectionid)
		{
			this.id = id;
			this.collectionid = collectionid;
		}

		public int ID
		{
			get { return id; }
		}

		public int CollectionID
		{
			get { return collectionid; }
		}

		public override string ToString()
		{
			return collectionid + ":" + id;
		}

		public override bool Equals(object o)
		{
			// Boxed values of other types are never equal; otherwise this defers to the ==
			// operator.
			return o is ImageIdentifier && this == (ImageIdentifier)o;
		}

		public override int GetHashCode()
		{
			// Shifting the collection ID keeps it apart from small image IDs: id 5 in collection 2
			// hashes to 5 ^ 131072 = 131077.
			return id ^ (collectionid << 16);
		}

		public static bool operator ==(ImageIdentifier a, ImageIdentifier b)
		{
			return a.id == b.id && a.collectionid == b.collectionid;
		}

		public static bool operator !=(ImageIdentifier a, ImageIdentifier b)
		{
			return !(a == b);
		}
	}
}
