/*
 * Lets administrators edit the site-wide access control list. OnInit answers everyone else with a
 * 403, then wires the two buttons and Page_Load. The first load limits the privilege picker to
 * Modify and ResetPassword and binds the list. Add puts the named user or group on the list, and
 * Apply writes the chosen allow and deny sets to every selected user and group. Both handlers bind
 * the list again, so the page shows what was stored.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Telravio.Core;
using Telravio.UserControls;

namespace Telravio
{
	/// <summary>
	/// The site-wide access control list, for administrators.
	/// </summary>
	public class AccessControlPage : Page
	{
		/// <summary>
		/// The privileges this page sets.
		/// </summary>
		private const Privilege relevant = Privilege.Modify | Privilege.ResetPassword;

		#region Direct links to Controls
		protected PrivilegeDisplay AccessControlDisplay;
		protected PrivilegeSelection PrivilegeSelection;
		protected TextBox NameTextBox;
		protected Button AddButton;
		protected Button ApplyButton;
		#endregion

		override protected void OnInit(EventArgs e)
		{
			Core.User user = Core.User.CurrentUser();
			// Response.End stops the request here, so the handlers below are never wired for a
			// non-administrator.
			if (user == null || !user.Administrator)
			{
				Response.StatusCode = 403;
				Response.Write("Only administrators change access control.");
				Response.End();
			}
			AddButton.Click += new EventHandler(AddButton_Click);
			ApplyButton.Click += new EventHandler(ApplyButton_Click);
			Load += new EventHandler(Page_Load);
			base.OnInit(e);
		}

		private void Page_Load(object sender, EventArgs e)
		{
			// Binding happens only on the first load; on a postback the click handlers bind the
			// list after they change it.
			if (!IsPostBack)
			{
				PrivilegeSelection.RelevantPrivileges = relevant;
				PrivilegeSelection.DataBind();
				BindList();
			}
		}

		private void BindList()
		{
			AccessControlDisplay.DataSource = new SiteAccessControl();
			AccessControlDisplay.DataBind();
		}

		private void AddButton_Click(object sender, EventArgs e)
		{
			// The typed name is trimmed first, so stray spaces around it are not passed on.
			SiteAccessControl.Add(NameTextBox.Text.Trim());
			NameTextBox.Text = "";
			BindList();
		}

		/// <summary>
		/// Sets the chosen allow/deny on the selected users and groups.
		/// </summary>
		private void ApplyButton_Click(object sender, EventArgs e)
		{
			foreach (Core.User user in Core.User.GetByID(AccessControlDisplay.GetSelectedUsers()))
				SiteAccessControl.SetPrivileges(user, PrivilegeSelection.GrantedPrivileges, PrivilegeSelection.DeniedPrivileges);
			foreach (UserGroup group in UserGroup.GetByID(AccessControlDisplay.GetSelectedUserGroups()))
				SiteAccessControl.SetPrivileges(group, PrivilegeSelection.GrantedPrivileges, PrivilegeSelection.DeniedPrivileges);
			BindList();
		}
	}
}
