using System;

namespace Telravio.Core
{
	public enum FieldType
	{
		Text,
		Date
	}

	/// <summary>
	/// A field of a collection, with its Dublin Core name and element.
	/// </summary>
	[Serializable]
	public class Field
	{
		string name;
		FieldType type;
		string dcname;
		string dcelement;

		public Field(string name, FieldType type, string dcname, string dcelement)
		{
			this.name = name;
			this.type = type;
			this.dcname = dcname;
			this.dcelement = dcelement;
		}

		public string Name
		{
			get { return name; }
		}

		public FieldType Type
		{
			get { return type; }
		}

		public string DCName
		{
			get { return dcname; }
		}

		public string DCElement
		{
			get { return dcelement; }
		}
	}
}
