/*
 * Lets users collect overtime and absence records for chosen employees over a date range, review
 * them in a grid, and export them as a semicolon-separated text file or a grouped spreadsheet.
 * ButtonImport_Click stores the dates as shared filters, clears the page's _finalresult3 table and
 * fills it through loadData, which calls AddEmployeeRows once per selected employee. The two export
 * handlers only read _finalresult3, so Consult must run first. On any later request the table, if
 * still set, is rebound to the grid so both exports and paging see the same rows.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web.UI;
using time.track.logic.Dtos;
using Resources = time.track.resources.Resources;
using time.track.utils.Shared;

namespace time.track_portal.ImportExport
{
    /// <summary>
    /// Page built on BasePageExtended, which supplies the access check, alerts, audit, logging and
    /// the TimeTrackLogic, Database, Core and AuxiliarTables members used below.
    /// </summary>
    public class Eticadata : BasePageExtended
    {
        protected System.Web.UI.UpdatePanel UpdatePanel1;
        protected DevExpress.Web.ASPxImage PageHeaderImage;
        protected DevExpress.Web.ASPxLabel PageHeaderLabel;
        protected DevExpress.Web.ASPxButton ButtonImport;
        protected DevExpress.Web.ASPxLabel ASPxLabel2;
        /// <summary>
        /// Employee picker; GetSelectedNodesReport returns the employees that loadData walks.
        /// </summary>
        protected SelectionTree SelectionTree;
        protected DevExpress.Web.ASPxLabel ASPxLabel5;
        protected DevExpress.Web.ASPxDateEdit ASPxDateEdit1;
        protected DevExpress.Web.ASPxLabel ASPxLabel1;
        protected DevExpress.Web.ASPxDateEdit ASPxDateEdit2;
        protected DevExpress.Web.ASPxLabel ASPxLabel3;
        /// <summary>
        /// Export type: value "0" means both overtime and absences, "1" overtime only and "2"
        /// absences only, read as text in AddEmployeeRows and as an integer in BuildExportFile.
        /// </summary>
        protected DevExpress.Web.ASPxRadioButtonList ASPxRadioButtonList1;
        /// <summary>
        /// Only used for absences not exported in days; when checked, durations are rounded up to
        /// whole or half hours.
        /// </summary>
        protected DevExpress.Web.ASPxCheckBox ASPxCheckBoxRound;
        /// <summary>
        /// Grid bound to _finalresult3; BuildExportFile reads the Duracao column back from its
        /// DataSource.
        /// </summary>
        protected DevExpress.Web.ASPxGridView ASPxGridView1;
        protected DevExpress.Web.ASPxButton ButtonCreate;
        protected DevExpress.Web.ASPxButton ASPxButtonCreateExcel;

        protected void Page_Load(object sender, EventArgs e)
        {
            // In the cloud the module flag is always true; otherwise the licence's
            // ModuleExportation flag decides, and a null TimeTrackLogic or licence resolves to
            // false and stops the page.
            if (!ValidateUserAccess(null, !(TimeTrackLogic?.IsCloud() ?? false) ? (TimeTrackLogic?.fLicence?.ModuleExportation ?? false) : true)) return;

            loadLanguageResources();

            if (!IsCallback && !IsPostBack)
            {
                AddViewPageAudit("Eticadata", "");
                // The first request restores the dates last saved by ButtonImport_Click, so the
                // filter survives navigation between pages.
                ASPxDateEdit1.Date = TimeTrackLogic.Logic.EmployeeDetails.StartDateFilters;
                ASPxDateEdit2.Date = TimeTrackLogic.Logic.EmployeeDetails.EndDateFilters;
                LoadInitialData();
            }
            else
            {
                // On postbacks and callbacks the existing rows are rebound, so the grid keeps its
                // data without querying again.
                if (_finalresult3 != null)
                {
                    ASPxGridView1.DataSource = _finalresult3;
                    ASPxGridView1.DataBind();
                }
            }
        }

        private void loadLanguageResources()
        {
            UpdateBreadcrumbText(Resources.Localization.Resx.ImportExport, "Eticadata");
            SetActiveMenuItems("ParentImportExport", "Eticadata");

            ConfigureGridResources(ASPxGridView1);

            ASPxLabel3.Text = Resources.Localization.Resx.ExportType + ":";
            ASPxRadioButtonList1.Items[0].Text = Resources.Localization.Resx.AllM;
            ASPxRadioButtonList1.Items[1].Text = Resources.Localization.Resx.ExtraHours;
            ASPxRadioButtonList1.Items[2].Text = Resources.Localization.Resx.Absences;
            ASPxLabel1.Text = Resources.Localization.Resx.EndDate + ":";
            ASPxLabel5.Text = Resources.Localization.Resx.StartDate + ":";
            ASPxLabel2.Text = Resources.Localization.Resx.Employees + ":";
            ButtonImport.Text = Resources.Localization.Resx.Consult;
            ButtonCreate.Text = Resources.Localization.Resx.CreateFile;
            PageHeaderLabel.Text = "Eticadata";
        }

        private void LoadInitialData()
        {
            BuildFinalTable();
        }

        /// <summary>
        /// Creates the empty result table; the columns are all text except total, a TimeSpan that
        /// the spreadsheet export sums per employee and code.
        /// </summary>
        private void BuildFinalTable()
        {
            _finalresult3 = new DataTable();
            _finalresult3.Columns.Add("Numero", typeof(System.String));
            _finalresult3.Columns.Add("Funcionario", typeof(System.String));
            _finalresult3.Columns.Add("Data", typeof(System.String));
            _finalresult3.Columns.Add("Codigo", typeof(System.String));
            _finalresult3.Columns.Add("Duracao", typeof(System.String));
            _finalresult3.Columns.Add("reason", typeof(System.String));
            _finalresult3.Columns.Add("total", typeof(TimeSpan));
        }

        protected void ButtonImport_Click(object sender, EventArgs e)
        {
            // The comparison uses the full DateTime values; an end date earlier than the start
            // date stops here before any filter is stored.
            if (ASPxDateEdit2.Date < ASPxDateEdit1.Date)
            {
                ShowAlertBox(Resources.Localization.Resx.TheStartDateMayNotExceedTheEndDate, "Error");
                return;
            }

            TimeTrackLogic.Logic.EmployeeDetails.StartDateFilters = ASPxDateEdit1.Date;
            TimeTrackLogic.Logic.EmployeeDetails.EndDateFilters = ASPxDateEdit2.Date;
            // Clear removes the rows but keeps the columns, so loadData appends to a fresh table
            // instead of adding to the previous query.
            _finalresult3.Clear();
            loadData();
            // An empty result still binds, so the grid is emptied as well as the alert being
            // shown.
            if (_finalresult3.Rows.Count == 0) ShowAlertBox(Resources.Localization.Resx.NoDataToDisplayCheckIfHaveCodesParameterized, "Info");
            ASPxGridView1.DataSource = _finalresult3;
            ASPxGridView1.DataBind();
        }

        private void loadData()
        {
            List<EmployeeReportDto> empselected = SelectionTree.GetSelectedNodesReport();

            foreach (EmployeeReportDto emp in empselected)
            {
                AddEmployeeRows(emp.IdEmployees.ToString());
            }
        }

        /// <summary>
        /// Adds overtime rows, then absence rows, for one employee to _finalresult3, depending on
        /// the export type. Each section has its own try, so a failure in one is logged and the
        /// other still runs.
        /// </summary>
        private void AddEmployeeRows(string idEmployee)
        {
            Guid employee = Guid.Parse(idEmployee);

            List<Guid> employee_idlist = new List<Guid>
            {
                employee
            };

            var prof = AuxiliarTables.Employees.FirstOrDefault(e => e.IdEmployees == employee);

            // An id that is not in AuxiliarTables.Employees adds nothing for that employee.
            if (prof == null) return;

            // The range runs from midnight of the start date to the end date passed through
            // GetEndDay; the same bounds are used for every query below.
            DateTime finalstartdate = ASPxDateEdit1.Date.Date;
            DateTime finalenddate = ASPxDateEdit2.Date.GetEndDay();
            bool allM = false;

            // ADITAMENTOS           
            try
            {
                // With "0" the flag makes both the overtime block and the absence block below run.
                if (ASPxRadioButtonList1.Value.ToString().CompareTo("0") == 0)
                {
                    allM = true;
                }

                if (ASPxRadioButtonList1.Value.ToString().CompareTo("1") == 0 || allM)
                {
                    List<ExtraHourDto> al_extrahour = Database.GetExtraHoursListDto(employee_idlist, finalstartdate,
                        finalenddate);

                    if (al_extrahour != null && al_extrahour.Count > 0)
                    {
                        // Day summaries are read only when overtime exists; an overtime entry is
                        // exported only if some summary falls on the same calendar day, unless its
                        // type ignores approval.
                        List<WorkResumeAggregateDto> dayresumes = Database.GetWorkResumeAggregate(
                            employeeIds: employee_idlist,
                            startDate: finalstartdate,
                            endDate: finalenddate,
                            onlyApproved: false,
                            withoutFingerprints: false,
                            onlyMarkingsApproved: true,
                            onlyHoursApproved: true,
                            withoutPresence: false,
                            withAbsenceOrPresence: false,
                            withoutPresenceOrderByEmployee: false);

                        // Per-employee threshold in the same units as Quantity; when positive it
                        // is subtracted from each entry instead of acting as a simple filter.
                        int minExtraH = Core.GetMinExtraHoursToExport(prof);

                        foreach (ExtraHourDto extraHour in al_extrahour)
                        {
                            DateTime dtdate = extraHour.Date;

                            var dr = dayresumes.FirstOrDefault(wr => wr.WorkResume.Date.Date >= dtdate.Date
                                    && wr.WorkResume.Date <= dtdate.GetEndDay());

                            if (!SharedUtils.IsTypeExtraHoursToIgnoreApproved(extraHour.IdTypeExtraHours) && dr is null)
                            {
                                continue;
                            }

                            string value = extraHour.Quantity.ToString();

                            // Example: Quantity 2.5 with threshold 1 gives "1.50". A Quantity
                            // below the threshold, or equal to it and so leaving zero, skips the
                            // entry.
                            if (minExtraH > 0)
                            {
                                try
                                {
                                    if (minExtraH > extraHour.Quantity)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        var total = extraHour.Quantity - minExtraH;

                                        if (total > decimal.Zero) value = string.Format("{0:0.00}", total);
                                        else continue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error("", ex);
                                }
                            }

                            string number;
                            // Prefers the trimmed HR number and falls back to the internal number
                            // when that is blank; the absence block repeats this rule.
                            number = prof.RhEmployeeNumber.Trim();
                            if (number == string.Empty) number = prof.Number.ToString();

                            double dduration = 0;

                            try
                            {
                                // Rounds to one decimal, so "1.50" becomes 1.5. A parse failure is
                                // logged and leaves 0, which the check below then drops.
                                dduration = Math.Round(SharedUtils.GetDouble(value), 1);
                            }
                            catch (Exception ex)
                            {
                                Log.Error("", ex);
                            }

                            // Only positive durations become rows. total holds the same amount as
                            // a TimeSpan, for example 1.5 gives 01:30.
                            if (dduration > 0)
                            {
                                // A type missing from the lookup still gives a row, with an empty
                                // code and reason.
                                var extrahour = AuxiliarTables.TypeExtraHours.FirstOrDefault(x => x.IdTypeExtraHours == extraHour.IdTypeExtraHours);
                                _finalresult3.Rows.Add();
                                _finalresult3.Rows[_finalresult3.Rows.Count - 1]["Numero"] = number;
                                _finalresult3.Rows[_finalresult3.Rows.Count - 1]["Funcionario"] = prof.Name;
                                // Data is a text column; the DateTime is stored as text and
                                // converted back with Convert.ToDateTime when the file is written.
                                _finalresult3.Rows[_finalresult3.Rows.Count - 1]["Data"] = extraHour.Date;
                                _finalresult3.Rows[_finalresult3.Rows.Count - 1]["Codigo"] = extrahour?.Code ?? string.Empty;
                                _finalresult3.Rows[_finalresult3.Rows.Count - 1]["Duracao"] = dduration.ToString("0.0");
                                _finalresult3.Rows[_finalresult3.Rows.Count - 1]["reason"] = extrahour?.Description ?? string.Empty;
                                _finalresult3.Rows[_finalresult3.Rows.Count - 1]["total"] = TimeSpan.FromHours(dduration);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Adding GetEmployeeDatePeriodExtraHours Eticadata Soft", ex);
            }

            try
            {
                if (ASPxRadioButtonList1.Value.ToString().CompareTo("2") == 0 || allM)
                {
                    // Schedules are fetched with one extra day on each side of the range and used
                    // only to turn absences exported in days into fractions of a day.
                    Dictionary<DateTime, ScheduleDto> schedules = this.Core.GetSchedulesDictionary(employee, ASPxDateEdit1.Date.Date.AddDays(-1), ASPxDateEdit2.Date.AddDays(1).GetEndDay(), useCache: false);

                    var al_reasons = Database.GetAbsencesWithReasonListDto(employee_idlist, finalstartdate, finalenddate, null, integratedInExtHrs: 0, 1, true);

                    if (al_reasons != null)
                    {
                        foreach (AbsenceWithReasonDto ab in al_reasons)
                        {
                            TimeSpan ts1 = new TimeSpan(ab.Hours, ab.Minutes, 0);

                            // Negative durations are skipped; a zero-length absence still produces
                            // a row.
                            if (ts1.TotalMinutes < 0) continue;

                            string number;
                            number = prof.RhEmployeeNumber.Trim();
                            if (number == string.Empty) number = prof.Number.ToString();

                            _finalresult3.Rows.Add();
                            _finalresult3.Rows[_finalresult3.Rows.Count - 1]["Numero"] = number;
                            _finalresult3.Rows[_finalresult3.Rows.Count - 1]["Funcionario"] = prof.Name;
                            _finalresult3.Rows[_finalresult3.Rows.Count - 1]["Data"] = ab.StartDate;
                            _finalresult3.Rows[_finalresult3.Rows.Count - 1]["Codigo"] = ab.ReasonCode;
                            _finalresult3.Rows[_finalresult3.Rows.Count - 1]["reason"] = ab.ReasonName;

                            string duration = "";

                            // Absences exported in days count as "1.0" unless a schedule for that
                            // day gives a different minimum of work hours.
                            if (ab.Reason.ExportedInDays)
                            {
                                duration = "1.0";

                                DateTime abStart = ab.StartDate;

                                if (schedules.ContainsKey(abStart.Date) && schedules[abStart.Date].EmployeeHasSchedule)
                                {
                                    DateTime dtworkhours = schedules[abStart.Date].MinWorkHours;

                                    if (dtworkhours.Hour == ts1.Hours && dtworkhours.Minute == ts1.Minutes)
                                    {
                                        duration = "1.0";
                                    }
                                    else
                                    {
                                        // Example: 4 h absent against an 8 h minimum gives 0.5,
                                        // which "{0:.0}" writes as ".5" with no leading zero;
                                        // commas are turned into dots for the file.
                                        TimeSpan workhours = new TimeSpan(dtworkhours.Hour, dtworkhours.Minute, 0);

                                        double result = ts1.TotalHours / workhours.TotalHours;

                                        result = Math.Round(result, 1);
                                        duration = string.Format("{0:.0}", result).Replace(",", ".");
                                    }
                                }
                            }
                            else
                            {
                                // Rounds up to the next half hour: 2:10 becomes "2.5" and 2:45
                                // becomes "3.0". ts1 is rounded as well, so the spreadsheet totals
                                // match the file.
                                if (ASPxCheckBoxRound.Checked)
                                {
                                    if (ts1.Minutes != 0)
                                    {
                                        if (ts1.Minutes > 30)
                                        {
                                            duration = (ts1.Hours + 1).ToString() + ".0";
                                            ts1 = new TimeSpan(ts1.Hours + 1, 0, 0);
                                        }
                                        else
                                        {
                                            duration = ts1.Hours.ToString() + ".5";
                                            ts1 = new TimeSpan(ts1.Hours, 30, 0);
                                        }
                                    }
                                    else
                                    {
                                        duration = ts1.Hours.ToString() + ".0";
                                        ts1 = new TimeSpan(ts1.Hours, 0, 0);
                                    }
                                }
                                else
                                {
                                    // Without rounding, the exact hours are written with two
                                    // decimals, for example 1:20 becomes "1.33".
                                    duration = string.Format("{0:0.00}", ts1.TotalHours).Replace(",", ".");
                                }
                            }

                            _finalresult3.Rows[_finalresult3.Rows.Count - 1]["Duracao"] = duration;
                            // For absences exported in days, total keeps the real hours and not
                            // the day fraction written to Duracao.
                            _finalresult3.Rows[_finalresult3.Rows.Count - 1]["total"] = ts1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Adding GetEmployeeDatePeriodAbsences Eticadata Soft", ex);
            }
        }

        protected void ButtonCreate_Click(object sender, EventArgs e)
        {
            if (_finalresult3.Rows.Count == 0)
            {
                ShowAlertBox(Resources.Localization.Resx.TheTableHasNoData, "Error");
                return;
            }

            BuildExportFile();
        }

        /// <summary>
        /// Writes one line per row of _finalresult3 into the downloads folder, then opens the
        /// file's download URL in a new browser window. The outer try covers building the name and
        /// creating the file; the inner one covers writing the lines.
        /// </summary>
        private void BuildExportFile()
        {
            try
            {
                string filename = "Eticadata_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm") + ".txt";

                // Overtime-only and absence-only exports get a localized prefix; value 0 keeps the
                // plain name.
                switch (Convert.ToInt32(ASPxRadioButtonList1.Value))
                {
                    case 1:
                        filename = Resources.Localization.Resx.ExtraHrs.Replace(" ", "") + filename;
                        break;
                    case 2:
                        filename = Resources.Localization.Resx.Absences + filename;
                        break;
                }

                string f = Path.Combine(TimeTrackLogic.DownloadsPath, filename);

                // The writer is closed in the inner finally, which flushes the lines before the
                // response reaches the browser that opens the file.
                StreamWriter sw = File.CreateText(f);

                try
                {
                    string line;
                    string number;
                    string duration;
                    // The grid's DataSource is the same _finalresult3 table bound on load or
                    // Consult, so index i refers to the same row in both tables.
                    DataTable gridTable = (DataTable)ASPxGridView1.DataSource;

                    for (int i = 0; i < _finalresult3.Rows.Count; i++)
                    {
                        //Numero
                        number = _finalresult3.Rows[i]["Numero"].ToString();

                        // Numbers are left-padded with zeros to at least five characters, so "42"
                        // becomes "00042"; longer numbers are kept whole.
                        for (; number.Length < 5;)
                        {
                            number = "0" + number;
                        }

                        line = number;
                        line += ";";

                        //Data
                        line += Convert.ToDateTime(_finalresult3.Rows[i]["Data"]).ToString("ddMMyyyy");
                        line += ";";

                        //Justificacao
                        line += _finalresult3.Rows[i]["Codigo"].ToString();
                        line += ";";

                        //Duracao
                        duration = gridTable.Rows[i]["Duracao"].ToString();

                        // Durations are padded to six characters, so ".5" becomes "0000.5" and
                        // "1.33" becomes "001.33"; a full line reads like "00042;ddMMyyyy
                        // date;code;0001.5".
                        for (; duration.Length < 6;)
                        {
                            duration = "0" + duration;
                        }

                        line += duration.Replace(",", ".");

                        sw.WriteLine(line);
                        line = string.Empty;
                    }

                    FileInfo fi = new FileInfo(f);

                    // The script only registers if the file exists, and it runs on the client once
                    // this postback returns.
                    if (fi.Exists)
                    {
                        string file = TimeTrackLogic.DownloadsUrl + fi.Name;

                        ScriptManager.RegisterStartupScript(this, GetType(), "OpenWindow", "window.open('" + file + "','_blank');", true);
                    }

                    ShowAlertBox(Resources.Localization.Resx.FileCreatedSuccess, "Success");

                    gridTable?.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Error("BuildExportFile", ex);
                    ShowAlertBox(Resources.Localization.Resx.ErrorCreatingFile, "Error");
                }
                finally
                {
                    sw?.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Error("BuildExportFile", ex);
                ShowAlertBox(Resources.Localization.Resx.ErrorCreatingFile, "Error");
            }
        }

        /// <summary>
        /// Builds a spreadsheet with one row per employee number and code, summing their total
        /// TimeSpans, and opens it from the Excel URL. With no rows nothing happens, and errors are
        /// only logged.
        /// </summary>
        protected void ASPxButtonCreateExcel_Click(object sender, EventArgs e)
        {
            try
            {
                if (_finalresult3 != null && _finalresult3.Rows.Count > 0)
                {
                    string fileName = TimeTrackLogic.ExcelPath + "\\Eticadata_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".xlsx";
                    Log.Debug("FileName: " + fileName);

                    XLWorkbook workbook = new XLWorkbook();
                    
                    DataTable dataTable = new DataTable();
                    dataTable.Columns.Add("Número", typeof(System.String));
                    dataTable.Columns.Add("Nome funcionario", typeof(System.String));
                    dataTable.Columns.Add("Codigo", typeof(System.String));
                    dataTable.Columns.Add("Descrição", typeof(System.String));
                    dataTable.Columns.Add("Quantidade (H)", typeof(TimeSpan));

                    foreach (DataRow dataRow in _finalresult3.Rows)
                    {
                        // The filter doubles single quotes so that numbers or codes containing
                        // them do not break the Select expression.
                        var rows = dataTable.Select($"Número = '{dataRow["Numero"].ToString().Replace("'", "''")}' AND Codigo = '{dataRow["Codigo"].ToString().Replace("'", "''")}'");

                        if (rows.Length == 0)
                        {
                            // The first row of each number and code pair supplies the name and
                            // description kept in the sheet.
                            dataTable.Rows.Add(
                                dataRow["Numero"].ToString(), 
                                dataRow["Funcionario"].ToString(), 
                                dataRow["Codigo"].ToString(), 
                                dataRow["reason"].ToString(), 
                                dataRow["total"]
                                );
                        }
                        else
                        {
                            // Later rows add to the total: 1:30 and 2:00 for the same pair give
                            // 3:30.
                            TimeSpan timeSpan = (TimeSpan)dataRow["total"];
                            rows[0]["Quantidade (H)"] = timeSpan.Add((TimeSpan)rows[0]["Quantidade (H)"]);
                        }
                    }

                    // Add a DataTable to the workbook
                    var worksheet = workbook.Worksheets.Add(dataTable, "Eticadata");
                    // Two rows are inserted above the table: row 1 holds "Periodo" with the start
                    // and end dates, and row 2 stays blank.
                    worksheet.Row(1).InsertRowsAbove(2);
                    worksheet.Row(1).Cell(1).Value = "Periodo";
                    worksheet.Row(1).Cell(2).Value = ASPxDateEdit1.Date;
                    worksheet.Row(1).Cell(3).Value = ASPxDateEdit2.Date;
                    workbook.Worksheet(1).Columns().AdjustToContents();

                    // Save the workbook to a file
                    workbook.SaveAs(fileName);

                    FileInfo fi = new FileInfo(fileName);

                    if (fi.Exists)
                    {
                        string file = TimeTrackLogic.ExcelUrl + fi.Name;
                        ScriptManager.RegisterStartupScript(this, GetType(), "OpenWindow", "window.open('" + file + "','_blank');", true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("", ex);
            }
        }
    }
}
