using System;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Telravio.Core;

namespace Telravio
{
	/// <summary>
	/// Administers user accounts: a repeater of login patterns above a grid of users, with inline
	/// edit, delete, add and password reset. The grid binds one page at a time. The full list of
	/// matching IDs is kept in ids and survives postbacks in view state.
	/// </summary>
	public class UserAccountsControl : Telravio.UserControls.TelravioUserControl
	{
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
			this.FirstLetterRepeater.ItemCommand += new System.Web.UI.WebControls.RepeaterCommandEventHandler(this.FirstLetterRepeater_ItemCommand);
			this.btnAddNew.Click +=new EventHandler(btnAddNew_Click);
			this.usergrid.ItemCreated += new DataGridItemEventHandler(this.usergrid_ItemCreated);
			this.usergrid.PageIndexChanged += new System.Web.UI.WebControls.DataGridPageChangedEventHandler(this.usergrid_PageIndexChanged);
			this.usergrid.CancelCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.usergrid_CancelCommand);
			this.usergrid.EditCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.usergrid_EditCommand);
			this.usergrid.UpdateCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.usergrid_UpdateCommand);
			this.usergrid.DeleteCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.usergrid_DeleteCommand);
			this.usergrid.ItemDataBound += new System.Web.UI.WebControls.DataGridItemEventHandler(this.usergrid_ItemDataBound);
			this.Load += new System.EventHandler(this.Page_Load);
			this.Init += new System.EventHandler(this.test_Init);
		}
		#endregion
		
		#region Persistent data
		protected override void LoadViewState(object savedState)
		{
			if (savedState!=null)
			{
				base.LoadViewState(savedState);
				// The type checks mean a missing entry leaves the field at its default: ids stays
				// null and newuser stays false.
				if (ViewState["ids"] is int[])
					this.ids = (int[])ViewState["ids"];
				if (ViewState["newuser"] is bool)
					this.newuser = (bool)ViewState["newuser"];
			}
		}
		
		protected override object SaveViewState()
		{
			// The fields are written into ViewState before base.SaveViewState runs, so they are
			// part of the state it returns.
			ViewState["ids"] = this.ids;
			ViewState["newuser"] = this.newuser;
			return base.SaveViewState();
		}
		#endregion

		#region Support for direct DataBind syntax
		/// <summary>
		/// The label string to write when IsAdmin is true.
		/// </summary>
		private string yesmessage = null;
		/// <summary>
		/// The label string to write when IsAdmin is false.
		/// </summary>
		private string nomessage = null;
		/// <summary>
		/// The message to display when the delete button is pressed.
		/// </summary>
		private string confirmdeletemessage = null;
		
		private DataGridItem GetDataGridItem(System.Web.UI.Control control)
		{
			// Walks up from a templated control to its grid row. If no ancestor is a DataGridItem,
			// it ends at the root and returns null.
			while ((!(control is DataGridItem)) && (control.Parent != null))
				control = control.Parent;
			return control as DataGridItem;
		}
		
		/// <summary>
		/// Generate a random password string of eight characters.
		/// </summary>
		private string GeneratePassword()
		{
			string password = "";
			
			// The set holds no vowels and no 0 or 1. Its length is 57.
			string legalChars = "BCDFGHJKLMNPQRSTVWXYZbcdfghjklmnpqrstvwxyz23456789-!$@%&*";
			byte[] randomBytes = new byte[8];
			System.Security.Cryptography.RNGCryptoServiceProvider random = new System.Security.Cryptography.RNGCryptoServiceProvider();
			random.GetBytes(randomBytes);
			// Each random byte picks one character by taking the byte modulo the set length. For
			// example, byte 200 gives index 200 % 57 = 29.
			for (int i = 0; i < 8; i++)
				password+=legalChars.Substring(randomBytes[i] % legalChars.Length,1);

			return password;
		}
		
		/// <summary>
		/// Helper function to query the first letter for which there exist user accounts.
		/// </summary>
		/// <param name="queryusers">True if currentusers should be set to the query results.</param>
		private void QueryUserPatterns(bool queryusers)
		{
			// The returned patterns fill the repeater, and the first one serves as the default
			// filter.
			string[] users = User.GetLoginPatterns(1);
			FirstLetterRepeater.DataSource = users;
			FirstLetterRepeater.DataBind();
			
			// Query all users whose name begins with the user pattern, or all users (none) without one
			if (queryusers)
				QueryUsers((users != null) && users.Length>0 ? users[0] : "");
		}

		/// <summary>
		/// Helper function to query the users with a login matching the filter. 
		/// </summary>
		/// <param name="filter">The filter string such as "A*" or "B*"</param>
		private void QueryUsers(string filter)
		{
			// Stores every matching ID in ids. Only the first page of User objects is cached in
			// currentusers, so BindGrid need not fetch them again. For example, 25 matches with
			// PageSize 10 give 25 IDs and 10 cached users. The grid then goes back to page 0.
			User[] _users = User.GetByLoginPattern(filter);
			ids = new int[_users.Length];
			for (int i=0; i<_users.Length; ++i) 
				ids[i] = _users[i].ID;
				
			// Clear the previously-cached current user set
			currentusers = new User[Math.Min(this.usergrid.PageSize, _users.Length)];
			for (int i=0; i<currentusers.Length; ++i) 
				currentusers[i] = _users[i];
			this.usergrid.CurrentPageIndex = 0;
		}

		/// <summary>
		/// Helper function to bind to the appropriate set of current users.
		/// </summary>
		private void BindGrid()
		{
			// Requires ids to be set unless newuser is true. currentusers is not in view state, so
			// on a postback it is null unless QueryUsers ran in the same request, and the page is
			// then fetched by ID.
			User currentUser = User.CurrentUser();
			User[] _users;
			if (!newuser)
			{
				// Compute the number of items to put on the page
				usergrid.AllowPaging = (ids.Length > usergrid.PageSize);
				if (!usergrid.AllowPaging)
					usergrid.CurrentPageIndex = 0;
				// VirtualItemCount is the total number of matches, not the number of rows bound.
				usergrid.VirtualItemCount = ids.Length;
				usergrid.Columns[5].Visible = User.HasPrivilege(Privilege.Modify, currentUser);
				
				// Bind to the appropriate set of users
				if (currentusers != null)
					_users = currentusers;
				else
				{
					
					int count;
					// Every page but the last is full, and the last page takes the remainder. With
					// 25 IDs, PageSize 10 and PageCount 3, page 2 gets 25 - 20 = 5 users, read
					// from ids[20] to ids[24].
					if (this.usergrid.CurrentPageIndex < this.usergrid.PageCount - 1)
						count = this.usergrid.PageSize;
					else
						count = ids.Length - (this.usergrid.PageCount-1) * this.usergrid.PageSize;
					int[] _ids = new int[count];
					int start = this.usergrid.PageSize * this.usergrid.CurrentPageIndex;
					for (int i = 0; i < count; ++i)
						_ids[i] = ids[i + start];
					_users = User.GetByID(_ids);
				}
			}
			else
			{
				// While adding a new user, there's just one user in the grid (respecting their input)
				_users = new User[] { new User() };
				
				// and the delete button is hidden, and no paging
				usergrid.Columns[5].Visible = false;
				usergrid.AllowPaging = false;
				usergrid.CurrentPageIndex = 0;
				usergrid.VirtualItemCount = 1;
			}
			// An empty result hides the grid, but the add button's visibility is still set below.
			if (_users.Length == 0)
				this.usergrid.Visible = false;
			else
			{	
				this.usergrid.Visible = true;
				// Columns 4, 5 and 6 are the edit, delete and reset-password columns, matching the
				// constants below.
				usergrid.Columns[4].Visible = User.HasPrivilege(Privilege.Modify, currentUser);
				usergrid.Columns[6].Visible = User.HasPrivilege(Privilege.ResetPassword, currentUser);
				this.usergrid.DataSource = _users;
				this.usergrid.DataBind();
			}
			this.btnAddNew.Visible = User.HasPrivilege(Privilege.Modify, currentUser);
		}
		#endregion

		#region Event Handlers
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Only the first request queries. Postbacks rely on ids and newuser from view state.
			if (!IsPostBack)
			{
				QueryUserPatterns(true);
				BindGrid();
			}
		}

		#region User Grid Event Handlers
		/// <summary>
		/// When there's DELETE command on user grid...
		/// </summary>
		private void usergrid_DeleteCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{
			this.usergrid.EditItemIndex = -1;
			
			// Compute the corresponding user ID
			int start = this.usergrid.PageSize * this.usergrid.CurrentPageIndex;
			// The row index plus the page offset gives the entry in ids. For example, row 3 on
			// page 2 with PageSize 10 reads ids[23].
			int id = ids[start + e.Item.ItemIndex];
			User user = User.GetByID(id);
			if (user != null)
			{
				try
				{
					user.Delete();
					// Reloads the list for the deleted login's first letter, which also returns
					// the grid to page 0.
					QueryUsers(user.Login.Substring(0,1));
					BindGrid();
				}
				catch(CoreException err)
				{
					ShowError("UserDeletionFailed", "User deletion failed.");
				}
			}
		}

		/// <summary>
		/// When there's an update command on user grid...
		/// </summary>
		private void usergrid_UpdateCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{
			// Get the Controls where we'll get the data
			string login = (((TableRow)e.Item).Cells[0].FindControl("LoginTextBox") as TextBox).Text;
			string lastname = (((TableRow)e.Item).Cells[1].FindControl("LastNameTextBox") as TextBox).Text;
			string firstname = (((TableRow)e.Item).Cells[1].FindControl("FirstNameTextBox") as TextBox).Text;
			string email = (((TableRow)e.Item).Cells[2].FindControl("EmailTextBox") as TextBox).Text;
			bool admin = (((TableRow)e.Item).Cells[3].FindControl("AdminCheckBox") as CheckBox).Checked;
			User currentUser = User.CurrentUser();
			
			// In new-user mode the edited row is the single blank row, so no ID lookup is needed.
			if (newuser)
			{
				try
				{
					User user = new User();
					user.Login = login;
					user.LastName = lastname;
					user.FirstName = firstname;
					user.Email = email;
					// Only an administrator can change the admin flag. Otherwise the user keeps
					// the flag it already has.
					if (currentUser.Administrator)
						user.Administrator = admin;
					user.Update();
				}
				catch (CoreException err)
				{
					// The new user's row stays open with what was typed
					ShowError("UserCreationFailed", "User creation failed.");
					// Returning here skips the rebind, so the edit row and its typed values stay
					// as they are.
					return;
				}
				
				//
				// Refresh our queries, so that we include the added username in the loginpatterns
				//
				newuser = false;
				// Rebinds the patterns without querying users, then loads the new login's first
				// letter. An empty login gives an empty filter.
				QueryUserPatterns(false);
				QueryUsers(login.Length > 0 ? login.Substring(0,1) : "");
			}
			else
			{
				// Compute the corresponding user ID
				int start = this.usergrid.PageSize * this.usergrid.CurrentPageIndex;

				// Update that user's data
				User user = User.GetByID(ids[start + this.usergrid.EditItemIndex]);
				try
				{
					user.Login = login;
					user.LastName = lastname;
					user.FirstName = firstname;
					user.Email = email;
					if (currentUser.Administrator)
						user.Administrator = admin;
					user.Update();
				}
				catch (CoreException err)
				{
					// The row stays in edit mode with what was typed
					ShowError("UserUpdateFailed", "User update failed.");
					return;
				}
			}

			//
			// Refresh our grid and close it out
			//
			this.usergrid.EditItemIndex = -1;
			BindGrid();
		}

		/// <summary>
		/// When there's an edit command on user grid...
		/// </summary>
		private void usergrid_EditCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{
			// Start editing...
			this.usergrid.EditItemIndex = e.Item.ItemIndex;
			BindGrid();
		}

		/// <summary>
		/// When there's a cancel command on user grid...
		/// </summary>
		private void usergrid_CancelCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{
			// Cancel "new user" operation
			newuser = false;
			
			// Stop editing.
			this.usergrid.EditItemIndex = -1;
			BindGrid();
		}

		private void usergrid_ItemDataBound(object sender, System.Web.UI.WebControls.DataGridItemEventArgs e)
		{
		}

		private void usergrid_ItemCreated(object sender, System.Web.UI.WebControls.DataGridItemEventArgs e)
		{
		}

		/// <summary>
		/// Sets the literal text to the localized yes or no for the administrator flag
		/// </summary>
		protected	void DataBindAdminLiteral(			Object				sender,
														EventArgs		e)
		{
			System.Web.UI.WebControls.Literal literal = sender as System.Web.UI.WebControls.Literal;
			DataGridItem item = GetDataGridItem(literal);
			
			// DataItem is only set while the grid is data binding, so these handlers work only
			// from a DataBinding event.
			User user = (item.DataItem as User);
			
			// The localized strings are looked up once per control instance and reused for every
			// row.
			if (yesmessage == null)
				yesmessage = GetLocalString("Yes", "Yes");
			if (nomessage == null)
				nomessage = GetLocalString("No", "No");
			
			literal.Text = (user.Administrator ? yesmessage : nomessage);
		}

		/// <summary>
		/// Sets the administrator checkbox from the bound user
		/// </summary>
		protected	void DataBindAdminCheckBox(			Object				sender,
														EventArgs		e)
		{
			System.Web.UI.WebControls.CheckBox checkbox = sender as System.Web.UI.WebControls.CheckBox;
			DataGridItem item = GetDataGridItem(checkbox);
			
			User user = (item.DataItem as User);
			
			checkbox.Checked = user.Administrator;
			
			//
			// Make the checkbox only modifiable if the current user is privileged.
			//
			User currentuser = User.CurrentUser();
			// With no current user, the checkbox is disabled.
			checkbox.Enabled = (currentuser != null && currentuser.Administrator);
		}

		/// <summary>
		/// Hides the reset password link on the row whose password is being reset
		/// </summary>
		protected	void DataBindResetPasswordLinkButton(			Object				sender,
																	EventArgs			e)
		{
			System.Web.UI.WebControls.LinkButton button = sender as System.Web.UI.WebControls.LinkButton;
			DataGridItem item = GetDataGridItem(button);
			
			// resetpasswordindex is not in view state. It matches a row only in the request where
			// ResetPasswordLinkButtonClick ran, and it is a row index within the page.
			if (item.ItemIndex == this.resetpasswordindex)
				button.Visible = false;
		}

		/// <summary>
		/// Toggles display of the password reset panel
		/// </summary>
		protected	void DataBindResetPasswordPanel(			Object				sender,
																EventArgs			e)
		{
			System.Web.UI.WebControls.Panel panel = sender as System.Web.UI.WebControls.Panel;
			DataGridItem item = GetDataGridItem(panel);
			
			if (item.ItemIndex == this.resetpasswordindex)
				panel.Visible = true;
		}

		/// <summary>
		/// Attaches a confirmation message to the Delete button
		/// </summary>
		protected	void DataBindDeleteButton(			Object				sender,
															EventArgs		e)
		{
			System.Web.UI.WebControls.LinkButton button = sender as System.Web.UI.WebControls.LinkButton;
			
			if (confirmdeletemessage == null)
				confirmdeletemessage = GetLocalString("ConfirmDelete", "Are you sure you want to delete this user?");
			// Backslashes are escaped before quotes. Doing it the other way round would double the
			// backslash added in front of each quote. For example, It's becomes It\'s inside the
			// single-quoted string. When confirm returns false, the postback is cancelled.
			button.Attributes["onclick"] = "return confirm('" + confirmdeletemessage.Replace("\\", "\\\\").Replace("'", "\\'") + "');";
		}
		
		/// <summary>
		/// Handles the password update, as well as any email notification.
		/// </summary>
		protected void UpdatePasswordButtonClick(object sender, System.EventArgs e)
		{
			System.Web.UI.WebControls.Button button = sender as System.Web.UI.WebControls.Button;
			DataGridItem item = GetDataGridItem(button);
			
			// These controls are looked up among the button's siblings in the reset panel.
			CheckBox emailbutton = button.Parent.FindControl("EmailPasswordCheckBox") as CheckBox;
			RadioButton autogeneratebutton = button.Parent.FindControl("AutogeneratePasswordRadioButton") as RadioButton;
			RadioButton setbutton = button.Parent.FindControl("SetPasswordRadioButton") as RadioButton;
			RadioButton removebutton = button.Parent.FindControl("RemovePasswordRadioButton") as RadioButton;
			TextBox password = button.Parent.FindControl("SetPasswordTextBox") as TextBox;
			
			string newpassword = null;
			if (autogeneratebutton.Checked)
				newpassword = GeneratePassword();
			else if (setbutton.Checked)
				newpassword = password.Text;
			else if (removebutton.Checked)
				newpassword = "";
				
			if (newpassword != null)
			{
				int start = this.usergrid.PageSize * this.usergrid.CurrentPageIndex;

				// Update that user's password
				int id = ids[start + item.ItemIndex];
				User user = User.GetByID(id);
				User curuser = User.CurrentUser();
				if (user != null)
				{
					try
					{
						// The password is changed before any mail is built. Mail is sent only when
						// the box is checked and the user has a non-empty address.
						user.SetPassword(newpassword);
						
						// Send an email notification
						if (emailbutton.Checked && user.Email != null && user.Email.Length>0)
						{
							System.Web.Mail.MailMessage mail = new System.Web.Mail.MailMessage();
							string from, subject, body;
							string templatename = "passwordnotification";
							// The template receives, in order: the new password, the user's full
							// name and email, then the current user's full name and email.
							EmailTemplate.GetEmail(templatename, out from, out subject, out body, new string[] { newpassword, user.FullName, user.Email, curuser.FullName, curuser.Email });

							// and format the mail message
							mail.From = from;
							mail.To = user.Email;
							mail.Subject = subject;
							mail.BodyFormat = System.Web.Mail.MailFormat.Text;
							mail.Body = body;

							// and send it out
							System.Web.Mail.SmtpMail.Send(mail);
						}
						
					}
					catch (CoreException err)
					{
						ShowError("PasswordUpdateFailed", "Password update failed.");
					}
				}
			}
			
			// Refresh our grid
			BindGrid();
		}
		
		/// <summary>
		/// Common routine to toggle password reset mode.
		/// </summary>
		protected void ResetPasswordLinkButtonClick(object sender, System.EventArgs e)
		{
			// Refuse to have two things going on at once
			this.usergrid.EditItemIndex = -1;
			
			System.Web.UI.WebControls.LinkButton button = sender as System.Web.UI.WebControls.LinkButton;
			DataGridItem item = GetDataGridItem(button);
			
			// Remembers the row for this request's bind only. Edit mode was cleared above so that
			// only one row is in a special state.
			resetpasswordindex = item.ItemIndex;
			BindGrid();
		}
		#endregion

		/// <summary>
		/// Switch to newuser mode and show the add new user row for editing.
		/// </summary>
		private	void btnAddNew_Click(	Object		sender,
										EventArgs	e)
		{
			// Explicit refusal to have two separate modes at a time
			newuser = true;
			// The single blank new-user row is row 0, so it opens in edit mode.
			this.usergrid.EditItemIndex = 0;

			BindGrid();
		}

		private void test_Init(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Prepare to update the page index.
		/// </summary>
		private void usergrid_PageIndexChanged(object source, System.Web.UI.WebControls.DataGridPageChangedEventArgs e)
		{
			this.usergrid.CurrentPageIndex = e.NewPageIndex;
			BindGrid();
		}

		/// <summary>
		/// Sort of a hacked version of QueryUsers() and BindGrid(),
		/// but FirstLetterRepeater_ItemCommand() seems to have more
		/// in common with them than it does with QueryUserPatterns().
		/// </summary>
		private void FirstLetterRepeater_ItemCommand(object source, System.Web.UI.WebControls.RepeaterCommandEventArgs e)
		{
			// Refuse to have two separate modes at a time
			newuser = false;
			// Leaves add and edit modes before the list changes underneath them.
			this.usergrid.EditItemIndex = -1;

			// Query all users whose name begins with the user pattern
			QueryUsers((string)e.CommandArgument);
			
			BindGrid();
		}
		#endregion
		
		/// <summary>
		/// Public entry point that leaves add and edit modes and reloads the first pattern's users.
		/// </summary>
		public void Reset()
		{
			newuser = false;
			this.usergrid.EditItemIndex = -1;
			this.QueryUserPatterns(true);
			this.BindGrid();
		}
		
		#region Data fields
		/// <summary>
		/// The list of IDs of currently-viewable users.
		/// </summary>
		private	int[]		ids;
		/// <summary>
		/// The cached users of the current page. Null means they are fetched by ID.
		/// </summary>
		private User[]	currentusers = null;
		/// <summary>
		/// Whether or not a new user is being added.
		/// </summary>
		private	bool		newuser;
		/// <summary>
		/// The index of the user grid item that we're modifying the password of.
		/// </summary>
		private	int		resetpasswordindex = -1;
		#endregion

		#region Magic numbers
		/// <summary>
		/// The index of the login column.
		/// </summary>
		private const	int login_column = 0;
		/// <summary>
		/// The index of the name column.
		/// </summary>
		private const	int name_column = 1;
		/// <summary>
		/// The index of the email address column.
		/// </summary>
		private const	int email_column = 2;
		/// <summary>
		/// The index of the administrator checkbox column.
		/// </summary>
		private const	int admin_column = 3;
		/// <summary>
		/// The index of the Edit button column.
		/// </summary>
		private const	int edit_column = 4;
		/// <summary>
		/// The index of the Delete button column.
		/// </summary>
		private const	int delete_column = 5;
		/// <summary>
		/// The index of the Reset Password button column.
		/// </summary>
		private const	int resetpw_column = 6;
		#endregion
		
		#region Direct links to Controls
		/// <summary>
		/// The add new user button.
		/// </summary>
		protected	LinkButton	btnAddNew;
		/// <summary>
		/// The grid of all user information.
		/// </summary>
		protected	DataGrid		usergrid;
		/// <summary>
		/// The <CODE>Repeater</CODE> control for the set of first letters for which there exist users.
		/// </summary>
		protected	Repeater		FirstLetterRepeater;
		#endregion
	}
}
