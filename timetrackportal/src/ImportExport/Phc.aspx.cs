/*
 * Builds a fixed-width text export of employees' overtime and absences for a chosen date range and
 * employee selection. Page_Load checks access and sets the localized labels. On the first request
 * it also restores the saved date filters and creates the empty result table; later requests
 * rebind whatever rows _finalresult2 holds. ButtonImport_Click validates the dates, audits the
 * query and fills _finalresult2 through loadData and AddEmployeeRows, one employee at a time.
 * ButtonCreate_Click then writes those rows as padded text lines to a file in the downloads folder
 * and opens it in a new browser window, so a consult must come before a file can be created.
 */
using DevExpress.Utils;
using DevExpress.Web;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web.UI;
using time.track.logic;
using time.track.logic.Dtos;
using time.track.resources.Resources.Localization;
using time.track.utils.Shared;
using Log4NetLog = time.track.utils.Shared.Log;

namespace time.track_portal.ImportExport
{
    public class Phc : BasePageExtended
    {
        protected UpdatePanel UpdatePanel1;
        protected ASPxImage PageHeaderImage;
        protected ASPxLabel PageHeaderLabel;
        protected ASPxButton ButtonImport;
        protected ASPxLabel ASPxLabel2;
        protected SelectionTree SelectionTree;
        protected ASPxLabel ASPxLabel5;
        protected ASPxDateEdit ASPxDateEdit1;
        protected ASPxLabel ASPxLabel1;
        protected ASPxDateEdit ASPxDateEdit2;
        protected ASPxLabel ASPxLabel3;
        protected ASPxRadioButtonList ASPxRadioButtonList1;
        protected ASPxGridView ASPxGridView1;
        protected ASPxButton ButtonCreate;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Access needs either a cloud installation or a licence with the exportation module.
            // The null-conditionals make a missing logic object or licence count as disabled
            // instead of throwing. When the check fails, the rest of the page setup is skipped.
            if (!ValidateUserAccess(isModuleEnabled: TimeTrackLogic?.IsCloud() == true ||
                                                     TimeTrackLogic?.fLicence?.ModuleExportation == true))
            { 
                return;
            }

            // Labels are set on every request, including postbacks and callbacks.
            loadLanguageResources();

            // Only the first plain request reads the date filters kept on EmployeeDetails, so the
            // range from an earlier consult is shown again.
            if (!IsCallback && !IsPostBack)
            {
                AddViewPageAudit("PhcManagementSoftware");

                ASPxDateEdit1.Date = TimeTrackLogic.Logic.EmployeeDetails.StartDateFilters;
                ASPxDateEdit2.Date = TimeTrackLogic.Logic.EmployeeDetails.EndDateFilters;

                LoadInitialData();
            }
            else
            {
                // Later requests rebind the last consulted rows so the grid keeps showing them;
                // when _finalresult2 is null, nothing is bound.
                if (_finalresult2 != null)
                {
                    ASPxGridView1.DataSource = _finalresult2;
                    ASPxGridView1.DataBind();
                }
            }
        }

        private void loadLanguageResources()
        {
            UpdateBreadcrumbText(Resx.ImportExport, Resx.PhcManagementSoftware);
            SetActiveMenuItems("ParentImportExport", "PHCfile");

            ConfigureGridResources(ASPxGridView1);

            PageHeaderLabel.Text = Resx.PhcManagementSoftware;

            ASPxLabel3.Text = Resx.ExportType + ":";
            // The item order must match the values tested in AddEmployeeRows and BuildExportFile:
            // "0" for both kinds, "1" for overtime, "2" for absences.
            ASPxRadioButtonList1.Items[0].Text = Resx.AllM;
            ASPxRadioButtonList1.Items[1].Text = Resx.ExtraHours;
            ASPxRadioButtonList1.Items[2].Text = Resx.Absences;

            ASPxLabel1.Text = Resx.EndDate + ":";
            ASPxLabel5.Text = Resx.StartDate + ":";
            ASPxLabel2.Text = Resx.Employees + ":";
            ButtonImport.Text = Resx.Consult;
            ButtonCreate.Text = Resx.CreateFile;
        }

        private void LoadInitialData()
        {
            BuildFinalTable();
        }

        /// <summary>
        /// Every column is a string, so values are already formatted when rows are added.
        /// BuildExportFile reads the columns back by these names.
        /// </summary>
        private void BuildFinalTable()
        {
            _finalresult2 = new DataTable();
            _finalresult2.Columns.Add("company", typeof(string));
            _finalresult2.Columns.Add("numberEmployee", typeof(string));
            _finalresult2.Columns.Add("nameEmployee", typeof(string));
            _finalresult2.Columns.Add("date", typeof(string));
            _finalresult2.Columns.Add("type", typeof(string));
            _finalresult2.Columns.Add("quantity", typeof(string));
            _finalresult2.Columns.Add("factor", typeof(string));
            _finalresult2.Columns.Add("code", typeof(string));
            _finalresult2.Columns.Add("codeDepartment", typeof(string));
        }

        protected void ButtonImport_Click(object sender, EventArgs e)
        {
            // Equal start and end dates are accepted; only an end date before the start date is
            // rejected.
            if (ASPxDateEdit2.Date < ASPxDateEdit1.Date)
            {
                ShowAlertBox(Resx.TheStartDateMayNotExceedTheEndDate, "Error");
                return;
            }

            // The range is saved back, so the next first load of the page starts from it.
            TimeTrackLogic.Logic.EmployeeDetails.StartDateFilters = ASPxDateEdit1.Date;
            TimeTrackLogic.Logic.EmployeeDetails.EndDateFilters = ASPxDateEdit2.Date;

            // Limpa tabela
            _finalresult2.Clear();

            // The same resource key is formatted in four languages with the export type text, the
            // employee selection text and both date texts. The selection and date texts come from
            // the controls, so they are the same in all four.
            string descPT = string.Format(Shared.Rm_GetString("ConsultPhc", "PT"), Shared.Rm_GetString("PhcManagementSoftware", "PT"), ASPxRadioButtonList1.SelectedItem.Text, SelectionTree.DdNodes.Text, ASPxDateEdit1.Text, ASPxDateEdit2.Text);
            string descEN = string.Format(Shared.Rm_GetString("ConsultPhc", "EN"), Shared.Rm_GetString("PhcManagementSoftware", "EN"), ASPxRadioButtonList1.SelectedItem.Text, SelectionTree.DdNodes.Text, ASPxDateEdit1.Text, ASPxDateEdit2.Text);
            string descFR = string.Format(Shared.Rm_GetString("ConsultPhc", "FR"), Shared.Rm_GetString("PhcManagementSoftware", "FR"), ASPxRadioButtonList1.SelectedItem.Text, SelectionTree.DdNodes.Text, ASPxDateEdit1.Text, ASPxDateEdit2.Text);
            string descES = string.Format(Shared.Rm_GetString("ConsultPhc", "ES"), Shared.Rm_GetString("PhcManagementSoftware", "ES"), ASPxRadioButtonList1.SelectedItem.Text, SelectionTree.DdNodes.Text, ASPxDateEdit1.Text, ASPxDateEdit2.Text);
            // The fixed audit identifier is also used when the file is created, together with the
            // current user's id and "Portal" as origin.
            TimeTrackLogic.Logic.Core.addSystemAudit("4a6e396f-1d89-4f5d-b315-097aa408b859", descPT, descEN, descFR, descES, TimeTrackLogic.Logic.EmployeeDetails.User.IdUsers.ToString(), "Portal");

            // Rows are appended to the table cleared just above, so each consult replaces the
            // previous result.
            loadData();

            // se não tiver dados a tabela fica vazia
            if (_finalresult2.Rows.Count == 0)
            {
                // An empty result is still bound below, which clears any rows left in the grid.
                ShowAlertBox(Resx.NoDataToDisplayCheckIfHaveCodesParameterized, "Info");
            }

            ASPxGridView1.DataSource = _finalresult2;
            ASPxGridView1.DataBind();
        }

        private void loadData()
        {
            // Rows are grouped per employee in selection order: first that employee's overtime,
            // then their absences.
            foreach (EmployeeReportDto p in SelectionTree.GetSelectedNodesReport())
            {
                AddEmployeeRows(p.IdEmployees.ToString());
            }
        }

        /// <summary>
        /// Appends rows for one employee according to the export type. Overtime rows get type "02"
        /// and absence rows get type "01". Each part has its own try/catch, so an error while
        /// reading overtime is logged and absences are still added.
        /// </summary>
        private void AddEmployeeRows(string idEmployee)
        {
            // Guid.Parse sits outside both try blocks, so a malformed id throws up to
            // ButtonImport_Click.
            Guid id = Guid.Parse(idEmployee);

            List<Guid> selectedEmployees = new List<Guid>();
            selectedEmployees.Add(id);

            // An employee missing from AuxiliarTables.Employees adds no rows.
            var employeeDto = AuxiliarTables.Employees.FirstOrDefault(e => e.IdEmployees == id);
            if (employeeDto == null)
            {
                return;
            }
            DateTime startDate = ASPxDateEdit1.Date.Date;
            DateTime endDate = ASPxDateEdit2.Date.GetEndDay();
            bool allM = false;

            #region Load Dtos
            try
            {
                // A null Value would throw in ToString; the catch below logs it and no overtime is
                // added.
                if (ASPxRadioButtonList1.Value.ToString().CompareTo("0") == 0)
                {
                    allM = true;
                }
                // Load ExtraHoursList
                if (ASPxRadioButtonList1.Value.ToString().CompareTo("1") == 0 || allM)
                {
                    List<ExtraHourDto> extraHoursListDto = Database.GetExtraHoursListDto(selectedEmployees, startDate, endDate);
                    if (extraHoursListDto != null && extraHoursListDto.Count > 0)
                    {
                        // The aggregate is fetched once per employee and is used only to check
                        // whether a work resume exists on an overtime's processing date.
                        List<WorkResumeAggregateDto> workResumeAggregateDtos = Database.GetWorkResumeAggregate(selectedEmployees, startDate, endDate, false, false, true, true, false, false, false);

                        int minExtraHoursToExport = Core.GetMinExtraHoursToExport(employeeDto);
                        foreach (ExtraHourDto extraHour in extraHoursListDto)
                        {
                            // An overtime is kept if SharedUtils.IsTypeExtraHoursToIgnoreApproved
                            // returns true for its type, or if a work resume has the same date as
                            // DateOfProccess. Otherwise it is skipped.
                            if (!SharedUtils.IsTypeExtraHoursToIgnoreApproved(extraHour.IdTypeExtraHours) &&
                                 workResumeAggregateDtos.FirstOrDefault(wr => wr.WorkResume.Date.Date == extraHour.DateOfProccess.Date) == null)
                            {
                                continue;
                            }

                            string quantity = extraHour.Quantity.ToString();
                            // A positive minimum is subtracted from each quantity. For example,
                            // 3.5 with a minimum of 2 gives "1.50", while 2 with a minimum of 2 is
                            // skipped. With no minimum, the raw quantity is used.
                            if (minExtraHoursToExport > 0)
                            {
                                try
                                {
                                    if (minExtraHoursToExport > extraHour.Quantity)
                                    {
                                        continue;
                                    }

                                    decimal difference = extraHour.Quantity - minExtraHoursToExport;
                                    if (difference > 0)
                                    {
                                        quantity = string.Format("{0:0.00}", difference);
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // If an exception occurs here, the unreduced quantity is kept
                                    // and the row is still considered.
                                    Log4NetLog.Error("", ex);
                                }
                            }
                            // An empty HR number after trimming falls back to the internal
                            // employee number.
                            string employeeNumber = employeeDto.RhEmployeeNumber.Trim();
                            if (employeeNumber == string.Empty)
                            {
                                employeeNumber = employeeDto.Number.ToString();
                            }

                            double quant = 0;
                            try
                            {
                                // The quantity is rounded to one decimal and later written with
                                // two. Math.Round uses banker's rounding by default, so 1.25
                                // becomes 1.2 and is written as "1.20". A parse failure leaves 0,
                                // and the row is dropped below.
                                quant = Math.Round(quantity.GetDouble(), 1);
                            }
                            catch (Exception e)
                            {
                                Log4NetLog.Error("", e);
                            }
                            // The factor comes from the overtime type and is 0 when the type is
                            // not found. For example, 1.5 is written as "1.500000".
                            decimal factor = AuxiliarTables.TypeExtraHours.FirstOrDefault(x => x.IdTypeExtraHours == extraHour.IdTypeExtraHours)?.Factor ?? 0;


                            // Quantities that round to zero are not exported; for example, 0.04
                            // becomes 0.0.
                            if (quant > 0)
                            {
                                _finalresult2.Rows.Add();
                                // The company value is padded or cut to three characters only when
                                // the file is written.
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["company"] = employeeDto.NotesDecrypt;
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["numberEmployee"] = employeeNumber;
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["nameEmployee"] = employeeDto.Name;
                                // The row date is taken from Date, while the work-resume check
                                // above used DateOfProccess.
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["date"] = extraHour.Date.ToString("yyyy-MM-dd");
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["type"] = "02";
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["quantity"] = quant.ToString("0.00");
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["factor"] = factor.ToString("0.000000");
                                // A department that is not found gives an empty code, which the
                                // file pads to 24 spaces.
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["code"] = Core.GetCodeFromTypeExtraHours(extraHour.IdTypeExtraHours);
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["codeDepartment"] = AuxiliarTables.Departments.FirstOrDefault(x => x.IdDepartment == employeeDto.IdDepartment)?.Code ?? String.Empty;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log4NetLog.Error("Adding GetEmployeeDatePeriodExtraHours PHC Soft", ex);
            }

            try
            {
                if (ASPxRadioButtonList1.Value.ToString().CompareTo("2") == 0 || allM)
                {
                    // When the result is null, no absence rows are added.
                    List<AbsenceWithReasonDto> absences = Database.GetAbsencesWithReasonListDto(selectedEmployees, startDate, endDate, null, last: 1);
                    if (absences != null)
                    {
                        foreach (AbsenceWithReasonDto a in absences)
                        {
                            // TimeSpan normalizes the minutes, so 1 hour and 90 minutes becomes
                            // 2h30. An absence with zero total minutes is skipped.
                            TimeSpan absenceTimeSpan = new TimeSpan(a.Hours, a.Minutes, 0);
                            if (absenceTimeSpan.TotalMinutes > 0)
                            {
                                string employeeNumber = employeeDto.RhEmployeeNumber.Trim();
                                if (employeeNumber == string.Empty)
                                {
                                    employeeNumber = employeeDto.Number.ToString();
                                }
                                // The comma is written literally, while overtime uses the
                                // culture's "0.00" format. The file step strips both separators,
                                // so the difference does not reach the file.
                                string quantity = "";

                                // Absence time is rounded up to half hours: 1 to 30 minutes gives
                                // ",50" and 31 to 59 gives the next whole hour. For example, 2h10
                                // becomes "2,50", 2h45 becomes "3,00" and 2h00 becomes "2,00". Two
                                // decimals, as for overtime, so the file's quantity reads the same.
                                if (absenceTimeSpan.Minutes != 0)
                                {
                                    if (absenceTimeSpan.Minutes > 30)
                                    {
                                        quantity = (absenceTimeSpan.Hours + 1) + ",00";
                                    }
                                    else
                                    {
                                        quantity = absenceTimeSpan.Hours + ",50";
                                    }
                                }
                                else
                                {
                                    quantity = absenceTimeSpan.Hours + ",00";
                                }

                                _finalresult2.Rows.Add();
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["company"] = employeeDto.NotesDecrypt;
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["numberEmployee"] = employeeNumber;
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["nameEmployee"] = employeeDto.Name;
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["date"] = a.StartDate.ToString("yyyy-MM-dd");
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["type"] = "01";
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["quantity"] = quantity;
                                // Absences always carry a zero factor, and their code is the
                                // absence reason code, not a type code.
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["factor"] = "0.000000";
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["code"] = a.ReasonCode;
                                _finalresult2.Rows[_finalresult2.Rows.Count - 1]["codeDepartment"] = AuxiliarTables?.Departments?.FirstOrDefault(x => x.IdDepartment == employeeDto.IdDepartment)?.Code ?? string.Empty;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log4NetLog.Error("Adding GetEmployeeDatePeriodAbsences PHC Soft", ex);
            }
            #endregion
        }

        protected void ButtonCreate_Click(object sender, EventArgs e)
        {
            // The button works only on rows from the latest consult; with none, an error is shown
            // and no file is written.
            if (_finalresult2.Rows.Count == 0)
            {
                ShowAlertBox(Resx.TheTableHasNoData, "Error");
                return;
            }

            BuildExportFile();
        }

        /// <summary>
        /// Writes one line per result row, with fields separated by single spaces and a trailing
        /// space. Company is zero-padded or cut to 3 characters, the employee number is zero-padded
        /// to 11 and the name is space-padded or cut to 20. Then come the date and the type.
        /// Quantity and factor are reduced to digits and zero-padded to 10, the code is zero-padded
        /// to 3 and the department code is space-padded to 24.
        /// </summary>
        private void BuildExportFile()
        {
            try
            {
                StreamWriter file;

                string descPT = string.Format(Shared.Rm_GetString("ExportFilesIntegration", "PT"), "PHC");
                string descEN = string.Format(Shared.Rm_GetString("ExportFilesIntegration", "EN"), "PHC");
                string descFR = string.Format(Shared.Rm_GetString("ExportFilesIntegration", "FR"), "PHC");
                string descES = string.Format(Shared.Rm_GetString("ExportFilesIntegration", "ES"), "PHC");
                // The audit is written before the file, so it is recorded even if writing fails.
                TimeTrackLogic.Logic.Core.addSystemAudit("4a6e396f-1d89-4f5d-b315-097aa408b859", descPT, descEN, descFR, descES, TimeTrackLogic.Logic.EmployeeDetails.User.IdUsers.ToString(), "Portal");

                // The timestamp goes down to the minute. Two files of the same type created within
                // one minute get the same name, and File.CreateText overwrites the existing file.
                string fileName = "PHC_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm") + ".txt";
                // Type 0 adds no prefix, type 1 adds the ExtraHrs text with its spaces removed,
                // and type 2 adds the Absences text as it is.
                switch (Convert.ToInt32(ASPxRadioButtonList1.Value))
                {
                    case 0:
                        {
                            break;
                        }
                    case 1:
                        {
                            fileName = Resx.ExtraHrs.Replace(" ", "") + fileName;
                            break;
                        }
                    case 2:
                        {
                            fileName = Resx.Absences + fileName;
                            break;
                        }
                }
                string newPath = Path.Combine(TimeTrackLogic.DownloadsPath, fileName);
                time.track.logic.Utils.EnsureDirectoryExists(newPath);
                file = File.CreateText(newPath);

                try
                {
                    string linha;
                    // Quantity and factor are read from the grid's data source, and the other
                    // fields from _finalresult2. Page_Load binds _finalresult2 to the grid on
                    // postbacks, so both refer to the same rows.
                    var dataTable = (DataTable)ASPxGridView1.DataSource;
                    for (int i = 0; i < _finalresult2.Rows.Count; i++)
                    {

                        // For example, "7" becomes "007" and "ABCD" becomes "ABC".
                        string company = _finalresult2.Rows[i]["company"].ToString();
                        while (company.Length < 3)
                        {
                            company = "0" + company;
                        }
                        if (company.Length > 3)
                        {
                            company = company.Substring(0, 3);
                        }

                        linha = company;
                        linha += " ";
                        //--------
                        string employeeNumber = _finalresult2.Rows[i]["numberEmployee"].ToString();
                        // Employee numbers longer than 11 characters are written in full, not cut.
                        while (employeeNumber.Length < 11)
                        {
                            employeeNumber = "0" + employeeNumber;
                        }
                        linha += employeeNumber;
                        //--------
                        linha += " ";
                        //--------
                        string employeeName = _finalresult2.Rows[i]["nameEmployee"].ToString();
                        // For example, "Ana" becomes "Ana" followed by 17 spaces, and names longer
                        // than 20 characters are cut.
                        while (employeeName.Length < 20)
                        {
                            employeeName += " ";
                        }
                        if (employeeName.Length > 20)
                        {
                            employeeName = employeeName.Substring(0, 20);
                        }
                        linha += employeeName;
                        //--------
                        linha += " ";
                        //--------
                        linha += _finalresult2.Rows[i]["date"].ToString();
                        //--------
                        linha += " ";
                        //--------
                        linha += _finalresult2.Rows[i]["type"].ToString();
                        //--------
                        linha += " ";
                        //--------
                        string quantity = dataTable.Rows[i]["quantity"].ToString().Replace(",", "").Replace(".", "");
                        // Separators are removed before padding, so the value becomes hundredths
                        // with an implied decimal point. For example, "1.50" or "1,50" becomes
                        // "150" and then "0000000150".
                        while (quantity.Length < 10)
                        {
                            quantity = "0" + quantity;
                        }
                        linha += quantity;
                        //--------
                        linha += " ";
                        //--------
                        string factor = dataTable.Rows[i]["factor"].ToString().Replace(",", "").Replace(".", "");
                        // The factor has six decimals, so "1.500000" becomes "1500000" and then
                        // "0001500000", which is millionths.
                        while (factor.Length < 10)
                        {
                            factor = "0" + factor;
                        }
                        linha += factor;
                        //--------
                        linha += " ";
                        //--------
                        string code = _finalresult2.Rows[i]["code"].ToString();
                        // The code is zero-padded to three characters; longer codes are kept
                        // whole.
                        while (code.Length < 3)
                        {
                            code = "0" + code;
                        }
                        linha += code;
                        //--------
                        linha += " ";
                        //--------
                        string codeDepartment = _finalresult2.Rows[i]["codeDepartment"].ToString();
                        // The department code is space-padded to 24 characters but not cut when
                        // longer.
                        while (codeDepartment.Length < 24)
                        {
                            codeDepartment += " ";
                        }
                        linha += codeDepartment;
                        //--------
                        linha += " ";
                        //--------

                        file.WriteLine(linha);
                        linha = string.Empty;
                    }

                    FileInfo fi = new FileInfo(newPath);
                    if (fi.Exists)
                    {
                        // The download URL is DownloadsUrl plus the file name, and a startup
                        // script opens it in a new window after the response.
                        string path = TimeTrackLogic.DownloadsUrl + fi.Name;
                        ScriptManager.RegisterStartupScript(this, GetType(), "OpenWindow", "window.open('" + path + "','_blank');", true);
                    }

                    ShowAlertBox(Resx.FileCreatedSuccess, "Success");
                    dataTable?.Dispose();
                }
                catch (Exception ex)
                {
                    Log4NetLog.Error("BuildExportFile", ex);
                    ShowAlertBox(Resx.ErrorCreatingFile, "Error");
                }

                // The file is closed both after success and after a write error caught above. A
                // failure before File.CreateText goes straight to the outer catch, where no file
                // is open.
                if (file != null)
                {
                    file.Close();
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers failures in the audit, in building the path or in
                // creating the file.
                Log4NetLog.Error("BuildExportFile", ex);
                ShowAlertBox(Resx.ErrorCreatingFile, "Error");
            }
        }
    }
}
