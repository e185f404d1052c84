/*
 * Lets a user preview and then export time data, such as absences, vacations and extra hours,
 * through a configurable export model group. The Consult button checks the chosen dates, employees
 * and entity types, builds preview rows through DynamicExportEngine and keeps them in the
 * session-backed Employees list, which the grid rebinds on every postback. The Create File button
 * maps each stored row to its group's export model, may add extra F40 lines, and writes a txt or
 * Excel file to the downloads folder before opening it in a new window. Most steps read the
 * selected group from ASPxComboBoxModel, so changing it reloads the type list and option
 * checkboxes and clears the preview, and Create File refuses to run until Consult has produced
 * rows.
 */
using DevExpress.Utils.Extensions;
using DevExpress.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using time.track.logic;
using time.track.logic.Dtos;
using time.track.resources.Resources.Localization;
using time.track.utils;
using time.track.utils.Shared;
using time.track.utils.ReportViewModel;

namespace time.track_portal.ImportExport
{
    public partial class DynamicExport : BasePageExtended
    {
        /// <summary>
        /// Preview rows are kept in session state so the rows built by Consult are still there for
        /// later grid postbacks and for Create File, which exports exactly this list.
        /// </summary>
        public List<DynamicExportReportViewModel> Employees
        {
            get { return GetSessionValue<List<DynamicExportReportViewModel>>("DynamicExportEmployees"); }
            set { SetSessionValue("DynamicExportEmployees", value); }
        }

        /// <summary>
        /// Access is granted when the installation is cloud-based or the licence includes the
        /// export module; otherwise the request stops before any control is set up.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!ValidateUserAccess(null, TimeTrackLogic?.IsCloud() == true || TimeTrackLogic?.fLicence?.ModuleExportation == true))
                return;

            loadLanguageResources();

            // The first GET initializes the filters, group and types. Every postback or callback
            // rebinds the grid from the session list instead, so grid operations still have their
            // data source.
            if (!IsCallback && !IsPostBack)
            {
                AddViewPageAudit("Exportation", string.Empty);
                InitData();
            }
            else
            {
                BindGridView();
            }
        }

        private void loadLanguageResources()
        {
            UpdateBreadcrumbText(Resx.ImportExport, Resx.Exportation);
            SetActiveMenuItems("ParentImportExport", "Exportation");

            ConfigureGridResources(ASPxGridView1);

            PageHeaderLabel.Text = Resx.Exportation;
            ASPxLabelEmployees.Text = Resx.Employees + ":";
            ASPxLabelStartDate.Text = Resx.StartDate + ":";
            ASPxLabelEndDate.Text = Resx.EndDate + ":";

            ASPxLabelModel.Text = Resx.ExportType + ":";
            ASPxLabelTypes.Text = Resx.ExportType + ":";
            ASPxCheckBoxExportVacationsInHours.Text = "Exportar férias em horas";
            ButtonImport.Text = Resx.Consult;
            ButtonCreate.Text = Resx.CreateFile;
            ASPxCheckBoxRoundAbsences.Text = "Arredondar ausências (0.5)";
        }

        private void BindGridView()
        {
            ASPxGridView1.DataSource = Employees;
            ASPxGridView1.DataBind();
        }

        /// <summary>
        /// The order matters: the type list and the option visibility both depend on the group, so
        /// LoadModels must pick a group first. The dates start from filters stored on
        /// EmployeeDetails, which Consult writes back.
        /// </summary>
        private void InitData()
        {
            Employees = new List<DynamicExportReportViewModel>();
            ASPxDateEditStartDate.Date = TimeTrackLogic.Logic.EmployeeDetails.StartDateFilters;
            ASPxDateEditEndDate.Date = TimeTrackLogic.Logic.EmployeeDetails.EndDateFilters;

            LoadModels();
            LoadTypes();
            UpdateDynamicOptionsVisibility();
        }

        /// <summary>
        /// A group named in the query string wins. Otherwise, if the combo has no value, the first
        /// active group is selected, so a non-empty group list always ends with a selection.
        /// </summary>
        private void LoadModels()
        {
            List<ExportModelGroupDto> groups = TimeTrackLogic.Logic.Database.GetActiveExportModelGroupDto();
            ASPxComboBoxModel.DataSource = groups;
            ASPxComboBoxModel.DataBind();

            if (TryGetRequestedExportModelGroup(groups, out Guid requestedGroupId))
            {
                ASPxComboBoxModel.Value = requestedGroupId;
            }
            else if (ASPxComboBoxModel.Value == null && groups != null && groups.Count > 0)
            {
                ASPxComboBoxModel.Value = groups.First().Id;
            }
        }

        /// <summary>
        /// Each query key family is taken from its first present alias, so with
        /// "?idGroup=x&amp;groupName=Primavera" the id "x" fails to parse and matching falls
        /// through to the name, trimmed and case-insensitive. Only ids of groups in the supplied
        /// active list are returned.
        /// </summary>
        private bool TryGetRequestedExportModelGroup(List<ExportModelGroupDto> groups, out Guid idExportModelGroup)
        {
            idExportModelGroup = Guid.Empty;

            if (groups == null || groups.Count == 0)
                return false;

            string idParam = Request.QueryString["idExportModelGroup"] ?? Request.QueryString["idGroup"] ?? Request.QueryString["exportModelGroupId"];
            if (!string.IsNullOrWhiteSpace(idParam) && Guid.TryParse(idParam, out Guid requestedId))
            {
                ExportModelGroupDto byId = groups.FirstOrDefault(x => x.Id == requestedId);
                if (byId != null)
                {
                    idExportModelGroup = byId.Id;
                    return true;
                }
            }

            string groupNameParam = Request.QueryString["exportModelGroupName"] ?? Request.QueryString["groupName"] ?? Request.QueryString["modelName"];
            if (!string.IsNullOrWhiteSpace(groupNameParam))
            {
                string requestedName = groupNameParam.Trim();
                ExportModelGroupDto byName = groups.FirstOrDefault(x => string.Equals((x.Name ?? string.Empty).Trim(), requestedName, StringComparison.OrdinalIgnoreCase));
                if (byName != null)
                {
                    idExportModelGroup = byName.Id;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The list box lives inside the dropdown's template, so it is found by id; if it is
        /// absent, nothing is loaded. All types start selected, and the dropdown's text is then
        /// synced to match.
        /// </summary>
        private void LoadTypes()
        {
            ASPxListBox listBoxTypes = (ASPxListBox)ASPxDropDownEditTypes.FindControl("listBoxTypes");
            if (listBoxTypes == null)
                return;

            List<SimpleItem> items = GetTypeItems();
            listBoxTypes.DataSource = items;
            listBoxTypes.DataBind();

            foreach (ListEditItem item in listBoxTypes.Items)
            {
                item.Selected = true;
            }

            SyncDropDownTextFromListBox(ASPxDropDownEditTypes, "listBoxTypes");
        }

        /// <summary>
        /// Id carries the raw entity type used when reading the selection back; Name is only the
        /// displayed caption.
        /// </summary>
        private class SimpleItem
        {
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
        }

        /// <summary>
        /// Types come from the group's models, trimmed and de-duplicated without regard to case
        /// (the first spelling seen is kept), then sorted. For example, "absences" and " Absences"
        /// give a single item. With no group selected the list is empty.
        /// </summary>
        private List<SimpleItem> GetTypeItems()
        {
            Guid idExportModelGroup = GetSelectedGroupId();
            if (idExportModelGroup == Guid.Empty)
                return new List<SimpleItem>();

            return TimeTrackLogic.Logic.Database.GetExportModelDtoByGroup(idExportModelGroup, true)
                .Where(x => !string.IsNullOrWhiteSpace(x.EntityType))
                .Select(x => x.EntityType.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x)
                .ToList()
                .Select(x => new SimpleItem
                {
                    Id = x,
                    Name = GetEntityTypeText(x)
                })
                .ToList();
        }

        /// <summary>
        /// Preview rows built for the previous group's types are discarded here so Create File
        /// cannot export them under the new group.
        /// </summary>
        protected void ASPxComboBoxModel_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadTypes();
            UpdateDynamicOptionsVisibility();
            Employees = new List<DynamicExportReportViewModel>();
            BindGridView();
        }

        /// <summary>
        /// Each option checkbox is shown only when the selected group can use it, and it is
        /// unchecked when hidden. Code that reads these options also checks Visible in most places,
        /// so a stale checked state has no effect.
        /// </summary>
        private void UpdateDynamicOptionsVisibility()
        {
            Guid idExportModelGroup = GetSelectedGroupId();
            string groupName = string.Empty;
            if (idExportModelGroup != Guid.Empty)
            {
                groupName = TimeTrackLogic.Logic.Database.GetExportModelGroupDto(idExportModelGroup)?.Name ?? string.Empty;
            }

            ASPxCheckBoxCreateF40.Visible = GroupNameSupportsF40(groupName);
            if (!ASPxCheckBoxCreateF40.Visible)
            {
                ASPxCheckBoxCreateF40.Checked = false;
            }
            // The Excel period-header option appears when any model in the group outputs xlsx or
            // xls, and the extra-hours grouping option appears when any model has entity type
            // extra_hours.
            bool hasExcelModel = false;
            bool hasExtraHours = false;
            if (idExportModelGroup != Guid.Empty)
            {
                var models = TimeTrackLogic.Logic.Database.GetExportModelDtoByGroup(idExportModelGroup, true);
                hasExcelModel = models != null && models.Any(m =>
                    string.Equals(m.OutputFormat, "xlsx", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(m.OutputFormat, "xls", StringComparison.OrdinalIgnoreCase));
                hasExtraHours = models != null && models.Any(m =>
                    string.Equals((m.EntityType ?? string.Empty).Trim(), "extra_hours", StringComparison.OrdinalIgnoreCase));
            }

            ASPxCheckBoxExcelPeriodHeader.Visible = hasExcelModel;
            if (!ASPxCheckBoxExcelPeriodHeader.Visible)
            {
                ASPxCheckBoxExcelPeriodHeader.Checked = false;
            }

            ASPxCheckBoxGroupExtraHours.Visible = hasExtraHours;
            if (!ASPxCheckBoxGroupExtraHours.Visible)
            {
                ASPxCheckBoxGroupExtraHours.Checked = false;
            }

            bool hasVacationsExportModel = false;
            // The meal-allowance option depends specifically on the group's txt vacations model
            // containing the vacation_meal_allowance field; a vacations model in another format
            // does not enable it.
            var vacationsModel = TimeTrackLogic.Logic.Database.GetExportModelDto(idExportModelGroup, "vacations", "txt");
            if (vacationsModel != null)
            {
                var fields = TimeTrackLogic.Logic.Database.GetExportModelFieldWithCatalogDtoByModel(vacationsModel.Id, true);
                hasVacationsExportModel = fields != null && fields.Any(x => string.Equals(x.FieldKey, "vacation_meal_allowance", StringComparison.OrdinalIgnoreCase));
            }

            ASPxCheckBoxDiscountMealVacations.Visible = hasVacationsExportModel;
            if (!ASPxCheckBoxDiscountMealVacations.Visible)
            {
                ASPxCheckBoxDiscountMealVacations.Checked = false;
            }
        }

        /// <summary>
        /// The checks run in order: date range, at least one employee node, then at least one type.
        /// The first failure shows its alert and leaves the existing preview untouched.
        /// </summary>
        protected void ButtonImport_Click(object sender, EventArgs e)
        {
            if (ASPxDateEditEndDate.Date < ASPxDateEditStartDate.Date)
            {
                ShowAlertBox(Resx.TheStartDateMayNotExceedTheEndDate, "Error");
                return;
            }

            if (SelectionTree.TreeDeps.GetSelectedNodes().Count == 0)
            {
                ShowAlertBox(Resx.YouMustSelectAtLeastOneEmployee, "Warning");
                return;
            }

            List<string> entityTypes = GetSelectedEntityTypes();
            if (entityTypes.Count == 0)
            {
                ShowAlertBox(Resx.NoDataToDisplayCheckIfHaveCodesParameterized, "Info");
                return;
            }

            // The chosen dates are saved back to the shared filters, so InitData restores them on
            // the next visit.
            TimeTrackLogic.Logic.EmployeeDetails.StartDateFilters = ASPxDateEditStartDate.Date;
            TimeTrackLogic.Logic.EmployeeDetails.EndDateFilters = ASPxDateEditEndDate.Date;

            // The start is truncated to midnight, while the end goes through GetEndDay, so the
            // query covers the whole selected end day.
            DateTime startDate = ASPxDateEditStartDate.Date.Date;
            DateTime endDate = SharedUtils.GetEndDay(ASPxDateEditEndDate.Date);

            GetData(entityTypes, startDate, endDate);
        }

        /// <summary>
        /// The preview is rebuilt from scratch. Rows are appended for each selected type in
        /// selection order and then passed to MergeEmployee before binding.
        /// </summary>
        private void GetData(List<string> selectedTypes, DateTime startDate, DateTime endDate)
        {
            Employees = new List<DynamicExportReportViewModel>();

            List<Guid> idsEmployees = SelectionTree.GetSelectedNodesReport()
                .Select(x => x.IdEmployees)
                .Distinct()
                .ToList();

            // With no employee ids the grid is still rebound, so it shows the now-empty list.
            if (idsEmployees.Count == 0)
            {
                BindGridView();
                return;
            }

            // Only the first aggregate for each employee id is kept, which avoids duplicate-key
            // errors in ToDictionary. Selected ids with no aggregate are still passed to the
            // builders, but the map has no entry for them.
            HashSet<Guid> idsEmployeesSet = new HashSet<Guid>(idsEmployees);
            Dictionary<Guid, EmployeeAggregateDto> employeesById = EmployeeDetails.EmployeeList
                .Where(x => idsEmployeesSet.Contains(x.IdEmployees))
                .GroupBy(x => x.IdEmployees)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (string type in selectedTypes)
            {
                Employees.AddRange(BuildRowsByEntityType(idsEmployees, employeesById, type, startDate, endDate));
            }

            MergeEmployee(Employees);

            if (Employees.Count == 0)
            {
                ShowAlertBox(Resx.NoDataToDisplayCheckIfHaveCodesParameterized, "Info");
            }

            BindGridView();
        }

        /// <summary>
        /// Create File works only from the rows stored by Consult; it does not re-query data. Any
        /// exception is logged and reported as a generic file-creation error.
        /// </summary>
        protected void ButtonCreate_Click(object sender, EventArgs e)
        {
            try
            {
                if (Employees == null || Employees.Count == 0)
                {
                    ShowAlertBox(Resx.TheTableHasNoData, "Error");
                    return;
                }

                Guid idExportModelGroup = GetSelectedGroupId();
                if (idExportModelGroup == Guid.Empty)
                {
                    ShowAlertBox(Resx.ErrorCreatingFile, "Error");
                    return;
                }

                string groupName = TimeTrackLogic.Logic.Database.GetExportModelGroupDto(idExportModelGroup)?.Name ?? "Export";
                var groupModels = TimeTrackLogic.Logic.Database.GetExportModelDtoByGroup(idExportModelGroup, true);
                // The output format and the file-name pattern come from the group's first model.
                // That format is then used for every row's model lookup, so rows whose entity type
                // has no model in that format are skipped.
                string outputFormat = groupModels?.FirstOrDefault()?.OutputFormat ?? "txt";
                string filePattern = groupModels?.FirstOrDefault()?.FileNamePattern ?? (groupName + "_{yyyy_MM_dd_HH_mm}.txt");
                DateTime now = DateTime.Now;
                // Each {…} placeholder is formatted as a DateTime pattern of the current time with
                // the invariant culture. For example, "{yyyy_MM_dd}" becomes the year, month and
                // day joined by underscores. A pattern that throws FormatException is left in the
                // name unchanged.
                string fileName = Regex.Replace(filePattern, @"\{([^}]+)\}", m =>
                {
                    string placeholder = m.Groups[1].Value;
                    try
                    {
                        return now.ToString(placeholder, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        return m.Value;
                    }
                });

                // The file sits directly in the downloads folder, so its public URL is the
                // downloads URL plus the file name.
                string fileByDate = Path.Combine(TimeTrackLogic.DownloadsPath, fileName);
                Utils.EnsureDirectoryExists(fileByDate);

                DynamicExportEngine engine = new DynamicExportEngine(TimeTrackLogic.Logic);
                List<(Guid idExportModel, IDictionary<string, string> values)> lines = new List<(Guid, IDictionary<string, string>)>();

                foreach (DynamicExportReportViewModel row in Employees)
                {
                    ExportModelDto model = TimeTrackLogic.Logic.Database.GetExportModelDto(idExportModelGroup, row.EntityType, outputFormat);
                    if (model == null)
                        continue;

                    // Each row's values are built from the row itself and tied to its entity's
                    // model id, so the generator can lay out each line by that model.
                    lines.Add((model.Id, DynamicExportEngine.BuildValuesForExport(row)));

                    // Extra F40 lines are inserted right after the row that triggers them, keeping
                    // each one next to its source line.
                    if (ASPxCheckBoxCreateF40.Visible && ASPxCheckBoxCreateF40.Checked)
                    {
                        AddF40IfNeeded(lines, model.Id, row);
                    }
                }

                if (string.Equals(outputFormat, "xlsx", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(outputFormat, "xls", StringComparison.OrdinalIgnoreCase))
                {
                    // The Excel period is read from the date editors at click time, not from the
                    // range Consult used. The end date is truncated to midnight here, unlike the
                    // end-of-day value used when building rows.
                    DateTime periodStart = ASPxDateEditStartDate.Date.Date;
                    DateTime periodEnd = ASPxDateEditEndDate.Date.Date;
                    bool groupByPeriodHours = ASPxCheckBoxExcelPeriodHeader.Visible && ASPxCheckBoxExcelPeriodHeader.Checked;
                    engine.GenerateExcelFromModels(lines, fileByDate, periodStart, periodEnd, groupByPeriodHours);
                }
                else
                {
                    engine.GenerateTxtFromModels(lines, fileByDate);
                }

                FileInfo fileInfo = new FileInfo(fileByDate);
                // The download window and the success alert come only when the generator actually
                // created the file.
                if (fileInfo.Exists)
                {
                    string fileUrl = $"{TimeTrackLogic.DownloadsUrl}{fileInfo.Name}";

                    ScriptManager.RegisterStartupScript(this, GetType(), "OpenWindow",
                        $"window.open('{fileUrl}','_blank');", true);
                    ShowAlertBox(Resx.FileCreatedSuccess, "Success");
                }
                else
                {
                    ShowAlertBox(Resx.ErrorCreatingFile, "Error");
                }
            }
            catch (Exception ex)
            {
                Shared.Log.Error("DynamicExport.ButtonCreate_Click", ex);
                ShowAlertBox(Resx.ErrorCreatingFile, "Error");
            }
        }

        /// <summary>
        /// The group-name check is repeated here, so F40 lines are only added for groups whose name
        /// qualifies. Values are rebuilt from the row and then overwritten, so every other field
        /// matches the source line.
        /// </summary>
        private void AddF40IfNeeded(List<(Guid idExportModel, IDictionary<string, string> values)> lines, Guid idExportModel, DynamicExportReportViewModel row)
        {
            if (lines == null || row == null)
                return;

            Guid idSelected = GetSelectedGroupId();
            string groupName = idSelected == Guid.Empty
                ? null
                : TimeTrackLogic.Logic.Database.GetExportModelGroupDto(idSelected)?.Name;
            if (!GroupNameSupportsF40(groupName ?? string.Empty))
                return;

            // An absence adds an F40 line only when its code is one of the five listed, it is not
            // exported in days, and it lasts more than 3 hours. For example, F01 for 4 hours adds
            // a line with quantity "1.00" and hours_flag "1", while exactly 3 hours adds nothing.
            // A missing quantity counts as 0 hours.
            if (string.Equals(row.EntityType, "absences", StringComparison.OrdinalIgnoreCase))
            {
                string absenceCode = (row.Code ?? string.Empty).Trim();
                bool mapsToF40Rule = absenceCode.Equals("F01", StringComparison.OrdinalIgnoreCase)
                    || absenceCode.Equals("F81", StringComparison.OrdinalIgnoreCase)
                    || absenceCode.Equals("F10", StringComparison.OrdinalIgnoreCase)
                    || absenceCode.Equals("F09", StringComparison.OrdinalIgnoreCase)
                    || absenceCode.Equals("F62", StringComparison.OrdinalIgnoreCase);

                if (!mapsToF40Rule)
                    return;
                if (row.ExportedInDays)
                    return;

                double hours = row.Quantity.HasValue ? row.Quantity.Value.TotalHours : 0;
                if (hours <= 3)
                    return;

                IDictionary<string, string> values = DynamicExportEngine.BuildValuesForExport(row);
                values["code"] = "F40";
                values["quantity"] = "1.00";
                values["hours_flag"] = "1";
                lines.Add((idExportModel, values));
                return;
            }

            // Every vacation row gets an F40 line, with hours_flag "0" and quantity "1.00",
            // whatever its code or duration.
            if (string.Equals(row.EntityType, "vacations", StringComparison.OrdinalIgnoreCase))
            {
                IDictionary<string, string> values = DynamicExportEngine.BuildValuesForExport(row);
                values["code"] = "F40";
                values["quantity"] = "1.00";
                values["hours_flag"] = "0";
                lines.Add((idExportModel, values));
            }
        }

        /// <summary>
        /// A fresh engine is created for each type. An empty group id becomes null for the absence
        /// builder. Dispatch is case-insensitive and ignores surrounding spaces, and any type
        /// without a case here yields no rows.
        /// </summary>
        private List<DynamicExportReportViewModel> BuildRowsByEntityType(List<Guid> idsEmployees, Dictionary<Guid, EmployeeAggregateDto> employeesById, string entityType, DateTime startDate, DateTime endDate)
        {
            if (string.IsNullOrWhiteSpace(entityType))
                return new List<DynamicExportReportViewModel>();

            DynamicExportEngine engine = new DynamicExportEngine(TimeTrackLogic.Logic);
            Guid? idExportModelGroup = GetSelectedGroupId();
            if (idExportModelGroup == Guid.Empty) idExportModelGroup = null;

            switch (entityType.Trim().ToLowerInvariant())
            {
                // The end-date and rounding options have no visibility rule, so their checked
                // state is passed as is. The extra-hours and meal options count only when visible.
                case "absences":
                    return engine.BuildAbsenceRows(idsEmployees, employeesById, startDate, endDate,
                        ASPxCheckBoxExportAbsencesWithEndDate.Checked, ASPxCheckBoxRoundAbsences.Checked, idExportModelGroup);

                case "extra_hours":
                    return engine.BuildExtraHoursRows(idsEmployees, employeesById, startDate, endDate,
                        ASPxCheckBoxGroupExtraHours.Visible && ASPxCheckBoxGroupExtraHours.Checked);

                case "vacations":
                    return engine.BuildVacationRows(idsEmployees, employeesById, startDate, endDate,
                        ASPxCheckBoxDiscountMealVacations.Visible && ASPxCheckBoxDiscountMealVacations.Checked,
                        ASPxCheckBoxExportVacationsInHours.Checked);

                default:
                    return new List<DynamicExportReportViewModel>();
            }
        }

        /// <summary>
        /// The combo value is converted through ToString, so both a Guid and a string value parse.
        /// Guid.Empty serves as the "no group" result for all callers.
        /// </summary>
        private Guid GetSelectedGroupId()
        {
            if (ASPxComboBoxModel.Value == null)
                return Guid.Empty;

            if (Guid.TryParse(ASPxComboBoxModel.Value.ToString(), out Guid id))
                return id;

            return Guid.Empty;
        }

        /// <summary>
        /// Selected types are trimmed and de-duplicated without regard to case. An empty result
        /// makes Consult stop with an info alert.
        /// </summary>
        private List<string> GetSelectedEntityTypes()
        {
            return GetDropDownSelectedValues<string>(ASPxDropDownEditTypes, "listBoxTypes")
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Unknown types fall back to the original, untrimmed text, so they still show a caption in
        /// the list.
        /// </summary>
        private static string GetEntityTypeText(string entityType)
        {
            switch ((entityType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "absences":
                    return Resx.Absences;
                case "vacations":
                    return Resx.Vacations;
                case "extra_hours":
                    return Resx.ExtraHours;
                case "night_work":
                    return Resx.NightWork;
                case "movements":
                    return Resx.Movements;
                default:
                    return entityType ?? string.Empty;
            }
        }

        /// <summary>
        /// The match is a case-insensitive substring test, so "Export PRIMAVERA v2" qualifies while
        /// an empty or blank name never does.
        /// </summary>
        private static bool GroupNameSupportsF40(string groupName)
        {
            if (string.IsNullOrWhiteSpace(groupName))
                return false;

            var n = groupName.Trim();
            return n.IndexOf("primavera", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("wintouch", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
