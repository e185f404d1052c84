/*
 * Drives the three export pages of the built site through PortalClient, the way a browser would.
 * Each test seeds the staff, turns the licence on through the shared host and adds its rows. It
 * then consults a period and either creates a file or inspects the page. Created files are read
 * back from the site folder at the URL the page opens. The licence is switched in the constructor
 * and in Dispose because the host outlives each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Xunit;

namespace timetrack.tests.Web
{
    /// <summary>The jobs, through the built site's real pages, behind the licence check.</summary>
    public class PageTests : IDisposable
    {
        /// <summary>
        /// The dynamic export page names its date editors differently from the other two pages,
        /// which Consult handles.
        /// </summary>
        private const string Dynamic = "ImportExport/DynamicExport.aspx", Eticadata = "ImportExport/Eticadata.aspx", Phc = "ImportExport/Phc.aspx";
        /// <summary>
        /// The text form that ASPxDateEdit reads and shows.
        /// </summary>
        private static readonly string Day = Seed.Day.ToString("yyyy-MM-dd");

        public PageTests()
        {
            Seed.Staff();
            PortalClient.SetLicence(true);
        }

        /// <summary>
        /// Turns the licence off again so that tests run later do not inherit it.
        /// </summary>
        public void Dispose() => PortalClient.SetLicence(false);

        private static string[] FileLines(PortalClient page) =>
            File.ReadAllLines(Path.Combine(PortalClient.SitePath, page.OpenedUrl.TrimStart('/')));

        /// <summary>
        /// Checks one employee or department node, sets both dates to the seeded day and consults.
        /// </summary>
        private static PortalClient Consult(string path, string employee, string query = "") =>
            new PortalClient().Get(path, query).CheckNode(employee)
                .Set(path == Dynamic ? "ASPxDateEditStartDate" : "ASPxDateEdit1", Day)
                .Set(path == Dynamic ? "ASPxDateEditEndDate" : "ASPxDateEdit2", Day)
                .Click("ButtonImport");

        [Fact]
        public void WithoutLicenceEveryPageRefuses()
        {
            // Overrides the constructor's licence for this test only.
            PortalClient.SetLicence(false);
            foreach (var path in new[] { Dynamic, Eticadata, Phc })
            {
                var page = new PortalClient().Get(path);
                Assert.Equal("This module is not licensed.", page.Alert);
                Assert.False(page.Has("ButtonImport"));
            }
        }

        [Fact]
        public void DynamicExportOpensWithRequestedGroupItsTypesAndOptions()
        {
            var alpha = Seed.Group(1, "Alpha");
            Seed.Model(10, alpha, "absences");
            var primavera = Seed.Group(2, "Primavera");
            Seed.Model(20, primavera, "absences");
            Seed.Model(21, primavera, "extra_hours", "xlsx");
            Seed.Fields(Seed.Model(22, primavera, "vacations"), "vacation_meal_allowance");

            // With no query the first group is selected. PortalClient marks the first option
            // selected when the page marks none, so this assertion passes either way.
            var first = new PortalClient().Get(Dynamic);
            Assert.Equal(alpha.ToString(), first.Options("ASPxComboBoxModel").Single(o => o.Selected).Value);
            Assert.Equal(new[] { ("absences", true) }, first.Options("listBoxTypes"));
            Assert.False(first.Has("ASPxCheckBoxCreateF40") || first.Has("ASPxCheckBoxExcelPeriodHeader") || first.Has("ASPxCheckBoxGroupExtraHours"));
            // The start date defaults to today.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), first.Value("ASPxDateEditStartDate"));

            // Each query names the primavera group in a different way: a padded lower-case name,
            // its id, or an unknown id with the name in capitals.
            foreach (var query in new[] { "groupName=%20primavera%20", "idGroup=" + primavera, "idExportModelGroup=" + Guid.NewGuid() + "&modelName=PRIMAVERA" })
            {
                var page = new PortalClient().Get(Dynamic, query);
                Assert.Equal(primavera.ToString(), page.Options("ASPxComboBoxModel").Single(o => o.Selected).Value);
                // Every type in the chosen group is listed and preselected.
                Assert.Equal(new[] { ("absences", true), ("extra_hours", true), ("vacations", true) }, page.Options("listBoxTypes"));
                Assert.True(page.Has("ASPxCheckBoxCreateF40") && page.Has("ASPxCheckBoxExcelPeriodHeader")
                    && page.Has("ASPxCheckBoxGroupExtraHours") && page.Has("ASPxCheckBoxDiscountMealVacations"));
            }
        }

        [Fact]
        public void DynamicExportGroupChangeReloadsTypesAndClearsPreview()
        {
            var alpha = Seed.Group(1, "Alpha");
            Seed.Model(10, alpha, "absences");
            Seed.Model(11, alpha, "extra_hours");
            var wintouch = Seed.Group(2, "Wintouch");
            Seed.Model(20, wintouch, "extra_hours");
            // Both employees get the same day: a two-hour sick absence, three extra hours and an
            // approved work resume.
            foreach (var (id, employee) in new[] { (40, Seed.Ana), (41, Seed.Rui) })
            {
                Seed.Absence(id, employee, Seed.Sick, Seed.Day.AddHours(9), 2, 0);
                Seed.ExtraHour(id, employee, Seed.Day.AddHours(18), 3m);
                Seed.WorkResume(id, employee, Seed.Day);
            }

            // Each employee's rows come together: Ana's absence and extra hours, then Rui's.
            var page = Consult(Dynamic, "Production");
            // Rows are told apart by the type cell in the preview grid.
            Assert.Equal(new[] { "absences", "extra_hours", "absences", "extra_hours" },
                Regex.Matches(page.Html, "<td>(absences|extra_hours)</td>").Cast<Match>().Select(m => m.Groups[1].Value));

            // Changing the group posts back as the combo's change event.
            page.Change("ASPxComboBoxModel", wintouch.ToString());
            Assert.Equal(new[] { ("extra_hours", true) }, page.Options("listBoxTypes"));
            // The old preview rows are gone after the change.
            Assert.DoesNotContain("<td>F01</td>", page.Html);
            Assert.True(page.Has("ASPxCheckBoxCreateF40"));
            // With the preview cleared, create finds no data.
            Assert.Equal("The table has no data.", page.Click("ButtonCreate").Alert);
        }

        [Fact]
        public void DynamicExportConsultChecksDatesThenCreatesTxtWithF40Lines()
        {
            var group = Seed.Group(1, "Primavera");
            // The {HHmmssfff} pattern gives each run its own file name under downloads.
            Seed.Fields(Seed.Model(10, group, "absences", file_name_pattern: "prim_{HHmmssfff}.txt"),
                "employee_number", "date=ddMMyyyy", "code", "quantity=0.00");
            Seed.Absence(40, Seed.Ana, Seed.Sick, Seed.Day.AddHours(8), 3, 30);
            Seed.Absence(41, Seed.Ana, Seed.Sick, Seed.Day.AddHours(14), 3, 0);

            // The end date is one day before the start date, so the consult must refuse.
            var page = new PortalClient().Get(Dynamic).CheckNode("Ana Silva")
                .Set("ASPxDateEditStartDate", Day).Set("ASPxDateEditEndDate", Seed.Day.AddDays(-1).ToString("yyyy-MM-dd"))
                .Click("ButtonImport");
            Assert.Equal("The start date may not exceed the end date.", page.Alert);

            page.Set("ASPxDateEditEndDate", Day).Click("ButtonImport");
            // F40 lines are asked for only at create time.
            page.Check("ASPxCheckBoxCreateF40").Click("ButtonCreate");
            Assert.Equal("File created successfully.", page.Alert);
            Assert.StartsWith("/downloads/prim_", page.OpenedUrl);
            // 3h30 is written as 3.50 with '.', and the assertion requires an F40 line of 1.00
            // between the two absences.
            Assert.Equal(new[] { "42;02032026;F01;3.50", "42;02032026;F40;1.00", "42;02032026;F01;3.00" }, FileLines(page));
        }

        [Fact]
        public void DynamicExportCreatesExcelFromExcelModel()
        {
            var group = Seed.Group(1, "Excel");
            // A null delimiter and the xlsx format make this an Excel model.
            Seed.Fields(Seed.Model(10, group, "extra_hours", "xlsx", null, "hours_{HHmmssfff}.xlsx"), "employee_name", "quantity=HH:mm");
            Seed.ExtraHour(50, Seed.Ana, Seed.Day.AddHours(18), 2.5m);
            Seed.WorkResume(60, Seed.Ana, Seed.Day);

            var page = Consult(Dynamic, "Ana Silva").Check("ASPxCheckBoxExcelPeriodHeader").Click("ButtonCreate");
            using (var workbook = new XLWorkbook(Path.Combine(PortalClient.SitePath, page.OpenedUrl.TrimStart('/'))))
            {
                var sheet = workbook.Worksheet("extra_hours");
                // Row 1 holds the period label and start date, row 3 the field keys as headers,
                // and row 4 shows 2.5 hours as 02:30.
                Assert.Equal("Periodo", sheet.Cell(1, 1).GetString());
                Assert.Equal(Seed.Day, sheet.Cell(1, 2).GetDateTime());
                Assert.Equal(new[] { "employee_name", "quantity", "Ana Silva", "02:30" },
                    new[] { sheet.Cell(3, 1), sheet.Cell(3, 2), sheet.Cell(4, 1), sheet.Cell(4, 2) }.Select(c => c.GetString()));
            }
        }

        [Fact]
        public void EticadataConsultCreatesTextFileAndSummedExcel()
        {
            Seed.ExtraHour(50, Seed.Ana, Seed.Day.AddHours(18), 2.5m);
            Seed.ExtraHour(51, Seed.Ana, Seed.Day.AddHours(20), 1m);
            Seed.ExtraHour(52, Seed.Rui, Seed.Day.AddHours(18), 4m);
            Seed.WorkResume(60, Seed.Ana, Seed.Day);
            // Rui's four hours have no approved work resume and are left out, but his 1h20 absence
            // is exported.
            Seed.Absence(40, Seed.Rui, Seed.Sick, Seed.Day.AddHours(8), 1, 20);

            var page = new PortalClient().Get(Eticadata).CheckNode("Production")
                .Set("ASPxDateEdit1", Day).Set("ASPxDateEdit2", Day).Click("ButtonImport");
            page.Click("ButtonCreate");
            // Employee numbers are zero-padded to five digits, and 1h20 is 80/60 = 1.33 hours.
            Assert.Equal(new[] { "00042;02032026;HE1;0002.5", "00042;02032026;HE1;0001.0", "00007;02032026;F01;001.33" }, FileLines(page));

            page.Click("ASPxButtonCreateExcel");
            using (var workbook = new XLWorkbook(Path.Combine(PortalClient.SitePath, page.OpenedUrl.TrimStart('/'))))
            {
                var sheet = workbook.Worksheet("Eticadata");
                // The Excel sheet sums per employee and code: Ana's 2.5 + 1 = 3.5 hours, and Rui's
                // absence is 80 minutes.
                Assert.Equal(new object[] { "42", "HE1", TimeSpan.FromHours(3.5), "7", "F01", TimeSpan.FromMinutes(80) },
                    new object[] { sheet.Cell(4, 1).GetString(), sheet.Cell(4, 3).GetString(), sheet.Cell(4, 5).GetTimeSpan(),
                        sheet.Cell(5, 1).GetString(), sheet.Cell(5, 3).GetString(), sheet.Cell(5, 5).GetTimeSpan() });
            }
        }

        [Fact]
        public void PhcConsultAuditsAndCreatesFixedWidthFile()
        {
            Seed.ExtraHour(50, Seed.Ana, Seed.Day.AddHours(18), 2.5m);
            Seed.WorkResume(60, Seed.Ana, Seed.Day);
            Seed.Absence(40, Seed.Ana, Seed.Sick, Seed.Day.AddHours(8), 2, 10);

            var page = Consult(Phc, "Ana Silva").Click("ButtonCreate");
            // The extra-hours line carries type 02 and the HE1 factor 1.5 as 0001500000; the
            // absence line carries type 01 and zeros in that column.
            Assert.Equal(new[]
            {
                "007 00000000042 Ana Silva            2026-03-02 02 0000000250 0001500000 HE1 PRD                      ",
                "007 00000000042 Ana Silva            2026-03-02 01 0000000250 0000000000 F01 PRD                      "
            }, FileLines(page));
            // Two audit rows with this action id and the Portal origin are expected after the run.
            Assert.Equal(2, Db.Scalar("SELECT count(*) FROM system_audit WHERE id_action = '4a6e396f-1d89-4f5d-b315-097aa408b859' AND origin = 'Portal'"));
            // Getting the page again in the same session shows the consulted start date rather
            // than today.
            Assert.Equal(Day, page.Get(Phc).Value("ASPxDateEdit1"));
        }
    }
}
