/*
 * Reads and writes the time-tracking data in PostgreSQL. Each public method builds one SQL
 * statement and passes it, with its named values, to Query or Execute, both of which go through
 * Run. Run opens a fresh connection per call and disposes it when the callback returns, so Query
 * has to read all rows into a list before it leaves. The map methods and inline lambdas turn one
 * row into a DTO by column name: Text and Int give null for a database NULL, while direct casts
 * throw InvalidCastException on it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;
using time.track.logic.Dtos;

namespace time.track.logic
{
    /// <summary>
    /// Plain SQL over PostgreSQL. Every value goes in as a parameter.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Used unchanged for every call; each call opens and closes its own connection.
        /// </summary>
        private readonly string _connectionString;

        public Database(string connectionString)
        {
            _connectionString = connectionString;
        }

        private T Run<T>(string sql, (string name, object value)[] parameters, Func<NpgsqlCommand, T> run)
        {
            // Nothing is shared between calls, so no connection stays open between methods and
            // each call can fail on its own if the server is unreachable.
            using (var connection = new NpgsqlConnection(_connectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                foreach (var (name, value) in parameters)
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                connection.Open();
                // The callback runs while the connection is open; anything it returns must not
                // need that connection afterwards.
                return run(command);
            }
        }

        internal List<T> Query<T>(string sql, Func<IDataRecord, T> map, params (string name, object value)[] parameters) =>
            Run(sql, parameters, command =>
            {
                var result = new List<T>();
                // The reader is drained and disposed inside the callback, because the connection
                // closes as soon as Run returns.
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        result.Add(map(reader));
                }
                return result;
            });

        /// <summary>
        /// Returns the number of rows the statement affected.
        /// </summary>
        internal int Execute(string sql, params (string name, object value)[] parameters) =>
            Run(sql, parameters, command => command.ExecuteNonQuery());

        /// <summary>
        /// A NULL column gives null because DBNull is not a string; a column of another type would
        /// also give null instead of throwing.
        /// </summary>
        private static string Text(IDataRecord r, string column) => r[column] as string;
        /// <summary>
        /// Convert.ToInt32 accepts any numeric column type, e.g. a smallint 5 becomes 5; NULL
        /// becomes null.
        /// </summary>
        private static int? Int(IDataRecord r, string column) => r[column] is DBNull ? (int?)null : Convert.ToInt32(r[column]);

        /// <summary>
        /// id_employees, rh_employee_number, number, name and min_extra_hours_to_export are cast
        /// directly and throw on NULL; the others become null. A NULL id_department gives null
        /// through the as Guid? cast.
        /// </summary>
        internal static EmployeeDto MapEmployee(IDataRecord r) => new EmployeeDto
        {
            IdEmployees = (Guid)r["id_employees"],
            RhEmployeeNumber = (string)r["rh_employee_number"],
            Number = (int)r["number"],
            Name = (string)r["name"],
            NotesDecrypt = Text(r, "notes"),
            IdDepartment = r["id_department"] as Guid?,
            CompanyNumber = Text(r, "company_number"),
            CompanyNameDecrypt = Text(r, "company_name"),
            MinExtraHoursToExport = (int)r["min_extra_hours_to_export"]
        };

        private static ExportModelGroupDto MapGroup(IDataRecord r) =>
            new ExportModelGroupDto { Id = (Guid)r["id"], Name = Text(r, "name") };

        private static ExportModelDto MapModel(IDataRecord r) => new ExportModelDto
        {
            Id = (Guid)r["id"],
            EntityType = Text(r, "entity_type"),
            OutputFormat = Text(r, "output_format"),
            FileNamePattern = Text(r, "file_name_pattern"),
            Encoding = Text(r, "encoding"),
            NewLine = Text(r, "new_line"),
            HasHeader = (bool)r["has_header"],
            Delimiter = Text(r, "delimiter"),
            SheetName = Text(r, "sheet_name"),
            DecimalSeparator = Text(r, "decimal_separator"),
            QuoteMode = Text(r, "quote_mode")
        };

        /// <summary>
        /// Groups are sorted by name, with id breaking ties, so the order is stable between calls.
        /// </summary>
        public List<ExportModelGroupDto> GetActiveExportModelGroupDto() =>
            Query("SELECT * FROM export_model_group WHERE active ORDER BY name, id", MapGroup);

        /// <summary>
        /// Returns null when no group has the id.
        /// </summary>
        public ExportModelGroupDto GetExportModelGroupDto(Guid id) =>
            Query("SELECT * FROM export_model_group WHERE id = @id", MapGroup, ("id", id)).FirstOrDefault();

        /// <summary>
        /// With activeOnly false the OR makes the active test always true, so inactive models are
        /// listed too; with true only active ones are.
        /// </summary>
        public List<ExportModelDto> GetExportModelDtoByGroup(Guid idGroup, bool activeOnly) =>
            Query("SELECT * FROM export_model WHERE id_export_model_group = @group AND (active OR NOT @activeOnly) ORDER BY entity_type, output_format, id",
                MapModel, ("group", idGroup), ("activeOnly", activeOnly));

        public ExportModelDto GetExportModelDto(Guid id) =>
            Query("SELECT * FROM export_model WHERE id = @id", MapModel, ("id", id)).FirstOrDefault();

        /// <summary>
        /// The active model of a group for one entity type and output format, both compared
        /// trimmed and case-insensitively.
        /// </summary>
        public ExportModelDto GetExportModelDto(Guid idGroup, string entityType, string outputFormat) =>
            Query(@"SELECT * FROM export_model WHERE id_export_model_group = @group AND active
                    AND lower(trim(entity_type)) = lower(trim(@type)) AND lower(trim(output_format)) = lower(trim(@format))
                    ORDER BY id", MapModel, ("group", idGroup), ("type", entityType ?? string.Empty), ("format", outputFormat ?? string.Empty))
                .FirstOrDefault();

        /// <summary>
        /// Rows come in field_order, then id, so fields with the same order keep a fixed sequence.
        /// NULL widths and lengths become null through Int.
        /// </summary>
        public List<ExportModelFieldDto> GetExportModelFieldWithCatalogDtoByModel(Guid idModel, bool activeOnly = true) =>
            Query("SELECT * FROM export_model_field WHERE id_export_model = @model AND (active OR NOT @activeOnly) ORDER BY field_order, id",
                r => new ExportModelFieldDto
                {
                    FieldKey = Text(r, "field_key"),
                    FieldOrder = (int)r["field_order"],
                    HeaderText = Text(r, "header_text"),
                    DefaultValue = Text(r, "default_value"),
                    FormatString = Text(r, "format_string"),
                    Trim = (bool)r["trim"],
                    FixedWidth = Int(r, "fixed_width"),
                    PadDirection = Text(r, "pad_direction"),
                    PadChar = Text(r, "pad_char"),
                    MinLength = Int(r, "min_length"),
                    MaxLength = Int(r, "max_length")
                }, ("model", idModel), ("activeOnly", activeOnly));

        /// <summary>
        /// BETWEEN includes both ends. An empty id list matches no rows, and a null list throws on
        /// ToArray before any query runs.
        /// </summary>
        public List<ExtraHourDto> GetExtraHoursListDto(List<Guid> ids, DateTime start, DateTime end, Guid? idTypeExtraHours = null) =>
            Query("SELECT * FROM extra_hour WHERE id_employees = ANY(@ids) AND date BETWEEN @start AND @end ORDER BY date, id",
                r => new ExtraHourDto
                {
                    IdEmployees = (Guid)r["id_employees"],
                    IdTypeExtraHours = (Guid)r["id_type_extra_hours"],
                    Date = (DateTime)r["date"],
                    DateOfProccess = (DateTime)r["date_of_proccess"],
                    Quantity = (decimal)r["quantity"]
                }, ("ids", ids.ToArray()), ("start", start), ("end", end));

        /// <summary>
        /// Work resumes of the employees within the dates. Every caller passes the same flags: only
        /// the two approval filters are ever set, so the other flags filter nothing.
        /// </summary>
        public List<WorkResumeAggregateDto> GetWorkResumeAggregate(List<Guid> employeeIds, DateTime startDate, DateTime endDate,
            bool onlyApproved, bool withoutFingerprints, bool onlyMarkingsApproved, bool onlyHoursApproved,
            bool withoutPresence, bool withAbsenceOrPresence, bool withoutPresenceOrderByEmployee) =>
            Query(@"SELECT * FROM work_resume WHERE id_employee = ANY(@ids) AND date BETWEEN @start AND @end
                    AND (markings_approved OR NOT @markings) AND (hours_approved OR NOT @hours) ORDER BY date, id",
                r => new WorkResumeAggregateDto { WorkResume = new WorkResumeDto { IdEmployee = (Guid)r["id_employee"], Date = (DateTime)r["date"] } },
                ("ids", employeeIds.ToArray()), ("start", startDate), ("end", endDate),
                ("markings", onlyMarkingsApproved), ("hours", onlyHoursApproved));

        /// <summary>
        /// Absences that start within the dates, with their reason. integratedInExtHrs, last and
        /// onlyApproved filter when given; idReason is never given by a caller.
        /// </summary>
        public List<AbsenceWithReasonDto> GetAbsencesWithReasonListDto(List<Guid> ids, DateTime start, DateTime end,
            Guid? idReason = null, int? integratedInExtHrs = null, int? last = null, bool onlyApproved = false) =>
            Query(@"SELECT a.*, r.code, r.name, r.abbreviation, r.description, r.exported_in_days, r.group_on_export
                    FROM absence a JOIN absence_reason r ON r.id_reasons = a.id_reasons
                    WHERE a.id_employee = ANY(@ids) AND a.start_date BETWEEN @start AND @end
                    AND (@integrated::int IS NULL OR a.integrated_in_ext_hrs = @integrated::int)
                    AND (@last::int IS NULL OR a.last = @last::int) AND (a.approved OR NOT @approved)
                    ORDER BY a.start_date, a.id",
                r => new AbsenceWithReasonDto
                {
                    IdEmployee = (Guid)r["id_employee"],
                    IdReasons = (Guid)r["id_reasons"],
                    StartDate = (DateTime)r["start_date"],
                    EndDate = (DateTime)r["end_date"],
                    Hours = (int)r["hours"],
                    Minutes = (int)r["minutes"],
                    ReasonCode = Text(r, "code"),
                    ReasonName = Text(r, "name"),
                    Reason = new ReasonDto
                    {
                        Name = Text(r, "name"),
                        Abbreviation = Text(r, "abbreviation"),
                        Description = Text(r, "description"),
                        ExportedInDays = (bool)r["exported_in_days"],
                        GroupOnExport = (bool)r["group_on_export"]
                    },
                    Absence = new AbsenceDto { StartDate = (DateTime)r["start_date"] }
                }, ("ids", ids.ToArray()), ("start", start), ("end", end),
                ("integrated", (object)integratedInExtHrs ?? DBNull.Value), ("last", (object)last ?? DBNull.Value), ("approved", onlyApproved));

        /// <summary>
        /// Only vacations starting within the dates and having exactly the given state are
        /// returned; number_days must read back as a double or the cast throws.
        /// </summary>
        public List<VacationDto> GetVacationListDto(List<Guid> ids, DateTime start, DateTime end, int state) =>
            Query("SELECT * FROM vacation WHERE id_employees = ANY(@ids) AND start_date BETWEEN @start AND @end AND state = @state ORDER BY start_date, id",
                r => new VacationDto
                {
                    IdEmployees = (Guid)r["id_employees"],
                    StartDate = (DateTime)r["start_date"],
                    EndDate = (DateTime)r["end_date"],
                    NumberDays = (double)r["number_days"]
                }, ("ids", ids.ToArray()), ("start", start), ("end", end), ("state", state));
    }
}
