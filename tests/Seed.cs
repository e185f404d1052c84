/*
 * Seeds the rows that every test relies on, under fixed ids from Db.Id so that tests can refer to
 * them. Staff resets all tables and adds the signed-in user, one department, two employees, an
 * extra-hours type and two absence reasons. Each other helper adds one row, or one row per field,
 * with the columns that tests usually leave alone already filled. Tests run one at a time because
 * each one resets the single shared database.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace timetrack.tests
{
    /// <summary>The staff every test starts from: the signed-in user, one department, two employees.</summary>
    public static class Seed
    {
        public static readonly Guid User = Db.Id(1), Department = Db.Id(2), Ana = Db.Id(11), Rui = Db.Id(12);
        public static readonly Guid Overtime = Db.Id(21), Sick = Db.Id(31), Training = Db.Id(32);
        public static readonly DateTime Day = new DateTime(2026, 3, 2);

        public static void Staff()
        {
            Db.Reset();
            Db.Insert("users", new { id_users = User, login = "admin" });
            Db.Insert("department", new { id_department = Department, code = "PRD", name = "Production" });
            // The exports show Ana's HR number 42. Rui's HR number is blank, so exports show his
            // number 7, and his minimum of one extra hour is taken off his entries.
            Db.Insert("employee", new { id_employees = Ana, rh_employee_number = "42", number = 1, name = "Ana Silva", notes = "7", id_department = Department, company_number = "C1", company_name = "Acme" });
            Db.Insert("employee", new { id_employees = Rui, rh_employee_number = " ", number = 7, name = "Rui Costa", notes = "7", id_department = Department, company_number = "C1", company_name = "Acme", min_extra_hours_to_export = 1 });
            Db.Insert("type_extra_hours", new { id_type_extra_hours = Overtime, code = "HE1", description = "Overtime", factor = 1.5m });
            // Sick (F01) is exported in hours and Training (F09) in days, which the absence tests
            // rely on.
            Db.Insert("absence_reason", new { id_reasons = Sick, code = "F01", name = "Sick", abbreviation = "SK", description = "Sick leave" });
            Db.Insert("absence_reason", new { id_reasons = Training, code = "F09", name = "Training", abbreviation = "TR", description = "Training", exported_in_days = true });
        }

        public static Guid Group(int id, string name)
        {
            // The group's id is Db.Id(id), so callers can also rebuild it from the number.
            Db.Insert("export_model_group", new { id = Db.Id(id), name });
            return Db.Id(id);
        }

        /// <summary>
        /// Defaults give a text model with a ';' delimiter, no file name pattern and LF line ends.
        /// </summary>
        public static Guid Model(int id, Guid group, string entity_type, string output_format = "txt", string delimiter = ";", string file_name_pattern = null)
        {
            Db.Insert("export_model", new { id = Db.Id(id), id_export_model_group = group, entity_type, output_format, delimiter, file_name_pattern, new_line = "LF" });
            return Db.Id(id);
        }

        /// <summary>One field per "key" or "key=format", in order.</summary>
        public static void Fields(Guid model, params string[] fields)
        {
            // Each field takes its order from its position, starting at 1, and its key also serves
            // as its header text.
            for (var i = 0; i < fields.Length; i++)
            {
                // The split is at the first '=' only, so a format may contain '='.
                var parts = fields[i].Split(new[] { '=' }, 2);
                Db.Insert("export_model_field", new { id = Guid.NewGuid(), id_export_model = model, field_key = parts[0], field_order = i + 1, header_text = parts[0], format_string = parts.Length > 1 ? parts[1] : null });
            }
        }

        /// <summary>
        /// The processing date is set equal to the entry date, and the type defaults to Overtime
        /// (HE1).
        /// </summary>
        public static void ExtraHour(int id, Guid employee, DateTime date, decimal quantity, Guid? type = null) =>
            Db.Insert("extra_hour", new { id = Db.Id(id), id_employees = employee, id_type_extra_hours = type ?? Overtime, date, date_of_proccess = date, quantity });

        /// <summary>
        /// One flag sets both markings and hours approval, so a day is either fully approved or
        /// not.
        /// </summary>
        public static void WorkResume(int id, Guid employee, DateTime date, bool approved = true) =>
            Db.Insert("work_resume", new { id = Db.Id(id), id_employee = employee, date, markings_approved = approved, hours_approved = approved });

        /// <summary>
        /// The end date is the start plus hours and minutes, and the same hours and minutes are
        /// also stored.
        /// </summary>
        public static void Absence(int id, Guid employee, Guid reason, DateTime start, int hours, int minutes, bool approved = true) =>
            Db.Insert("absence", new { id = Db.Id(id), id_employee = employee, id_reasons = reason, start_date = start, end_date = start.AddHours(hours).AddMinutes(minutes), hours, minutes, approved });
    }
}
