namespace time.track_portal.ImportExport
{
    public partial class DynamicExport
    {
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::DevExpress.Web.ASPxImage PageHeaderImage;
        protected global::DevExpress.Web.ASPxLabel PageHeaderLabel;
        protected global::DevExpress.Web.ASPxButton ButtonImport;
        protected global::DevExpress.Web.ASPxLabel ASPxLabelModel;
        protected global::DevExpress.Web.ASPxComboBox ASPxComboBoxModel;
        protected global::DevExpress.Web.ASPxLabel ASPxLabelTypes;
        protected global::DevExpress.Web.ASPxDropDownEdit ASPxDropDownEditTypes;
        protected global::DevExpress.Web.ASPxLabel ASPxLabelEmployees;
        protected SelectionTree SelectionTree;
        protected global::DevExpress.Web.ASPxLabel ASPxLabelStartDate;
        protected global::DevExpress.Web.ASPxDateEdit ASPxDateEditStartDate;
        protected global::DevExpress.Web.ASPxLabel ASPxLabelEndDate;
        protected global::DevExpress.Web.ASPxDateEdit ASPxDateEditEndDate;
        protected global::DevExpress.Web.ASPxCheckBox ASPxCheckBoxExportVacationsInHours;
        protected global::DevExpress.Web.ASPxCheckBox ASPxCheckBoxExportAbsencesWithEndDate;
        protected global::DevExpress.Web.ASPxCheckBox ASPxCheckBoxRoundAbsences;
        protected global::DevExpress.Web.ASPxCheckBox ASPxCheckBoxExcelPeriodHeader;
        protected global::DevExpress.Web.ASPxCheckBox ASPxCheckBoxGroupExtraHours;
        protected global::DevExpress.Web.ASPxCheckBox ASPxCheckBoxDiscountMealVacations;
        protected global::DevExpress.Web.ASPxCheckBox ASPxCheckBoxCreateF40;
        protected global::DevExpress.Web.ASPxGridView ASPxGridView1;
        protected global::DevExpress.Web.ASPxButton ButtonCreate;
    }
}
