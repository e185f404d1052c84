<%@ Page Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" Inherits="time.track_portal.ImportExport.Phc" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:UpdatePanel ID="UpdatePanel1" runat="server">
        <ContentTemplate>
            <h1><dx:ASPxImage ID="PageHeaderImage" runat="server" AlternateText="" /> <dx:ASPxLabel ID="PageHeaderLabel" runat="server" /></h1>
            <p><dx:ASPxLabel ID="ASPxLabel2" runat="server" /> <uc:SelectionTree ID="SelectionTree" runat="server" /></p>
            <p><dx:ASPxLabel ID="ASPxLabel5" runat="server" /> <dx:ASPxDateEdit ID="ASPxDateEdit1" runat="server" />
                <dx:ASPxLabel ID="ASPxLabel1" runat="server" /> <dx:ASPxDateEdit ID="ASPxDateEdit2" runat="server" /></p>
            <p><dx:ASPxLabel ID="ASPxLabel3" runat="server" />
                <dx:ASPxRadioButtonList ID="ASPxRadioButtonList1" runat="server">
                    <asp:ListItem Value="0" Selected="True" />
                    <asp:ListItem Value="1" />
                    <asp:ListItem Value="2" />
                </dx:ASPxRadioButtonList></p>
            <p><dx:ASPxButton ID="ButtonImport" runat="server" OnClick="ButtonImport_Click" />
                <dx:ASPxButton ID="ButtonCreate" runat="server" OnClick="ButtonCreate_Click" /></p>
            <dx:ASPxGridView ID="ASPxGridView1" runat="server" />
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
