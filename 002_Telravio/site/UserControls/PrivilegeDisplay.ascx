<%@ Control Language="C#" Inherits="Telravio.UserControls.PrivilegeDisplay" AutoEventWireup="false" %>
<asp:DataGrid id="AccessControlGrid" AutoGenerateColumns="false" CellPadding="4" runat="server">
	<Columns>
		<asp:TemplateColumn HeaderText="Select">
			<ItemTemplate><asp:CheckBox id="SelectCheckBox" runat="server" /></ItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="User or group">
			<ItemTemplate><asp:Image id="UserImage" OnDataBinding="DataBindUserImage" runat="server" /> <asp:Label id="UserLabel" OnDataBinding="DataBindUserLabel" runat="server" /></ItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="Allowed">
			<ItemTemplate><asp:Label id="AllowLabel" OnDataBinding="DataBindAllowLabel" runat="server" /></ItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="Denied">
			<ItemTemplate><asp:Label id="DenyLabel" OnDataBinding="DataBindDenyLabel" runat="server" /></ItemTemplate>
		</asp:TemplateColumn>
	</Columns>
</asp:DataGrid>
