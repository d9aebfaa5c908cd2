using System;
using System.Web;

namespace Telravio
{
	/// <summary>
	/// The application: starts the core's background jobs, such as the full-text index upkeep.
	/// </summary>
	public class Global : HttpApplication
	{
		protected void Application_Start(object sender, EventArgs e)
		{
			Telravio.Core.Util.InitializeAttribute.RunAll();
		}
	}
}
