/*
 * Checks the export engine's rules against rows seeded in the real database. The constructor seeds
 * the shared staff and a "Rules" group, and each test adds the rows its case needs. It then calls
 * one of the engine's row builders or its text writer and compares the result. Text output is
 * checked by writing a temporary file and reading its lines back. Builder results are folded into
 * short strings of code, quantity and count, so that one assertion covers many rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using time.track.logic;
using time.track.utils.ReportViewModel;
using Xunit;

namespace timetrack.tests.Rules
{
    /// <summary>The engine's rules and the database filters they rest on.</summary>
    public class EngineTests
    {
        private readonly Logic _logic;
        private readonly DynamicExportEngine _engine;
        private readonly Guid _group;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a freshly reset
        /// database; "admin" matches the login that Seed.Staff inserts.
        /// </summary>
        public EngineTests()
        {
            Seed.Staff();
            _group = Seed.Group(1, "Rules");
            _logic = new Logic(Db.ConnectionString, "admin");
            _engine = new DynamicExportEngine(_logic);
        }

        /// <summary>
        /// Rebuilt on every read from the logic's employee list and keyed by employee id; the
        /// builders take it as their staff lookup.
        /// </summary>
        private Dictionary<Guid, time.track.logic.Dtos.EmployeeAggregateDto> Staff =>
            _logic.EmployeeDetails.EmployeeList.ToDictionary(x => x.IdEmployees);

        private static readonly List<Guid> Both = new List<Guid> { Seed.Ana, Seed.Rui };

        private string[] WriteTxt(params (Guid, IDictionary<string, string>)[] lines)
        {
            // A new file name on each call keeps one write from reading another's output.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            _engine.GenerateTxtFromModels(lines.ToList(), path);
            return File.ReadAllLines(path);
        }

        /// <summary>
        /// Splits each pair at its first '=' only, so a value may itself contain '='; keys are
        /// matched case-insensitively.
        /// </summary>
        private static IDictionary<string, string> Values(params string[] pairs) =>
            pairs.Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);

        [Fact]
        public void FormatTokensDurationsNumbersAndDates()
        {
            var model = Seed.Model(10, _group, "absences");
            // Model 11 has its own delimiter and a comma decimal separator, which show in the
            // second expected line.
            Db.Insert("export_model", new { id = Db.Id(11), id_export_model_group = _group, entity_type = "x", delimiter = ";", decimal_separator = "," });
            Seed.Fields(model, "name=quote:always", "quantity=round:0.5|HH:mm", "hours=HH'h'", "total=minutes", "long=HH:mm", "date=dd/MM/yyyy", "text=quote:auto", "count=HH:mm:ss");
            Seed.Fields(Db.Id(11), "quantity=compact|0.00", "plain=0.0", "days=0.00");

            // One file takes lines from two models, one line per entry, and each line uses its own
            // model's fields.
            var lines = WriteTxt(
                (model, Values("name=Ana", "quantity=01:10:00", "hours=08:00:00", "total=1,75", "long=1.02:30:00", "date=2026-03-02", "text=a;\"b\"", "count=2")),
                (Db.Id(11), Values("quantity=1.02:30:00", "plain=2.25", "days=1")));

            // Worked values: 01:10 rounded to the half hour is 01:30; 1,75 hours in minutes is
            // 105; 1.02:30:00 is 26 h 30, so HH runs past 24; the text holds the delimiter, so it
            // is quoted with its quotes doubled; a bare 2 reads as two hours. In model 11, 26.5
            // hours with two decimals and no separator gives 2650, and 2.25 with one decimal and a
            // comma gives 2,3.
            Assert.Equal(new[] { "\"Ana\";01:30;08h;105;26:30;02/03/2026;\"a;\"\"b\"\"\";02:00:00", "2650;2,3;1,00" }, lines);
        }

        [Fact]
        public void FixedWidthPaddingLengthsDefaultsAndHeaderOncePerModel()
        {
            Db.Insert("export_model", new { id = Db.Id(10), id_export_model_group = _group, entity_type = "absences", has_header = true, new_line = "LF" });
            var model = Db.Id(10);
            Db.Insert("export_model_field", new { id = Guid.NewGuid(), id_export_model = model, field_order = 1, field_key = "code", header_text = "CODE", fixed_width = 5, pad_direction = "left", pad_char = "0" });
            Db.Insert("export_model_field", new { id = Guid.NewGuid(), id_export_model = model, field_order = 2, field_key = "name", header_text = "NAME", fixed_width = 4, pad_direction = "right", pad_char = "." });
            Db.Insert("export_model_field", new { id = Guid.NewGuid(), id_export_model = model, field_order = 3, field_key = "description", max_length = 3 });
            Db.Insert("export_model_field", new { id = Guid.NewGuid(), id_export_model = model, field_order = 4, field_key = "abbreviation", min_length = 4, pad_direction = "left", pad_char = "*" });
            Db.Insert("export_model_field", new { id = Guid.NewGuid(), id_export_model = model, field_order = 5, field_key = "missing", default_value = " X", fixed_width = 2, trim = true });
            Db.Insert("export_model_field", new { id = Guid.NewGuid(), id_export_model = model, field_order = 6, field_key = "off", header_text = "OFF", active = false });

            var lines = WriteTxt(
                (model, Values("code=F1", "name=Ana Silva", "description=Overtime", "abbreviation=SK")),
                (model, Values("code=F12345", "name=Al", "description=Ab", "abbreviation=SICK", "missing=Y")));

            // Header: CODE is padded left with 0 to five characters and NAME fills four. Fields
            // without header text give **** through their minimum length and two spaces through a
            // width of two, and the inactive field is left out. An empty line follows the header,
            // and the header is written once for both rows. Rows: F1 becomes 000F1 and F12345 is
            // cut to F1234. The name is cut to four characters, and Al is padded to Al... Overtime
            // is cut to Ove and SK becomes **SK. The missing key takes its default " X".
            Assert.Equal(new[] { "0CODENAME****  ", "", "000F1Ana Ove**SK X", "F1234Al..AbSICK Y" }, lines);
        }

        [Fact]
        public void ExtraHoursNeedApprovalOrExemptTypeLoseTheMinimumAndGroup()
        {
            var exempt = Db.Id(22);
            Db.Insert("type_extra_hours", new { id_type_extra_hours = exempt, code = "HE2", description = "Exempt", ignore_approved = true });
            // A new logic, which reads the extra-hours types as it starts.
            var logic = new Logic(Db.ConnectionString, "admin");
            // Ana has two entries on the first day, one on a day whose work resume is not
            // approved, one of the exempt type on a day with no work resume, and one outside the
            // period. Rui has 1.5 and 0.5 hours against his minimum of 1.
            Seed.ExtraHour(50, Seed.Ana, Seed.Day.AddHours(18), 2.5m);
            Seed.ExtraHour(51, Seed.Ana, Seed.Day.AddHours(20), 1m);
            Seed.ExtraHour(52, Seed.Ana, Seed.Day.AddDays(1), 3m);
            Seed.ExtraHour(53, Seed.Ana, Seed.Day.AddDays(2), 2m, exempt);
            Seed.ExtraHour(54, Seed.Ana, Seed.Day.AddDays(9), 5m);
            Seed.ExtraHour(55, Seed.Rui, Seed.Day.AddHours(18), 1.5m);
            Seed.ExtraHour(56, Seed.Rui, Seed.Day.AddHours(20), 0.5m);
            Seed.WorkResume(60, Seed.Ana, Seed.Day);
            Seed.WorkResume(61, Seed.Ana, Seed.Day.AddDays(1), approved: false);
            Seed.WorkResume(62, Seed.Rui, Seed.Day);
            Seed.WorkResume(63, Seed.Ana, Seed.Day.AddDays(9));
            var engine = new DynamicExportEngine(logic);

            // Grouped: Ana's 2.5 + 1 give HE1 03:30, the exempt entry still counts as HE2 02:00,
            // and the unapproved day is dropped. Rui's 1.5 less his minimum of 1 leaves 00:30, and
            // his 0.5 entry adds nothing. His blank HR number makes his number 7 appear.
            var rows = engine.BuildExtraHoursRows(Both, Staff, Seed.Day, Seed.Day.AddDays(3), groupExtraHours: true);
            Assert.Equal(new[] { "42 HE1 03:30:00", "42 HE2 02:00:00", "7 HE1 00:30:00" },
                rows.Select(r => $"{r.EmployeeNumber} {r.Code} {r.Quantity:c}"));

            // Ungrouped, the same rules leave four rows: Ana's three and Rui's one.
            Assert.Equal(4, engine.BuildExtraHoursRows(Both, Staff, Seed.Day, Seed.Day.AddDays(3)).Count);
        }

        [Fact]
        public void AbsencesRoundCountDaysGroupAndFollowTheArtsoftGroup()
        {
            var meeting = Db.Id(33);
            Db.Insert("absence_reason", new { id_reasons = meeting, code = "F62", name = "Meeting", group_on_export = true });
            // The seven-hour schedule covers only Ana's first day.
            Db.Insert("schedule", new { id_employee = Seed.Ana, date = Seed.Day, min_work_hours = TimeSpan.FromHours(7) });
            Seed.Absence(40, Seed.Ana, Seed.Sick, Seed.Day.AddHours(8), 1, 10);
            Seed.Absence(41, Seed.Ana, Seed.Training, Seed.Day.AddHours(10), 1, 0);
            Seed.Absence(42, Seed.Ana, Seed.Training, Seed.Day.AddDays(1).AddHours(10), 1, 0);
            Seed.Absence(43, Seed.Ana, meeting, Seed.Day.AddHours(15), 1, 0);
            Seed.Absence(44, Seed.Ana, meeting, Seed.Day.AddDays(1).AddHours(15), 2, 0);
            Seed.Absence(45, Seed.Ana, Seed.Sick, Seed.Day.AddHours(17), 1, 0, approved: false);
            // Rows 46 and 47 are approved sick absences of 5 and 6 hours that appear in no
            // expected result below; one has last set to 0 and the other is marked as integrated
            // in extra hours.
            Db.Insert("absence", new { id = Db.Id(46), id_employee = Seed.Ana, id_reasons = Seed.Sick, start_date = Seed.Day, end_date = Seed.Day, hours = 5, approved = true, last = 0 });
            Db.Insert("absence", new { id = Db.Id(47), id_employee = Seed.Ana, id_reasons = Seed.Sick, start_date = Seed.Day, end_date = Seed.Day, hours = 6, approved = true, integrated_in_ext_hrs = 1 });
            var end = Seed.Day.AddDays(1).AddHours(23);

            string Describe(List<DynamicExportReportViewModel> rows) =>
                string.Join(" ", rows.Select(r => $"{r.Code}:{r.Quantity:c}:{r.AbsenceNumberDays}"));

            // With rounding, sick 1h10 becomes 01:30. Each training day, a reason exported in
            // days, counts one day at that day's schedule: 7h, or 8h on the day without one. Both
            // meetings merge into one F62 row of 3h, and the unapproved absence is dropped.
            Assert.Equal("F01:01:30:00:0 F09:07:00:00:1 F09:08:00:00:1 F62:03:00:00:0",
                Describe(_engine.BuildAbsenceRows(Both, Staff, Seed.Day, end, false, roundAbsences: true)));
            // With the group from Oids, day-based rows carry 00:01:00 for their one day, and the
            // sick row stays at 01:10.
            Assert.Equal("F01:01:10:00:0 F09:00:01:00:1 F09:00:01:00:1 F62:03:00:00:0",
                Describe(_engine.BuildAbsenceRows(Both, Staff, Seed.Day, end, false, true, Oids.idExportModelGroupArtsoft)));
            // With the end-date option, the first row is dated at the period's end.
            Assert.Equal(end, _engine.BuildAbsenceRows(Both, Staff, Seed.Day, end, exportAbsencesWithEndDate: true)[0].Date);
        }

        [Fact]
        public void VacationsInDaysOrScheduleHoursWithTheParametersCode()
        {
            // The vacation code comes from the parameters row; the vacation rows carry none.
            Db.Insert("parameters", new { vacations_code = "FER" });
            Db.Insert("schedule", new { id_employee = Seed.Ana, date = Seed.Day, min_work_hours = TimeSpan.FromHours(7) });
            Db.Insert("vacation", new { id = Db.Id(70), id_employees = Seed.Ana, start_date = Seed.Day, end_date = Seed.Day.AddDays(2), number_days = 3.0, state = 1 });
            Db.Insert("vacation", new { id = Db.Id(71), id_employees = Seed.Rui, start_date = Seed.Day, end_date = Seed.Day, number_days = 1.0, state = 1 });
            // State 0 keeps this row out, so only two rows come back.
            Db.Insert("vacation", new { id = Db.Id(72), id_employees = Seed.Rui, start_date = Seed.Day, end_date = Seed.Day, number_days = 1.0, state = 0 });

            var inHours = _engine.BuildVacationRows(Both, Staff, Seed.Day, Seed.Day, true, exportInHours: true);
            // In hours, Ana's three days at her seven scheduled hours give 21:00. Rui has no
            // schedule and gets 08:00. The meal allowance is 1 on both rows.
            Assert.Equal(new[] { "FER 21:00:00 1", "FER 08:00:00 1" }, inHours.Select(r => $"{r.Code} {r.Quantity:c} {r.VacationMealAllowance}"));
            // Not in hours, Ana's three days come back as a TimeSpan of three hours.
            Assert.Equal(TimeSpan.FromHours(3), _engine.BuildVacationRows(Both, Staff, Seed.Day, Seed.Day, false, false)[0].Quantity);
        }

        [Fact]
        public void ExportModelLookupsHonourActiveTypeAndFormat()
        {
            // The type and format are stored padded and in capitals.
            Seed.Model(10, _group, " Absences ", "XLSX");
            Db.Insert("export_model", new { id = Db.Id(11), id_export_model_group = _group, entity_type = "vacations", active = false });
            Db.Insert("export_model_group", new { id = Db.Id(2), name = "Old", active = false });

            // The inactive group is left out.
            Assert.Equal(new[] { "Rules" }, _logic.Database.GetActiveExportModelGroupDto().Select(g => g.Name));
            Assert.Single(_logic.Database.GetExportModelDtoByGroup(_group, true));
            // Without the active-only flag, the inactive model is counted too.
            Assert.Equal(2, _logic.Database.GetExportModelDtoByGroup(_group, false).Count);
            // The lookup ignores the padding and case of the stored type and format.
            Assert.Equal(Db.Id(10), _logic.Database.GetExportModelDto(_group, "absences", "xlsx")?.Id);
            // The only vacations model is inactive, so no model is returned.
            Assert.Null(_logic.Database.GetExportModelDto(_group, "vacations", "txt"));
        }
    }
}
