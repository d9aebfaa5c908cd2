<%@ Page Language="C#" Inherits="Telravio.LoginPage" AutoEventWireup="false" %>
<!DOCTYPE html>
<html>
<head><title>Telravio: sign in</title></head>
<body>
	<form runat="server">
		<h1>Sign in</h1>
		<p>Login <asp:TextBox id="LoginTextBox" runat="server" /></p>
		<p>Password <asp:TextBox id="PasswordTextBox" TextMode="Password" runat="server" /></p>
		<asp:Label id="ErrorLabel" Visible="false" ForeColor="Red" runat="server">Wrong login or password.</asp:Label>
		<p><asp:Button id="LoginButton" Text="Sign in" runat="server" /></p>
	</form>
</body>
</html>
