<%@ Control Language="C#" Inherits="Telravio.UserAccountsControl" AutoEventWireup="false" %>
<p>
	<asp:Repeater id="FirstLetterRepeater" runat="server">
		<ItemTemplate><asp:LinkButton CommandArgument='<%# Container.DataItem %>' Text='<%# Server.HtmlEncode((string)Container.DataItem) %>' runat="server" /> </ItemTemplate>
	</asp:Repeater>
</p>
<p><asp:LinkButton id="btnAddNew" Text="Add new user" runat="server" /></p>
<asp:DataGrid id="usergrid" AutoGenerateColumns="false" AllowCustomPaging="true" PageSize="10" CellPadding="4" runat="server">
	<PagerStyle Mode="NumericPages" />
	<Columns>
		<asp:TemplateColumn HeaderText="Login">
			<ItemTemplate><%# Server.HtmlEncode((string)Eval("Login")) %></ItemTemplate>
			<EditItemTemplate><asp:TextBox id="LoginTextBox" Text='<%# Eval("Login") %>' runat="server" /></EditItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="Name">
			<ItemTemplate><%# Server.HtmlEncode((string)Eval("FullName")) %></ItemTemplate>
			<EditItemTemplate>First <asp:TextBox id="FirstNameTextBox" Text='<%# Eval("FirstName") %>' runat="server" /><br />Last <asp:TextBox id="LastNameTextBox" Text='<%# Eval("LastName") %>' runat="server" /></EditItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="Email">
			<ItemTemplate><%# Server.HtmlEncode((string)Eval("Email")) %></ItemTemplate>
			<EditItemTemplate><asp:TextBox id="EmailTextBox" Text='<%# Eval("Email") %>' runat="server" /></EditItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="Administrator">
			<ItemTemplate><asp:Literal OnDataBinding="DataBindAdminLiteral" runat="server" /></ItemTemplate>
			<EditItemTemplate><asp:CheckBox id="AdminCheckBox" OnDataBinding="DataBindAdminCheckBox" runat="server" /></EditItemTemplate>
		</asp:TemplateColumn>
		<asp:EditCommandColumn EditText="Edit" UpdateText="Save" CancelText="Cancel" />
		<asp:TemplateColumn>
			<ItemTemplate><asp:LinkButton CommandName="Delete" Text="Delete" OnDataBinding="DataBindDeleteButton" runat="server" /></ItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn>
			<ItemTemplate>
				<asp:LinkButton Text="Reset password" OnClick="ResetPasswordLinkButtonClick" OnDataBinding="DataBindResetPasswordLinkButton" runat="server" />
				<asp:Panel Visible="false" OnDataBinding="DataBindResetPasswordPanel" runat="server">
					<asp:RadioButton id="AutogeneratePasswordRadioButton" GroupName="pw" Checked="true" Text="Generate" runat="server" /><br />
					<asp:RadioButton id="SetPasswordRadioButton" GroupName="pw" Text="Set to" runat="server" />
					<asp:TextBox id="SetPasswordTextBox" runat="server" /><br />
					<asp:RadioButton id="RemovePasswordRadioButton" GroupName="pw" Text="Remove" runat="server" /><br />
					<asp:CheckBox id="EmailPasswordCheckBox" Text="Email the user" runat="server" /><br />
					<asp:Button Text="Change password" OnClick="UpdatePasswordButtonClick" runat="server" />
				</asp:Panel>
			</ItemTemplate>
		</asp:TemplateColumn>
	</Columns>
</asp:DataGrid>
