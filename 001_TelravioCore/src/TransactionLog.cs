using System;

namespace Telravio.Core
{
	/// <summary>
	/// Writes timestamped entries to the standard error stream, which is the server's log.
	/// </summary>
	public class TransactionLog
	{
		public static readonly TransactionLog Instance = new TransactionLog();

		public void Add(string title, string message)
		{
			Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}: {2}", DateTime.Now, title, message);
		}

		public void AddException(string title, string message, Exception e)
		{
			Add(title, message + ": " + e);
		}
	}
}
