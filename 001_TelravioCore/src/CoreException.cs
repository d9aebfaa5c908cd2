using System;

namespace Telravio.Core
{
	/// <summary>
	/// An error raised by the Telravio core.
	/// </summary>
	[Serializable]
	public class CoreException : Exception
	{
		public CoreException(string message) : base(message)
		{
		}
	}
}
