using System;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using Telravio.Core;

namespace Telravio
{
	/// <summary>
	/// The sign-in page.
	/// </summary>
	public class LoginPage : Page
	{
		#region Direct links to Controls
		protected TextBox LoginTextBox;
		protected TextBox PasswordTextBox;
		protected Button LoginButton;
		protected Label ErrorLabel;
		#endregion

		override protected void OnInit(EventArgs e)
		{
			LoginButton.Click += new EventHandler(LoginButton_Click);
			base.OnInit(e);
		}

		private void LoginButton_Click(object sender, EventArgs e)
		{
			if (Core.User.CheckPassword(LoginTextBox.Text, PasswordTextBox.Text))
			{
				// Mono's defaultUrl setting is not read: without a ReturnUrl go to the user accounts
				FormsAuthentication.SetAuthCookie(LoginTextBox.Text, false);
				Response.Redirect(Request.QueryString["ReturnUrl"] == null ? "UserAccounts.aspx" : FormsAuthentication.GetRedirectUrl(LoginTextBox.Text, false));
			}
			else
				ErrorLabel.Visible = true;
		}
	}
}
