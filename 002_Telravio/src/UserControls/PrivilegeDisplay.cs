/*
 * Shows which users and user groups hold privileges on an access-control object, with each one's
 * granted and denied privileges in a grid. A caller sets DataSource and then calls DataBind, which
 * loads and sorts the groups and users and binds them with groups first. The sorted ID arrays are
 * kept in view state, so after a postback GetSelectedUsers and GetSelectedUserGroups can map each
 * row's checkbox back to its ID. The grid's binding expressions call the DataBind* handlers once
 * per row.
 */
using System;
using System.Drawing;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;
using Telravio.Core;

namespace Telravio.UserControls
{
	public class PrivilegeDisplay : TelravioUserControl
	{
		protected DataGrid AccessControlGrid;

		private Telravio.Core.IAccessControl acl = null;
		/// <summary>
		/// Write-only, and nothing is bound until DataBind is called; if it is left null, DataBind
		/// hides the control.
		/// </summary>
		public Telravio.Core.IAccessControl DataSource
		{
			set
			{
				this.acl = value;
			}
		}
		public override void  DataBind()
		{
			if (acl != null)
			{
				// After sorting, the ID list is replaced by the IDs of the fetched users, so
				// userids follows the same order as the user rows in the grid.
				userids = acl.GetPrivilegedUsers();
				Telravio.Core.User[] users = Telravio.Core.User.GetByID(userids);
				if (users != null)
				{
					Array.Sort(users);
					userids = new int[users.Length];
					for (int i = 0; i < userids.Length; i++)
						userids[i] = users[i].ID;
				}
				else
					userids = new int[0];

					
				usergroupids = acl.GetPrivilegedGroups();
				Telravio.Core.UserGroup[] usergroups = Telravio.Core.UserGroup.GetByID(usergroupids);
				if (usergroups != null)
				{
					Array.Sort(usergroups);
					usergroupids = new int[usergroups.Length];
					for (int i = 0; i < usergroupids.Length; i++)
						usergroupids[i] = usergroups[i].ID;
				}
				else
					usergroupids = new int[0];
				
				// Groups are added before users; with 2 groups and 3 users, rows 0-1 are groups
				// and rows 2-4 are users, the layout the selection methods rely on.
				ArrayList items = new ArrayList(userids.Length + usergroupids.Length);
					
				if (usergroups != null)
					items.AddRange(usergroups);
				if (users != null)
					items.AddRange(users);
				
				this.AccessControlGrid.DataSource = items;		
				this.AccessControlGrid.DataBind();
			}
			else
				Visible = false;
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void Page_Load(object sender, System.EventArgs e)
		{
		}

		#region Persistent data
		protected override void LoadViewState(object savedState) 
		{
			if (savedState != null) 
			{ 
				base.LoadViewState(savedState); 
				// Restored here so the selection methods work on a postback where DataBind is not
				// run again.
				this.userids = (int[])ViewState["userids"]; 
				this.usergroupids = (int[])ViewState["usergroupids"]; 
			}
		}

		protected override object SaveViewState() 
		{ 
			ViewState["userids"] = this.userids; 
			ViewState["usergroupids"] = this.usergroupids; 
			return base.SaveViewState(); 
		}
		#endregion

		private int[] userids;
		private int[] usergroupids;

		public int[] GetSelectedUsers()
		{
			ArrayList selected = new ArrayList();
			for (int i = 0; i < userids.Length; ++i)
			{
				// User i sits after all the group rows, so its row index is i plus the group
				// count.
				CheckBox check = AccessControlGrid.Items[i+usergroupids.Length].FindControl("SelectCheckBox") as CheckBox;
				if (check.Checked)
					selected.Add(userids[i]);
			}
			return (int[])selected.ToArray(typeof(int));
		}
		public int[] GetSelectedUserGroups()
		{
			ArrayList selected = new ArrayList();
			for (int i = 0; i < usergroupids.Length; ++i)
			{
				CheckBox check = AccessControlGrid.Items[i].FindControl("SelectCheckBox") as CheckBox;
				if (check.Checked)
					selected.Add(usergroupids[i]);
			}
			return (int[])selected.ToArray(typeof(int));
		}

		#region Support for DataBind expressions
		//
		// Support for DataBind expressions
		//
		private DataGridItem GetDataGridItem(System.Web.UI.Control control)
		{
			// Climbs from a control inside a row to the DataGridItem holding it, and returns null
			// if no ancestor is one.
			while ((!(control is DataGridItem)) && (control.Parent != null))
				control = control.Parent;
			return control as DataGridItem;
		}
		
		/// <summary>
		/// Sets userimage.src to the appropriate user icon.
		/// </summary>
		protected	void DataBindUserImage(			Object				sender,
															EventArgs		e)
		{
			System.Web.UI.WebControls.Image userimage = sender as System.Web.UI.WebControls.Image;
			DataGridItem item = GetDataGridItem(userimage);
			
			// Walks up to the Page so icon paths resolve relative to the page; if no Page is
			// found, the image is hidden.
			System.Web.UI.Control control = Parent;
			while ((control != null) && (!(control is System.Web.UI.Page)))
				control = control.Parent;
			if (control != null)
				if (item.DataItem is User)
					userimage.ImageUrl = control.ResolveUrl("images/usericon.gif");
				else if (item.DataItem is UserGroup)
					userimage.ImageUrl = control.ResolveUrl("images/groupicon.gif");
				else
					userimage.Visible = false;
			else
			   userimage.Visible = false;
		}

		protected	void DataBindUserLabel(			Object				sender,
														EventArgs		e)
		{
			System.Web.UI.WebControls.Label username = sender as System.Web.UI.WebControls.Label;
			DataGridItem item = GetDataGridItem(username);
		
			username.Text = (item.DataItem as IPrivilegeAssignee).GetName();
		}

		protected	void DataBindAllowLabel(			Object				sender,
														EventArgs		e)
		{
			System.Web.UI.WebControls.Label privileges = sender as System.Web.UI.WebControls.Label;
			DataGridItem item = GetDataGridItem(privileges);
		
			Telravio.Core.Privilege allowprivileges = acl.GetGrantedPrivileges(item.DataItem as Telravio.Core.IPrivilegeAssignee);
			// Tests each of the 32 bits of the granted mask; a mask of 5 sets bits 0 and 2 and
			// gives two labels, each followed by a line break.
			for (int i = 0; i < 32; ++i)
			{
				Telravio.Core.Privilege privilege = (Telravio.Core.Privilege)(1 << i);
				if ((allowprivileges & privilege) == privilege)
					privileges.Text += GetPrivilegeLabel(privilege) + "<br />";
			}
			
			// A row with no granted privileges shows a centred dash instead of an empty cell.
			if (privileges.Text == "")
				privileges.Text = "<center>-</center>";
		}

		protected	void DataBindDenyLabel(			Object				sender,
														EventArgs		e)
		{
			System.Web.UI.WebControls.Label privileges = sender as System.Web.UI.WebControls.Label;
			DataGridItem item = GetDataGridItem(privileges);
		
			// The same bit walk as the allow label, over the denied mask.
			Telravio.Core.Privilege denyprivileges = acl.GetDeniedPrivileges(item.DataItem as Telravio.Core.IPrivilegeAssignee);
			for (int i = 0; i < 32; ++i)
			{
				Telravio.Core.Privilege privilege = (Telravio.Core.Privilege)(1 << i);
				if ((denyprivileges & privilege) == privilege)
					privileges.Text += GetPrivilegeLabel(privilege) + "<br />";
			}
			
			if (privileges.Text == "")
				privileges.Text = "<center>-</center>";
		}
		#endregion
	}
}
