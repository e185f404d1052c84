/*
 * Plain property bags that carry rows between the database and the pages: Database fills most of
 * them column by column, and Logic builds EmployeeAggregateDto from an employee and its
 * department. They hold no behaviour, so each value is only as complete as the query that filled
 * it. String properties are null where the column was NULL, and so are the nullable numbers and
 * the department id.
 */
using System;

namespace time.track.logic.Dtos
{
    public class ExportModelGroupDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class ExportModelDto
    {
        /// <summary>
        /// Lookups by group, entity type and output format all return this type, one row of
        /// export_model each.
        /// </summary>
        public Guid Id { get; set; }
        public string EntityType { get; set; }
        public string OutputFormat { get; set; }
        public string FileNamePattern { get; set; }
        public string Encoding { get; set; }
        public string NewLine { get; set; }
        public bool HasHeader { get; set; }
        public string Delimiter { get; set; }
        public string SheetName { get; set; }
        public string DecimalSeparator { get; set; }
        public string QuoteMode { get; set; }
    }

    public class ExportModelFieldDto
    {
        /// <summary>
        /// Null when field_key is NULL in the row.
        /// </summary>
        public string FieldKey { get; set; }
        /// <summary>
        /// Fields are read in ascending FieldOrder, then by id.
        /// </summary>
        public int FieldOrder { get; set; }
        public string HeaderText { get; set; }
        public string DefaultValue { get; set; }
        public string FormatString { get; set; }
        public bool Trim { get; set; }
        /// <summary>
        /// Null when the column is NULL, as with MinLength and MaxLength.
        /// </summary>
        public int? FixedWidth { get; set; }
        public string PadDirection { get; set; }
        public string PadChar { get; set; }
        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }
    }

    public class EmployeeDto
    {
        public Guid IdEmployees { get; set; }
        public string RhEmployeeNumber { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Filled straight from the notes column with no conversion on the way.
        /// </summary>
        public string NotesDecrypt { get; set; }
        /// <summary>
        /// Null for an employee without a department; EmployeeDetails then pairs the employee with
        /// an empty DepartmentDto.
        /// </summary>
        public Guid? IdDepartment { get; set; }
        public string CompanyNumber { get; set; }
        /// <summary>
        /// Filled straight from the company_name column with no conversion.
        /// </summary>
        public string CompanyNameDecrypt { get; set; }
        /// <summary>
        /// Read as is; Core.GetMinExtraHoursToExport returns it, or 0 for a null employee.
        /// </summary>
        public int MinExtraHoursToExport { get; set; }
    }

    public class DepartmentDto
    {
        public Guid IdDepartment { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class EmployeeAggregateDto
    {
        public Guid IdEmployees { get; set; }
        public string RhEmployeeNumber { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A copy of Department.Name, so it is null when the employee has no matching department.
        /// </summary>
        public string DepartmentName { get; set; }
        /// <summary>
        /// Never null when built by EmployeeDetails; it is an empty DepartmentDto when no
        /// department matches.
        /// </summary>
        public DepartmentDto Department { get; set; }
        public EmployeeDto Employee { get; set; }
    }

    public class EmployeeReportDto
    {
        public Guid IdEmployees { get; set; }
    }

    public class TypeExtraHoursDto
    {
        public Guid IdTypeExtraHours { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public decimal Factor { get; set; }
        /// <summary>
        /// Its ids are handed to SharedUtils when AuxiliarTables is built.
        /// </summary>
        public bool IgnoreApproved { get; set; }
    }

    public class ExtraHourDto
    {
        public Guid IdEmployees { get; set; }
        public Guid IdTypeExtraHours { get; set; }
        public DateTime Date { get; set; }
        public DateTime DateOfProccess { get; set; }
        /// <summary>
        /// Read as decimal, so fractions of an hour survive.
        /// </summary>
        public decimal Quantity { get; set; }
    }

    public class WorkResumeDto
    {
        public Guid IdEmployee { get; set; }
        public DateTime Date { get; set; }
    }

    public class WorkResumeAggregateDto
    {
        /// <summary>
        /// Only IdEmployee and Date are filled by GetWorkResumeAggregate.
        /// </summary>
        public WorkResumeDto WorkResume { get; set; }
    }

    public class ReasonDto
    {
        public string Name { get; set; }
        public string Abbreviation { get; set; }
        public string Description { get; set; }
        public bool ExportedInDays { get; set; }
        public bool GroupOnExport { get; set; }
    }

    public class AbsenceDto
    {
        public DateTime StartDate { get; set; }
    }

    public class AbsenceWithReasonDto
    {
        public Guid IdEmployee { get; set; }
        public Guid IdReasons { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        /// <summary>
        /// ReasonCode comes from the reason's code column.
        /// </summary>
        public string ReasonCode { get; set; }
        public string ReasonName { get; set; }
        public ReasonDto Reason { get; set; }
        /// <summary>
        /// Only StartDate is filled, equal to the outer StartDate.
        /// </summary>
        public AbsenceDto Absence { get; set; }
    }

    public class ScheduleDto
    {
        public bool EmployeeHasSchedule { get; set; }
        /// <summary>
        /// The date part is the day and the time of day is the minimum; a day with no schedule row
        /// holds midnight.
        /// </summary>
        public DateTime MinWorkHours { get; set; }
    }

    public class VacationDto
    {
        public Guid IdEmployees { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// A double, so half days can be stored.
        /// </summary>
        public double NumberDays { get; set; }
    }

    public class UserDto
    {
        public Guid IdUsers { get; set; }
    }

    public class ParametersDto
    {
        /// <summary>
        /// Null when the parameters table has no row or the column is NULL.
        /// </summary>
        public string VacationsCode { get; set; }
    }
}
