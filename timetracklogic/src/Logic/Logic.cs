/*
 * Holds the data access and rules of one signed-in user, all built over one Database by Logic.
 * AuxiliarTables reads the extra-hours types at once and hands the ids that skip approval to
 * SharedUtils, while employees and departments are read on first use. Core and EmployeeDetails
 * read through that same AuxiliarTables instance, so each lookup table is queried at most once per
 * Logic. Core keeps a per-instance schedule cache with no expiry. Building a Logic queries the
 * database at once twice, for extra-hours types and for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using time.track.logic.Dtos;
using time.track.utils.Shared;

namespace time.track.logic
{
    /// <summary>
    /// The logic of one signed-in user: the database and the tables and rules read from it.
    /// </summary>
    public class Logic
    {
        public Database Database { get; }
        public Core Core { get; }
        public AuxiliarTables AuxiliarTables { get; }
        public Parameters Parameters { get; }
        public EmployeeDetails EmployeeDetails { get; }

        public Logic(string connectionString, string userLogin)
        {
            // AuxiliarTables is created before Core and EmployeeDetails, which take it; its
            // constructor already queries, so a bad connection string throws here.
            Database = new Database(connectionString);
            AuxiliarTables = new AuxiliarTables(Database);
            Core = new Core(Database, AuxiliarTables);
            Parameters = new Parameters(Database);
            EmployeeDetails = new EmployeeDetails(Database, AuxiliarTables, userLogin);
        }
    }

    public class Core
    {
        private readonly Database _database;
        private readonly AuxiliarTables _auxiliarTables;
        /// <summary>
        /// Keyed on the employee and the exact start and end values, times included, so the same
        /// days asked with different times are read and stored again.
        /// </summary>
        private readonly Dictionary<(Guid, DateTime, DateTime), Dictionary<DateTime, ScheduleDto>> _schedulesCache =
            new Dictionary<(Guid, DateTime, DateTime), Dictionary<DateTime, ScheduleDto>>();

        public Core(Database database, AuxiliarTables auxiliarTables)
        {
            _database = database;
            _auxiliarTables = auxiliarTables;
        }

        /// <summary>Whole hours taken off each extra-hours entry of the employee before export.</summary>
        public int GetMinExtraHoursToExport(EmployeeDto employee) => employee?.MinExtraHoursToExport ?? 0;

        /// <summary>
        /// One ScheduleDto per day from start to end; a day without a schedule row has
        /// EmployeeHasSchedule false. MinWorkHours carries the minimum as its time of day.
        /// </summary>
        public Dictionary<DateTime, ScheduleDto> GetSchedulesDictionary(Guid idEmployee, DateTime start, DateTime end, bool useCache = true)
        {
            var key = (idEmployee, start, end);
            // With useCache false the database is read again, and the fresh result still replaces
            // the stored entry.
            if (useCache && _schedulesCache.TryGetValue(key, out var cached))
                return cached;

            // Two schedule rows on one date make ToDictionary throw ArgumentException.
            var rows = _database.Query("SELECT date, min_work_hours FROM schedule WHERE id_employee = @id AND date BETWEEN @start AND @end",
                    r => ((DateTime)r["date"], (TimeSpan)r["min_work_hours"]), ("id", idEmployee), ("start", start.Date), ("end", end.Date))
                .ToDictionary(x => x.Item1.Date, x => x.Item2);

            var result = new Dictionary<DateTime, ScheduleDto>();
            // Both ends are included, and times are dropped, so start and end on the same day give
            // one entry; a start after the end gives an empty dictionary.
            for (var day = start.Date; day <= end.Date; day = day.AddDays(1))
            {
                var has = rows.TryGetValue(day, out var minimum);
                // A missing row leaves minimum at TimeSpan.Zero, so MinWorkHours is that day at
                // midnight; a row of 07:30 gives the day at 07:30.
                result[day] = new ScheduleDto { EmployeeHasSchedule = has, MinWorkHours = day.Add(minimum) };
            }

            _schedulesCache[key] = result;
            return result;
        }

        public string GetCodeFromTypeExtraHours(Guid idTypeExtraHours) =>
            _auxiliarTables.TypeExtraHours.FirstOrDefault(x => x.IdTypeExtraHours == idTypeExtraHours)?.Code ?? string.Empty;

        public void addSystemAudit(string idAction, string descPT, string descEN, string descFR, string descES, string idUser, string origin)
        {
            // Every text goes in as a parameter; null values are stored as NULL.
            _database.Execute(@"INSERT INTO system_audit (id_action, desc_pt, desc_en, desc_fr, desc_es, id_user, origin)
                                VALUES (@action, @pt, @en, @fr, @es, @user, @origin)",
                ("action", idAction), ("pt", descPT), ("en", descEN), ("fr", descFR), ("es", descES), ("user", idUser), ("origin", origin));
        }
    }

    /// <summary>Lookup tables, each read once for the user's logic.</summary>
    public class AuxiliarTables
    {
        private readonly Lazy<List<EmployeeDto>> _employees;
        private readonly Lazy<List<DepartmentDto>> _departments;

        public AuxiliarTables(Database database)
        {
            // Lazy runs the query on first access only; with this constructor a thrown exception
            // is kept and rethrown on later accesses.
            _employees = new Lazy<List<EmployeeDto>>(() => database.Query("SELECT * FROM employee ORDER BY number, id_employees", Database.MapEmployee));
            // Read now, so that SharedUtils knows the types exported without approval before any
            // page asks it.
            TypeExtraHours = database.Query("SELECT * FROM type_extra_hours ORDER BY code", r => new TypeExtraHoursDto
            {
                IdTypeExtraHours = (Guid)r["id_type_extra_hours"],
                Code = (string)r["code"],
                Description = (string)r["description"],
                Factor = (decimal)r["factor"],
                IgnoreApproved = (bool)r["ignore_approved"]
            });
            // Only the ids with IgnoreApproved true are passed.
            SharedUtils.SetTypesExtraHoursToIgnoreApproved(TypeExtraHours.Where(x => x.IgnoreApproved).Select(x => x.IdTypeExtraHours));
            _departments = new Lazy<List<DepartmentDto>>(() => database.Query("SELECT * FROM department ORDER BY name, id_department", r => new DepartmentDto
            {
                IdDepartment = (Guid)r["id_department"],
                Code = (string)r["code"],
                Name = (string)r["name"]
            }));
        }

        public List<EmployeeDto> Employees => _employees.Value;
        public List<TypeExtraHoursDto> TypeExtraHours { get; }
        public List<DepartmentDto> Departments => _departments.Value;
    }

    public class Parameters
    {
        private readonly Lazy<ParametersDto> _parameters;

        public Parameters(Database database)
        {
            // With no row an empty ParametersDto is returned; with several, the query has no ORDER
            // BY, so which row is used is up to the database.
            _parameters = new Lazy<ParametersDto>(() =>
                database.Query("SELECT vacations_code FROM parameters", r => new ParametersDto { VacationsCode = r["vacations_code"] as string })
                    .FirstOrDefault() ?? new ParametersDto());
        }

        public ParametersDto ParametersDto => _parameters.Value;
    }

    /// <summary>
    /// The signed-in user, the employees the user sees and the dates last chosen in a filter.
    /// </summary>
    public class EmployeeDetails
    {
        private readonly Lazy<List<EmployeeAggregateDto>> _employeeList;

        public EmployeeDetails(Database database, AuxiliarTables auxiliarTables, string userLogin)
        {
            // User is null when no login matches; a null login is searched as an empty string.
            User = database.Query("SELECT id_users FROM users WHERE login = @login", r => new UserDto { IdUsers = (Guid)r["id_users"] },
                ("login", userLogin ?? string.Empty)).FirstOrDefault();
            // Built from the employees and departments already read with the auxiliary tables.
            _employeeList = new Lazy<List<EmployeeAggregateDto>>(() => auxiliarTables.Employees.Select(employee =>
            {
                // An employee with a null department id or one that matches no department gets an
                // empty DepartmentDto, so DepartmentName is null.
                var department = auxiliarTables.Departments.FirstOrDefault(x => x.IdDepartment == employee.IdDepartment) ?? new DepartmentDto();
                return new EmployeeAggregateDto
                {
                    IdEmployees = employee.IdEmployees,
                    RhEmployeeNumber = employee.RhEmployeeNumber,
                    Number = employee.Number,
                    Name = employee.Name,
                    DepartmentName = department.Name,
                    Department = department,
                    Employee = employee
                };
            }).ToList());
        }

        public UserDto User { get; }
        public List<EmployeeAggregateDto> EmployeeList => _employeeList.Value;
        /// <summary>
        /// Set to the date on which EmployeeDetails is created, not updated as days pass.
        /// </summary>
        public DateTime StartDateFilters { get; set; } = DateTime.Today;
        public DateTime EndDateFilters { get; set; } = DateTime.Today;
    }

    public static class Utils
    {
        public static void EnsureDirectoryExists(string filePath)
        {
            // GetDirectoryName gives an empty string for a bare file name and null for a root
            // path; both skip creation.
            var directory = Path.GetDirectoryName(filePath);
            // CreateDirectory also makes missing parents and does nothing if the directory exists.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
        }
    }

    public static class Oids
    {
        public static readonly Guid idExportModelGroupArtsoft = new Guid("7d3c5a2e-91b4-4f6a-8e0d-2b5f1c9a4e61");
    }
}
