<%@ Control Language="C#" Inherits="Telravio.UserControls.PrivilegeSelection" AutoEventWireup="false" %>
<asp:DataGrid id="PrivilegeGrid" AutoGenerateColumns="false" CellPadding="4" runat="server">
	<Columns>
		<asp:TemplateColumn HeaderText="Privilege">
			<ItemTemplate><asp:Label id="Label" Text='<%# Eval("Label") %>' runat="server" /></ItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="Allow">
			<ItemTemplate><asp:CheckBox id="allow" Checked='<%# Eval("Granted") %>' runat="server" /></ItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="Deny">
			<ItemTemplate><asp:CheckBox id="deny" Checked='<%# Eval("Denied") %>' runat="server" /></ItemTemplate>
		</asp:TemplateColumn>
	</Columns>
</asp:DataGrid>
