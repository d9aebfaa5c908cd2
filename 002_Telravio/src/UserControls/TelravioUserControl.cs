using System;
using System.Web;
using System.Web.UI;
using Telravio.Core;

namespace Telravio.UserControls
{
	/// <summary>
	/// Base of the site's user controls: texts and error messages.
	/// </summary>
	public class TelravioUserControl : UserControl
	{
		/// <summary>
		/// The text for the key; no translations ship, so this is the default.
		/// </summary>
		protected string GetLocalString(string key, string defaultvalue)
		{
			return defaultvalue;
		}

		/// <summary>
		/// The message that Render writes above the control, if any.
		/// </summary>
		private string error;

		/// <summary>
		/// Shows the message at the top of the control.
		/// </summary>
		protected void ShowError(string key, string defaultvalue)
		{
			error = GetLocalString(key, defaultvalue);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (error != null)
				writer.Write("<p class=\"error\">" + HttpUtility.HtmlEncode(error) + "</p>");
			base.Render(writer);
		}

		protected string GetPrivilegeLabel(Privilege privilege)
		{
			return GetLocalString("Privilege" + privilege, privilege == Privilege.ResetPassword ? "Reset password" : privilege.ToString());
		}
	}
}
