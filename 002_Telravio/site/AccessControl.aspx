<%@ Page Language="C#" Inherits="Telravio.AccessControlPage" AutoEventWireup="false" %>
<%@ Register TagPrefix="t" TagName="PrivilegeDisplay" Src="UserControls/PrivilegeDisplay.ascx" %>
<%@ Register TagPrefix="t" TagName="PrivilegeSelection" Src="UserControls/PrivilegeSelection.ascx" %>
<!DOCTYPE html>
<html>
<head><title>Telravio: access control</title></head>
<body>
	<form runat="server">
		<p><a href="UserAccounts.aspx">User accounts</a> | <b>Access control</b></p>
		<t:PrivilegeDisplay id="AccessControlDisplay" runat="server" />
		<p>Add a user (login) or group (title): <asp:TextBox id="NameTextBox" runat="server" /> <asp:Button id="AddButton" Text="Add" runat="server" /></p>
		<p>For the selected users and groups:</p>
		<t:PrivilegeSelection id="PrivilegeSelection" runat="server" />
		<p><asp:Button id="ApplyButton" Text="Apply" runat="server" /></p>
	</form>
</body>
</html>
