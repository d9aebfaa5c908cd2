<%@ Page Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="t" TagName="UserAccounts" Src="UserAccountsControl.ascx" %>
<!DOCTYPE html>
<html>
<head><title>Telravio: user accounts</title></head>
<body>
	<form runat="server">
		<p><b>User accounts</b> | <a href="AccessControl.aspx">Access control</a></p>
		<t:UserAccounts id="UserAccounts" runat="server" />
	</form>
</body>
</html>
