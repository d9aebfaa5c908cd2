using System;
using System.Collections;
using System.Reflection;

namespace Telravio.Core.Util
{
	/// <summary>
	/// Marks a static method without parameters that RunAll calls once at start.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class InitializeAttribute : Attribute
	{
		static bool done = false;

		/// <summary>
		/// Runs every [Initialize] method of the core once; later calls do nothing.
		/// </summary>
		public static void RunAll()
		{
			lock (typeof(InitializeAttribute))
			{
				if (done) return;
				done = true;
				foreach (Type t in typeof(InitializeAttribute).Assembly.GetTypes())
					foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
						if (m.IsDefined(typeof(InitializeAttribute), false)) m.Invoke(null, null);
			}
		}
	}

	public class IntegerListTools
	{
		/// <summary>
		/// Returns the values found in both lists, in ascending order.
		/// </summary>
		public static int[] Intersect(int[] a, int[] b)
		{
			Hashtable h = new Hashtable();
			foreach (int i in b) h[i] = null;
			ArrayList r = new ArrayList();
			foreach (int i in a) if (h.ContainsKey(i))
			{
				r.Add(i);
				h.Remove(i);
			}
			r.Sort();
			return (int[])r.ToArray(typeof(int));
		}
	}
}
