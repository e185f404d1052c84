/*
 * Base page for the portal. On first use it creates one TimeTrackLogic per session, stores it in
 * session state and exposes its database, core, auxiliary tables and employee details. Export
 * results are also kept in session so a later request can reuse them. Access checks, alerts,
 * breadcrumbs and menu highlighting find master-page controls by ID and do nothing when a control
 * is missing. The remaining helpers read DevExpress list boxes inside drop-downs and regroup
 * export rows by employee.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Web;
using time.track.logic;
using time.track.resources.Resources.Localization;
using time.track.signin;
using time.track.utils.ReportViewModel;

namespace time.track_portal
{
    /// <summary>
    /// The portal's page: access check, session state, alerts, audit and the master page's
    /// breadcrumb and menu.
    /// </summary>
    public class BasePageExtended : Page
    {
        /// <summary>
        /// Passed as the action id of every view-page audit written by AddViewPageAudit.
        /// </summary>
        private const string ViewPageAuditAction = "0b6f3f4e-5c1d-4a8e-9d2b-7e3a1f6c8d90";

        /// <summary>
        /// A static constructor runs once per application domain, before the class is first used,
        /// so log4net is configured from the application's config before any page logs.
        /// </summary>
        static BasePageExtended()
        {
            log4net.Config.XmlConfigurator.Configure();
        }

        public TimeTrackLogic TimeTrackLogic
        {
            get
            {
                // Cached under the key "TimeTrackLogic", so every request in the session shares
                // one instance.
                var timeTrackLogic = GetSessionValue<TimeTrackLogic>("TimeTrackLogic");
                if (timeTrackLogic == null)
                {
                    // Built from the "TimeTrack" connection string and the user signed in at that
                    // moment; the instance keeps that user for the rest of the session.
                    timeTrackLogic = new TimeTrackLogic(ConfigurationManager.ConnectionStrings["TimeTrack"].ConnectionString, SignIn.SignedInUser());
                    SetSessionValue("TimeTrackLogic", timeTrackLogic);
                }
                return timeTrackLogic;
            }
        }

        /// <summary>
        /// Each of these goes through TimeTrackLogic, so the first access in a session also creates
        /// the session's logic.
        /// </summary>
        public Database Database => TimeTrackLogic.Logic.Database;
        public Core Core => TimeTrackLogic.Logic.Core;
        public AuxiliarTables AuxiliarTables => TimeTrackLogic.Logic.AuxiliarTables;
        public EmployeeDetails EmployeeDetails => TimeTrackLogic.Logic.EmployeeDetails;

        /// <summary>Rows of the last Consult, kept for Create file on a later request.</summary>
        protected DataTable _finalresult2
        {
            // GetSessionValue returns null when nothing is stored, so this is null until a Consult
            // has stored rows.
            get => GetSessionValue<DataTable>("_finalresult2");
            set => SetSessionValue("_finalresult2", value);
        }

        /// <summary>
        /// Kept under its own session key and works the same way as _finalresult2.
        /// </summary>
        protected DataTable _finalresult3
        {
            get => GetSessionValue<DataTable>("_finalresult3");
            set => SetSessionValue("_finalresult3", value);
        }

        /// <summary>
        /// Refuses, with an alert and without the page's content, unless the module is enabled and
        /// a user is signed in.
        /// </summary>
        protected bool ValidateUserAccess(string permission = null, bool isModuleEnabled = false)
        {
            // The module check comes first. Because isModuleEnabled defaults to false, a caller
            // that omits it is refused as not licensed even when a user is signed in.
            string refusal = !isModuleEnabled ? Resx.ModuleNotLicensed
                : EmployeeDetails.User == null ? Resx.UserNotSignedIn : null;
            if (refusal == null)
                return true;

            ShowAlertBox(refusal, "Error");
            // Hiding MainContent leaves only the alert on a refused page; with no master page, or
            // no such control, the content stays visible.
            var content = Master?.FindControl("MainContent");
            if (content != null) content.Visible = false;
            return false;
        }

        protected void AddViewPageAudit(string name, string desc = "")
        {
            // Formats the "ViewPage" resource for one language with name as {0} and desc as {1};
            // Trim drops the trailing space that an empty desc can leave.
            string Text(string language) => string.Format(Shared.Rm_GetString("ViewPage", language), name, desc).Trim();
            // EmployeeDetails.User is dereferenced here, so call this only after
            // ValidateUserAccess has passed.
            Core.addSystemAudit(ViewPageAuditAction, Text("PT"), Text("EN"), Text("FR"), Text("ES"), EmployeeDetails.User.IdUsers.ToString(), "Portal");
        }

        protected void UpdateBreadcrumbText(string parent, string page)
        {
            // Encoded so that names containing markup show as text, for example "Import / Export".
            if (Master?.FindControl("Breadcrumb") is Label breadcrumb)
                breadcrumb.Text = HttpUtility.HtmlEncode(parent + " / " + page);
        }

        protected void SetActiveMenuItems(params string[] menuItemIds)
        {
            foreach (var id in menuItemIds)
            {
                // IDs with no matching WebControl on the master page are skipped without error.
                if (Master?.FindControl(id) is WebControl item)
                    item.CssClass = "active";
            }
        }

        protected void ConfigureGridResources(ASPxGridView grid)
        {
            grid.EmptyDataText = Resx.NoDataToDisplay;
        }

        /// <summary>Shows the message in the master page's alert area; type is Error, Warning, Info or Success.</summary>
        protected void ShowAlertBox(string message, string type)
        {
            if (Master?.FindControl("AlertBox") is Label alert)
            {
                alert.Text = HttpUtility.HtmlEncode(message);
                // With type "Error" this gives the CSS class "alert alert-error"; type must not be
                // null.
                alert.CssClass = "alert alert-" + type.ToLowerInvariant();
                alert.Visible = true;
            }
        }

        /// <summary>
        /// A missing key or a value of another type both give default(T); for example, a string
        /// stored under "_finalresult2" reads back as a null DataTable.
        /// </summary>
        protected T GetSessionValue<T>(string key) => Session[key] is T value ? value : default(T);

        protected void SetSessionValue(string key, object value)
        {
            Session[key] = value;
        }

        /// <summary>Names the list box's selected items in the drop-down's text.</summary>
        protected void SyncDropDownTextFromListBox(ASPxDropDownEdit dropDown, string listBoxId)
        {
            // With items A and B selected the text becomes "A; B"; if the list box is not found,
            // the text is left unchanged.
            if (dropDown.FindControl(listBoxId) is ASPxListBox listBox)
                dropDown.Text = string.Join("; ", listBox.Items.Where(x => x.Selected).Select(x => x.Text));
        }

        protected List<T> GetDropDownSelectedValues<T>(ASPxDropDownEdit dropDown, string listBoxId)
        {
            if (!(dropDown.FindControl(listBoxId) is ASPxListBox listBox))
                return new List<T>();
            // Convert.ChangeType turns each value into T, for example the string "5" into the int
            // 5, and throws if it cannot; a missing list box gives an empty list.
            return listBox.Items.Where(x => x.Selected).Select(x => (T)Convert.ChangeType(x.Value, typeof(T))).ToList();
        }

        /// <summary>Brings each employee's rows together, in place, in order of first appearance.</summary>
        protected void MergeEmployee(List<DynamicExportReportViewModel> rows)
        {
            // GroupBy keeps keys in order of first appearance and rows in their original order
            // within each group, so A1, B1, A2 becomes A1, A2, B1. ToList materializes the result
            // before Clear empties the source.
            var merged = rows.GroupBy(x => x.IdEmployee).SelectMany(g => g).ToList();
            rows.Clear();
            rows.AddRange(merged);
        }
    }
}
