/*
 * Presents one grid row for each privilege bit set in RelevantPrivileges, with allow and deny
 * values taken from GrantedPrivileges and DeniedPrivileges. DataBind builds the rows in ascending
 * bit order. Only the relevant mask is kept in view state. On postback, Page_Load maps each row
 * back to its bit and folds the checked boxes into the granted and denied masks, which callers
 * then read.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;
using Telravio.Core;

namespace Telravio.UserControls
{
	public class PrivilegeSelection : TelravioUserControl
	{
		protected DataGrid PrivilegeGrid;

		private Telravio.Core.Privilege relevant = Privilege.None;
		public Telravio.Core.Privilege RelevantPrivileges
		{
			get
			{
				return this.relevant;
			}
			set
			{
				this.relevant = value;
			}
		}
		private Telravio.Core.Privilege granted = Privilege.None;
		public Telravio.Core.Privilege GrantedPrivileges
		{
			get
			{
				return this.granted;
			}
			set
			{
				this.granted = value;
			}
		}
		private Telravio.Core.Privilege denied = Privilege.None;
		public Telravio.Core.Privilege DeniedPrivileges
		{
			get
			{
				return this.denied;
			}
			set
			{
				this.denied = value;
			}
		}
		
		/// <summary>
		/// Row data for the grid; the read-only properties give binding expressions access to the
		/// fields.
		/// </summary>
		protected struct PrivilegeSelectionEntry
		{
			public string label;
			public bool granted;
			public bool denied;

			public string Label
			{
				get
				{
					return this.label;
				}
			}
			public bool Granted
			{
				get
				{
					return this.granted;
				}
			}
			public bool Denied
			{
				get
				{
					return this.denied;
				}
			}
		}
		
		public override void  DataBind()
		{
			base.DataBind ();
			ArrayList items = new ArrayList();
			// One entry per set bit, lowest first; a relevant mask of 10 (bits 1 and 3) yields two
			// rows, for privileges 2 and 8.
			for (int i = 0; i < 32; ++i)
			{
				Privilege privilege = (Privilege)(1 << i);
				if ((this.relevant & privilege) == privilege)
				{
					PrivilegeSelectionEntry item = new PrivilegeSelectionEntry();
					item.label = GetPrivilegeLabel(privilege);
					item.granted = ((this.granted & privilege) == privilege);
					item.denied = ((this.denied & privilege) == privilege);
					items.Add(item);
				}
			}
			PrivilegeGrid.DataSource = items;
			PrivilegeGrid.DataBind();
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
		
		#region Persistent data
		protected override void LoadViewState(object savedState) 
		{
			if (savedState != null) 
			{ 
				base.LoadViewState(savedState); 
				this.relevant = (Telravio.Core.Privilege)ViewState["relevant"]; 
			}
		}

		protected override object SaveViewState() 
		{ 
			ViewState["relevant"] = this.relevant; 
			return base.SaveViewState(); 
		}
		#endregion

		private void Page_Load(object sender, System.EventArgs e)
		{
			if (IsPostBack)
			{
				for (int i = 0; i < PrivilegeGrid.Items.Count; ++i)
				{
					CheckBox allow = PrivilegeGrid.Items[i].FindControl("allow") as CheckBox;
					CheckBox deny = PrivilegeGrid.Items[i].FindControl("deny") as CheckBox;
					
					// Finds the bit for row i by counting set relevant bits until the count
					// reaches i; with a mask of 10 and i = 1, counting stops at j = 3, leaving
					// privilege = 8.
					int cnt = -1;
					int j = 0;
					Telravio.Core.Privilege privilege = (Telravio.Core.Privilege)0;
					for (; (cnt < i) && (j < 32); ++j)
					{
						privilege = (Telravio.Core.Privilege)(1 << j);
						if ((this.relevant & privilege) == privilege)
							cnt++;
					}
					// Fewer relevant bits than grid rows means the mask from view state does not
					// match the rendered rows.
					if (cnt < i)
						throw new System.Exception("Inconsistent relevant privileges");
							
					// Deny wins over allow, so a row with both boxes checked only adds to the
					// denied mask; bits are only added here, never cleared.
					if (deny.Checked)
						denied |= privilege;
					else if (allow.Checked)
						granted |= privilege;
				}
			}
		}
	}
}
