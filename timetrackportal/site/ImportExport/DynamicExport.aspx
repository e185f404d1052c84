<%@ Page Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" Inherits="time.track_portal.ImportExport.DynamicExport" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:UpdatePanel ID="UpdatePanel1" runat="server">
        <ContentTemplate>
            <h1><dx:ASPxImage ID="PageHeaderImage" runat="server" AlternateText="" /> <dx:ASPxLabel ID="PageHeaderLabel" runat="server" /></h1>
            <p><dx:ASPxLabel ID="ASPxLabelModel" runat="server" />
                <dx:ASPxComboBox ID="ASPxComboBoxModel" runat="server" AutoPostBack="true" ValueField="Id" TextField="Name" OnSelectedIndexChanged="ASPxComboBoxModel_SelectedIndexChanged" /></p>
            <p><dx:ASPxLabel ID="ASPxLabelTypes" runat="server" />
                <dx:ASPxDropDownEdit ID="ASPxDropDownEditTypes" runat="server">
                    <DropDownWindowTemplate>
                        <dx:ASPxListBox ID="listBoxTypes" runat="server" ValueField="Id" TextField="Name" />
                    </DropDownWindowTemplate>
                </dx:ASPxDropDownEdit></p>
            <p><dx:ASPxLabel ID="ASPxLabelEmployees" runat="server" /> <uc:SelectionTree ID="SelectionTree" runat="server" /></p>
            <p><dx:ASPxLabel ID="ASPxLabelStartDate" runat="server" /> <dx:ASPxDateEdit ID="ASPxDateEditStartDate" runat="server" />
                <dx:ASPxLabel ID="ASPxLabelEndDate" runat="server" /> <dx:ASPxDateEdit ID="ASPxDateEditEndDate" runat="server" /></p>
            <p><dx:ASPxCheckBox ID="ASPxCheckBoxExportVacationsInHours" runat="server" />
                <dx:ASPxCheckBox ID="ASPxCheckBoxExportAbsencesWithEndDate" runat="server" Text="Exportar ausências com a data de fim" />
                <dx:ASPxCheckBox ID="ASPxCheckBoxRoundAbsences" runat="server" />
                <dx:ASPxCheckBox ID="ASPxCheckBoxExcelPeriodHeader" runat="server" Text="Cabeçalho do período no Excel" />
                <dx:ASPxCheckBox ID="ASPxCheckBoxGroupExtraHours" runat="server" Text="Agrupar horas extra" />
                <dx:ASPxCheckBox ID="ASPxCheckBoxDiscountMealVacations" runat="server" Text="Descontar subsídio de refeição nas férias" />
                <dx:ASPxCheckBox ID="ASPxCheckBoxCreateF40" runat="server" Text="Criar linhas F40" /></p>
            <p><dx:ASPxButton ID="ButtonImport" runat="server" OnClick="ButtonImport_Click" />
                <dx:ASPxButton ID="ButtonCreate" runat="server" OnClick="ButtonCreate_Click" /></p>
            <dx:ASPxGridView ID="ASPxGridView1" runat="server" />
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
