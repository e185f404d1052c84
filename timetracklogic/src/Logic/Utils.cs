/*
 * Shared helpers for the logic layer: a log4net wrapper, extension methods for date bounds and
 * number parsing, and a process-wide set of extra-hours type ids.
 * SetTypesExtraHoursToIgnoreApproved replaces that set as a whole, and
 * IsTypeExtraHoursToIgnoreApproved reads it. The file also declares the row model that the
 * portal's dynamic export preview lists and that BasePageExtended.MergeEmployee regroups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace time.track.utils.Shared
{
    /// <summary>The application's log4net logger.</summary>
    public static class Log
    {
        /// <summary>
        /// Both Error and Debug forward to this one logger, named "time.track", so their output
        /// follows that logger's configuration.
        /// </summary>
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger("time.track");

        public static void Error(string message, Exception exception) => Logger.Error(message, exception);

        public static void Debug(string message) => Logger.Debug(message);
    }

    public static class SharedUtils
    {
        /// <summary>
        /// Static, so one set serves the whole application domain; it starts empty, so every lookup
        /// returns false until the setter has run.
        /// </summary>
        private static HashSet<Guid> _typesExtraHoursToIgnoreApproved = new HashSet<Guid>();

        /// <summary>The last tick of the day: 23:59:59.9999999.</summary>
        public static DateTime GetEndDay(this DateTime date) => date.Date.AddDays(1).AddTicks(-1);

        /// <summary>Reads "1,5" and "1.5" alike.</summary>
        public static double GetDouble(this string value) =>
            double.Parse(value.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture);

        /// <summary>
        /// True for the extra-hours types flagged to be exported without approval, as loaded with
        /// the auxiliary tables.
        /// </summary>
        public static bool IsTypeExtraHoursToIgnoreApproved(Guid idTypeExtraHours) =>
            _typesExtraHoursToIgnoreApproved.Contains(idTypeExtraHours);

        /// <summary>
        /// Builds a new set instead of filling the old one, so duplicate ids collapse to one entry
        /// and ids from an earlier call are dropped.
        /// </summary>
        internal static void SetTypesExtraHoursToIgnoreApproved(IEnumerable<Guid> ids) =>
            _typesExtraHoursToIgnoreApproved = new HashSet<Guid>(ids);
    }
}

namespace time.track.utils.ReportViewModel
{
    /// <summary>One export row of the DynamicExport preview.</summary>
    public class DynamicExportReportViewModel
    {
        /// <summary>
        /// The key that MergeEmployee groups rows by.
        /// </summary>
        public Guid IdEmployee { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public string EmployeeNumber { get; set; }
        public string EmployeeName { get; set; }
        public string EmployeeDepartmentName { get; set; }
        public string EmployeeDepartmentCode { get; set; }
        public string EmployeeCompanyNumber { get; set; }
        public string EmployeeCompanyName { get; set; }
        public string EntityType { get; set; }
        public string EntityTypeText { get; set; }
        public DateTime Date { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Code { get; set; }
        public TimeSpan? Quantity { get; set; }
        public string Abbreviation { get; set; }
        public string AbsenceName { get; set; }
        public string Description { get; set; }
        public bool ExportedInDays { get; set; }
        public string AbsenceMealAllowance { get; set; }
        public int AbsenceNumberDays { get; set; }
        public string VacationMealAllowance { get; set; }
    }
}
