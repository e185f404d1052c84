/*
 * Turns absence, extra-hour and vacation records into export files driven by stored export models.
 * BuildAbsenceRows, BuildExtraHoursRows and BuildVacationRows read records through _logic and
 * produce DynamicExportReportViewModel rows. BuildValuesForExport flattens each row into a
 * case-insensitive key/value dictionary. Callers pair each dictionary with an export model id and
 * pass the pairs to GenerateTxtFromModels or GenerateExcelFromModels. These look up the model and
 * its field definitions once per model id within a call, and take each field value through default
 * substitution, ApplyFormatting and ApplyFixedWidth to build the final text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using time.track.logic.Dtos;
using time.track.utils;
using time.track.utils.Shared;
using time.track.utils.ReportViewModel;

namespace time.track.logic
{
    /// <summary>
    /// Its only state is the Logic reference, and the formatting helpers are static. Each generator
    /// keeps its model cache and header bookkeeping in locals, so nothing carries over from one
    /// call to the next.
    /// </summary>
    public class DynamicExportEngine
    {
        /// <summary>
        /// Supplies the Database, Core, Parameters and AuxiliarTables members that the generators
        /// and row builders query.
        /// </summary>
        private readonly Logic _logic;

        public DynamicExportEngine(Logic logic)
        {
            _logic = logic;
        }

        /// <summary>
        /// Writes one text line per input pair to path, replacing any existing file. A pair whose
        /// model or field list cannot be loaded is skipped without output. An empty list still
        /// creates the file, which is then empty apart from any preamble the encoding writes. The
        /// path guard treats a whitespace-only path the same as null.
        /// </summary>
        public void GenerateTxtFromModels(List<(Guid IdExportModel, IDictionary<string, string> Data)> lines, string path)
        {
            if (lines == null) throw new ArgumentNullException(nameof(lines));
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException(nameof(path));
            Utils.EnsureDirectoryExists(path);

            // Keyed by model id so the model and its fields are read from the database once per
            // model per call, however many lines share it.
            var cache = new Dictionary<Guid, (ExportModelDto model, List<ExportModelFieldDto> fields)>();
            Encoding encoding = Encoding.UTF8;

            // The file encoding comes from the first line's model only. Later lines whose models
            // name a different encoding are still written in this one. A missing first model gives
            // a null name, which ResolveEncoding turns into UTF-8.
            if (lines.Count > 0)
            {
                var first = lines[0];
                var modelDto = _logic.Database.GetExportModelDto(first.IdExportModel);
                encoding = ResolveEncoding(modelDto?.Encoding);
            }

            // Tracks model ids whose header is already written. Each model's header therefore
            // appears once, even when its lines are not consecutive in the input.
            var headerWrittenModels = new HashSet<Guid>();

            using (var w = new StreamWriter(path, false, encoding))
            {
                foreach (var line in lines)
                {
                    if (!cache.TryGetValue(line.IdExportModel, out var cached))
                    {
                        var model = _logic.Database.GetExportModelDto(line.IdExportModel);
                        // A null model is not cached, so the lookup runs again for every later
                        // line carrying the same id.
                        if (model == null) continue;

                        var fields = _logic.Database.GetExportModelFieldWithCatalogDtoByModel(line.IdExportModel);
                        if (fields == null || fields.Count == 0) continue;
                        cached = (model, fields);
                        cache[line.IdExportModel] = cached;
                    }

                    // Set before every write because lines can come from different models. The
                    // header, the blank line after it and the data line that follow all use the
                    // current line's model separator.
                    w.NewLine = ResolveNewLine(cached.model.NewLine);

                    // The header goes out just before the first data line of its model. With
                    // several models in one list, a later model's header can therefore appear
                    // mid-file, after an earlier model's data.
                    if (cached.model.HasHeader && !headerWrittenModels.Contains(cached.model.Id))
                    {
                        var headerLine = BuildTxtHeaderLine(cached.model, cached.fields, true);
                        w.WriteLine(headerLine);
                        w.WriteLine(string.Empty);
                        headerWrittenModels.Add(cached.model.Id);
                    }

                    // Passing true keeps fields keyed exclude_statistics. A line that renders to
                    // an empty string, such as all fields empty with no width rules, writes
                    // nothing.
                    var txt = BuildTxtLine(line.Data, cached.model, cached.fields, true);
                    if (!string.IsNullOrEmpty(txt))
                        w.WriteLine(txt);
                }
            }
        }

        /// <summary>
        /// Builds an xlsx workbook with one worksheet per resolved sheet name. Each sheet holds a
        /// table whose columns merge the fields of every model that maps to it. An optional period
        /// header can be added, and the result is saved to path. An empty list returns once the
        /// directory step has run, so no workbook is written.
        /// </summary>
        public void GenerateExcelFromModels(List<(Guid IdExportModel, IDictionary<string, string> Data)> lines,
            string path,
            DateTime? periodStart = null,
            DateTime? periodEnd = null,
            bool includePeriodHeader = false)
        {
            if (lines == null) throw new ArgumentNullException(nameof(lines));
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException(nameof(path));
            Utils.EnsureDirectoryExists(path);
            if (lines.Count == 0)
                return;

            var cache = new Dictionary<Guid, (ExportModelDto model, List<ExportModelFieldDto> fields)>();

            using (var workbook = new XLWorkbook())
            {
                // One worksheet per resolved sheet name; models sharing a sheet name share the worksheet.
                var linesBySheet = new Dictionary<string, List<(Guid IdExportModel, IDictionary<string, string> Data)>>(StringComparer.OrdinalIgnoreCase);
                // First pass: resolves each line's model, dropping lines whose model or fields are
                // missing, and buckets the remaining lines by sheet name. Matching ignores case,
                // so "Absences" and "absences" share one worksheet.
                foreach (var line in lines)
                {
                    if (!cache.TryGetValue(line.IdExportModel, out var cached))
                    {
                        var model = _logic.Database.GetExportModelDto(line.IdExportModel);
                        if (model == null) continue;

                        var fields = _logic.Database.GetExportModelFieldWithCatalogDtoByModel(line.IdExportModel);
                        if (fields == null || fields.Count == 0) continue;
                        cached = (model, fields);
                        cache[line.IdExportModel] = cached;
                    }

                    var sheetName = ResolveSheetNameForExcel(cached.model);
                    if (!linesBySheet.TryGetValue(sheetName, out var list))
                    {
                        list = new List<(Guid IdExportModel, IDictionary<string, string> Data)>();
                        linesBySheet[sheetName] = list;
                    }
                    list.Add(line);
                }

                foreach (var kvp in linesBySheet)
                {
                    var sheetName = kvp.Key;
                    var items = kvp.Value;
                    if (items.Count == 0) continue;

                    // Builds one column per distinct FieldOrder across the sheet's models. The
                    // ordering is stable, so when two models both use an order, the field from the
                    // model whose line appears first wins and supplies that column's header.
                    // Example: model A has orders 1 and 2, model B has 2 and 3, and A's line comes
                    // first; the columns are A1, A2 and B3.
                    var allFields = items
                        .Select(x => x.IdExportModel)
                        .Distinct()
                        .Where(id => cache.ContainsKey(id))
                        .SelectMany(id => cache[id].fields)
                        .OrderBy(f => f.FieldOrder)
                        .GroupBy(f => f.FieldOrder)
                        .Select(g => g.OrderBy(x => x.FieldOrder).First())
                        .OrderBy(f => f.FieldOrder)
                        .ToList();

                    var dataTable = new DataTable();
                    var headerNames = new List<string>();
                    var existingHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var f in allFields)
                    {
                        // Header text falls back from HeaderText to FieldKey to "col_" plus the
                        // order. Repeats, compared ignoring case, get a numeric suffix from 2
                        // upwards: "Date", "date" and "DATE" become "Date", "date_2" and "DATE_3".
                        var headerText = !string.IsNullOrWhiteSpace(f.HeaderText) ? f.HeaderText! : (f.FieldKey ?? string.Empty);
                        if (string.IsNullOrWhiteSpace(headerText))
                            headerText = $"col_{f.FieldOrder}";

                        var finalHeader = headerText;
                        var suffix = 2;
                        while (existingHeaders.Contains(finalHeader))
                        {
                            finalHeader = $"{headerText}_{suffix}";
                            suffix++;
                        }

                        existingHeaders.Add(finalHeader);
                        headerNames.Add(finalHeader);
                        dataTable.Columns.Add(finalHeader, typeof(string));
                    }

                    // Each cell takes its field from the line's own model, matched by FieldOrder,
                    // not from the field that defined the column. Key, default, format and width
                    // therefore follow that model. A model with no field at that order leaves the
                    // cell empty.
                    foreach (var item in items)
                    {
                        if (!cache.TryGetValue(item.IdExportModel, out var cached)) continue;
                        var row = dataTable.NewRow();
                        for (var i = 0; i < allFields.Count; i++)
                        {
                            var col = allFields[i];
                            var field = cached.fields.FirstOrDefault(x => x.FieldOrder == col.FieldOrder);
                            if (field == null)
                            {
                                row[i] = string.Empty;
                                continue;
                            }

                            var raw = string.Empty;
                            var usedDefault = false;
                            // A whitespace-only FieldKey never matches here. A missing or empty
                            // value falls back to the field's DefaultValue, and usedDefault is
                            // passed on so ApplyFormatting can keep an exact-width default
                            // untrimmed.
                            if (item.Data != null && !string.IsNullOrWhiteSpace(field.FieldKey) &&
                                item.Data.TryGetValue(field.FieldKey, out var foundValue))
                            {
                                raw = foundValue ?? string.Empty;
                            }

                            if (string.IsNullOrEmpty(raw) && !string.IsNullOrEmpty(field.DefaultValue))
                            {
                                raw = field.DefaultValue;
                                usedDefault = true;
                            }

                            // Cells get the same text as the TXT path, including fixed-width
                            // padding and, when the model has a delimiter, surrounding quote
                            // characters.
                            var formatted = ApplyFormatting(raw, field, cached.model, usedDefault);
                            row[i] = ApplyFixedWidth(formatted, field);
                        }

                        dataTable.Rows.Add(row);
                    }

                    // ClosedXML writes the DataTable's column names as the first row and the data
                    // rows below them.
                    workbook.Worksheets.Add(dataTable, sheetName);
                }

                foreach (var ws in workbook.Worksheets)
                {
                    // Only applies when at least one period bound is supplied. Two rows are
                    // inserted above the table: row 1 holds the "Periodo" label and the start and
                    // end dates in columns B and C, row 2 stays blank, and the table header moves
                    // to row 3.
                    if (includePeriodHeader)
                    {
                        if (periodStart.HasValue || periodEnd.HasValue)
                        {
                            ws.Row(1).InsertRowsAbove(2);
                            ws.Row(1).Cell(1).Value = "Periodo";
                            if (periodStart.HasValue) ws.Row(1).Cell(2).Value = periodStart.Value.Date;
                            if (periodEnd.HasValue) ws.Row(1).Cell(3).Value = periodEnd.Value.Date;
                        }
                    }

                    // Runs after the period rows are inserted, so column widths take the label and
                    // date cells into account.
                    ws.Columns().AdjustToContents();
                }

                workbook.SaveAs(path);
            }
        }

        /// <summary>
        /// Takes SheetName, falling back to EntityType and then to "Export". It strips the
        /// characters Excel rejects and cuts the result to 31 characters. Example: "Horas:
        /// extra/mes" becomes "Horas extrames". A name made only of rejected characters also ends
        /// up as "Export".
        /// </summary>
        private static string ResolveSheetNameForExcel(ExportModelDto model)
        {
            // Excel constraints: <= 31 chars, cannot contain : \ / ? * [ ]
            var sheet = (model?.SheetName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(sheet))
                sheet = (model?.EntityType ?? "Export").Trim();

            var cleaned = new string(sheet.Where(c => c != ':' && c != '\\' && c != '/' && c != '?' && c != '*' && c != '[' && c != ']').ToArray());
            if (string.IsNullOrWhiteSpace(cleaned))
                cleaned = "Export";
            if (cleaned.Length > 31)
                cleaned = cleaned.Substring(0, 31);

            return cleaned;
        }

        /// <summary>
        /// Renders one data line from fields sorted by FieldOrder. With a delimiter, it is placed
        /// between the fields that are kept. Without one, the padded values are simply
        /// concatenated, which gives a fixed-column layout when widths are set. When statistics is
        /// false, fields keyed exclude_statistics are dropped; both callers here pass true.
        /// </summary>
        private static string BuildTxtLine(IDictionary<string, string> values, ExportModelDto model,
            List<ExportModelFieldDto> fields, bool statistics)
        {
            var sb = new StringBuilder(128);
            var hasDelimiter = !string.IsNullOrWhiteSpace(model.Delimiter);
            var delimiter = hasDelimiter ? ResolveDelimiter(model.Delimiter) : string.Empty;

            var orderedFields = fields.OrderBy(f => f.FieldOrder).ToList();
            var firstField = true;
            foreach (var field in orderedFields)
            {
                if (!statistics && IsStatisticsField(field))
                    continue;

                // firstField makes the delimiter go before every kept field except the first. A
                // skipped statistics field therefore never leaves an empty slot or a doubled
                // delimiter.
                if (hasDelimiter)
                {
                    if (!firstField)
                        sb.Append(delimiter);
                    firstField = false;
                }
                else
                {
                    firstField = false;
                }

                var raw = string.Empty;
                var usedDefault = false;
                // The lookup honours whatever comparer the caller's dictionary uses. Dictionaries
                // from BuildValuesForExport ignore case.
                if (values != null && !string.IsNullOrEmpty(field.FieldKey) &&
                    values.TryGetValue(field.FieldKey!, out var found))
                {
                    raw = found ?? string.Empty;
                }

                // A missing or empty value takes the DefaultValue. Example: field "code" with
                // default "000" and no value writes "000", before formatting and width rules run.
                if (string.IsNullOrEmpty(raw) && !string.IsNullOrEmpty(field.DefaultValue))
                {
                    raw = field.DefaultValue!;
                    usedDefault = true;
                }

                var formatted = ApplyFormatting(raw, field, model, usedDefault);
                var padded = ApplyFixedWidth(formatted, field);
                sb.Append(padded);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes HeaderText through the same ordering, delimiter and ApplyFixedWidth rules as
        /// BuildTxtLine, so header columns line up with fixed-width data. Header text is not
        /// formatted or quoted.
        /// </summary>
        private static string BuildTxtHeaderLine(ExportModelDto model,
            List<ExportModelFieldDto> fields, bool statistics)
        {
            var sb = new StringBuilder(128);
            var hasDelimiter = !string.IsNullOrWhiteSpace(model.Delimiter);
            var delimiter = hasDelimiter ? ResolveDelimiter(model.Delimiter) : string.Empty;

            var orderedFields = fields.OrderBy(f => f.FieldOrder).ToList();
            var firstField = true;
            foreach (var field in orderedFields)
            {
                if (!statistics && IsStatisticsField(field))
                    continue;

                if (hasDelimiter)
                {
                    if (!firstField)
                        sb.Append(delimiter);
                    firstField = false;
                }
                else
                {
                    firstField = false;
                }

                var header = field.HeaderText ?? string.Empty;
                var padded = ApplyFixedWidth(header, field);
                sb.Append(padded);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Matches the key "exclude_statistics" in any letter case.
        /// </summary>
        private static bool IsStatisticsField(ExportModelFieldDto field)
        {
            return string.Equals(field.FieldKey, "exclude_statistics", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a field's output in fixed stages: leading control tokens are read off
        /// FormatString, then optional trim, half-hour rounding, one of the duration, decimal or
        /// date formatters, compacting and quoting. Example: FormatString "q:auto|round:0.5|HH:mm"
        /// with value "01:20:00" rounds to "01:30:00", then formats as "01:30", which is not quoted
        /// because it holds no delimiter, quote or line break.
        /// </summary>
        private static string ApplyFormatting(string value, ExportModelFieldDto field, ExportModelDto model,
            bool isDefaultValue = false)
        {
            var result = value ?? string.Empty;

            var format = field.FormatString ?? string.Empty;

            // Control tokens (can coexist with the actual format string):
            // - quote:always|quote:auto
            // - compact (remove dots/commas)
            // - round:0.5 (half-hour rounding, only for TimeSpan values)
            string quoteMode = string.Empty;
            var compact = false;
            var roundHalfHour = false;

            // Only leading tokens are read. The first token that is not a control token ends the
            // loop, and everything from it on, pipes included, is the format. So "compact|0.00"
            // gives compact with format "0.00", while "0.00|compact" leaves "0.00|compact" as the
            // format.
            while (!string.IsNullOrWhiteSpace(format))
            {
                var trimmed = format.Trim();
                var pipe = trimmed.IndexOf('|');
                var token = pipe >= 0 ? trimmed.Substring(0, pipe) : trimmed;
                var rest = pipe >= 0 ? trimmed.Substring(pipe + 1) : string.Empty;

                if (token.StartsWith("quote:", StringComparison.OrdinalIgnoreCase) ||
                    token.StartsWith("q:", StringComparison.OrdinalIgnoreCase))
                {
                    // An empty value after the colon means "always". Any other value, such as
                    // "q:never", is stored as is. It then matches neither "always" nor "auto", so
                    // no quoting happens, and it also blocks the model-level QuoteMode fallback
                    // further down.
                    var v = token.Substring(token.IndexOf(':') + 1).Trim();
                    if (string.IsNullOrWhiteSpace(v))
                        v = "always";
                    quoteMode = v;
                    format = rest;
                    continue;
                }

                if (string.Equals(token, "compact", StringComparison.OrdinalIgnoreCase))
                {
                    compact = true;
                    format = rest;
                    continue;
                }

                if (token.StartsWith("round:", StringComparison.OrdinalIgnoreCase))
                {
                    // Only "round:0.5" turns rounding on. Any other round value is consumed and
                    // ignored.
                    var v = token.Substring(token.IndexOf(':') + 1).Trim();
                    if (string.Equals(v, "0.5", StringComparison.OrdinalIgnoreCase))
                        roundHalfHour = true;
                    format = rest;
                    continue;
                }

                break;
            }

            // A default that already fills FixedWidth exactly, with no pad direction, keeps its
            // whitespace. Example: a default of "  7" with width 3 stays "  7" even when the field
            // asks for trimming.
            var operationalTrim = field.Trim;
            if (isDefaultValue)
            {
                if (field.FixedWidth.HasValue &&
                    field.FixedWidth.Value > 0 &&
                    (field.PadDirection ?? "none").Trim().ToLowerInvariant() == "none" &&
                    result.Length == field.FixedWidth.Value)
                {
                    operationalTrim = false;
                }
            }

            if (operationalTrim)
                result = result.Trim();

            // Applies only when the text holds ':' and parses as a TimeSpan (a plain number such
            // as "2" would parse as days). The result is re-emitted in "c" form, such as
            // "01:30:00", so later duration or number formats still parse it.
            if (roundHalfHour && result.IndexOf(':') >= 0 &&
                TimeSpan.TryParse(result, CultureInfo.InvariantCulture, out var ts))
            {
                result = RoundToHalfHour(ts).ToString("c", CultureInfo.InvariantCulture);
            }

            // The formatters are tried in a fixed order, and the first success wins. A format that
            // looks like a duration (colons, "mm", "HH" and so on) with a value that parses as
            // time or as hours never reaches the decimal or date step. Example: format "0.00" with
            // "01:30:00" is not a duration format, so the decimal step gives "1.50".
            if (!string.IsNullOrWhiteSpace(format))
            {
                if (TryFormatDuration(result, format, out var durationOut))
                {
                    result = durationOut;
                }
                else if (TryFormatDecimal(result, format, model.DecimalSeparator, out var numOut))
                {
                    result = numOut;
                }
                else if (TryFormatDate(result, format, out var dtOut))
                {
                    result = dtOut;
                }
            }

            // Removes every dot and comma, including one that acts as the decimal separator:
            // "1,50" becomes "150".
            if (compact)
                result = (result ?? string.Empty).Replace(".", string.Empty).Replace(",", string.Empty);

            // CSV-style quoting applied to the field content (not to the whole line).
            // Only meaningful when the export model uses a delimiter.
            if (!string.IsNullOrWhiteSpace(model?.Delimiter))
            {
                var delimiter = ResolveDelimiter(model.Delimiter);
                var modeToUse = quoteMode;

                // If format did not explicitly request quoting, allow ExportModel.QuoteMode
                // to apply to delimited exports.
                if (string.IsNullOrWhiteSpace(modeToUse) &&
                    string.Equals(model.QuoteMode, "field", StringComparison.OrdinalIgnoreCase))
                {
                    modeToUse = "auto";
                }

                if (string.Equals(modeToUse, "always", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(modeToUse, "auto", StringComparison.OrdinalIgnoreCase))
                {
                    var mustQuote = string.Equals(modeToUse, "always", StringComparison.OrdinalIgnoreCase);
                    if (!mustQuote)
                    {
                        // In auto mode, a value is quoted when it holds the delimiter, a double
                        // quote, CR or LF. Inner quotes are doubled, so a"b becomes "a""b". The
                        // added quotes count toward any width limit that ApplyFixedWidth applies
                        // afterwards.
                        mustQuote = !string.IsNullOrEmpty(result) &&
                                    (result.Contains(delimiter) ||
                                     result.Contains("\"") ||
                                     result.Contains("\n") ||
                                     result.Contains("\r"));
                    }

                    if (mustQuote)
                    {
                        var inner = (result ?? string.Empty).Replace("\"", "\"\"");
                        result = "\"" + inner + "\"";
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Rounds up to the next half hour. 1:10 becomes 1:30, 1:30 stays, 1:31 becomes 2:00, and a
        /// whole 2:00 stays. Zero and negative spans return zero.
        /// </summary>
        private static TimeSpan RoundToHalfHour(TimeSpan ts)
        {
            if (ts.TotalMinutes <= 0)
                return TimeSpan.Zero;

            var baseHours = Math.Floor(ts.TotalHours);
            var remainderMinutes = ts.TotalMinutes - baseHours * 60;

            if (remainderMinutes <= 0)
                return TimeSpan.FromHours(baseHours);

            if (remainderMinutes > 30)
                return TimeSpan.FromHours(baseHours + 1);

            return TimeSpan.FromMinutes(baseHours * 60 + 30);
        }

        /// <summary>
        /// Reached only when the duration and decimal formatters have both declined. It requires at
        /// least one date or time letter in the format. The value is parsed with the current
        /// culture first, then with the invariant culture, and the output always uses the invariant
        /// culture.
        /// </summary>
        private static bool TryFormatDate(string value, string format, out string formatted)
        {
            formatted = string.Empty;

            if (string.IsNullOrWhiteSpace(value))
                return false;

            if (string.IsNullOrWhiteSpace(format))
                return false;

            // Must contain date/time tokens
            if (!(format.IndexOf('y') >= 0 || format.IndexOf('M') >= 0 || format.IndexOf('d') >= 0 ||
                  format.IndexOf('H') >= 0 || format.IndexOf('h') >= 0 || format.IndexOf('m') >= 0 || format.IndexOf('s') >= 0))
            {
                return false;
            }

            // Parse with CurrentCulture first, fall back to invariant parsing.
            if (!DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out var dt))
            {
                if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    return false;
            }

            // Always format using invariant numeric conventions
            formatted = dt.ToString(format, CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Converts the value to a decimal and formats it with the invariant culture. Commas become
        /// dots before parsing, so "1,5" reads as 1.5. A FormatException returns false, so the date
        /// step can still try. When DecimalSeparator is set, its first character replaces every dot
        /// and comma in the output, including group separators: "N2" of 1234.5 with "," gives
        /// "1,234,50".
        /// </summary>
        private static bool TryFormatDecimal(string value, string format, string? decimalSeparator, out string formatted)
        {
            formatted = string.Empty;

            if (string.IsNullOrWhiteSpace(value))
                return false;

            decimal num;
            // TimeSpan text (holding ':') is tried before plain numbers and converted to decimal
            // hours: "1.02:00:00" (the "c" form of 26 hours) becomes 26, while "1" stays 1.
            if (value.IndexOf(':') >= 0 && TimeSpan.TryParse(value.Trim(), CultureInfo.InvariantCulture, out var ts))
            {
                num = (decimal)ts.TotalHours;
            }
            else if (!decimal.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out num))
            {
                return false;
            }

            try
            {
                formatted = num.ToString(format, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(decimalSeparator))
            {
                var ds = decimalSeparator.Trim()[0];
                formatted = formatted.Replace('.', ds).Replace(',', ds);
            }

            return true;
        }

        /// <summary>
        /// Reduces the value to whole minutes, rounding half away from zero. Negative totals are
        /// clamped to 0. A decimal value counts as hours: "1.5" becomes 90 minutes. The formats
        /// "minutes" and "total_minutes" return the minute count, so "01:30:00" gives "90". Any
        /// other format drops apostrophes and fills in HH (total hours, which can exceed 24), hh
        /// (the hour part of the span), mm and ss. Example: "HH'h'mm" with "01:30:00" becomes
        /// "HHhmm", then "01h30".
        /// </summary>
        private static bool TryFormatDuration(string value, string format, out string formatted)
        {
            // Supports a minimal subset:
            // - HH:mm
            // - HH:mm:ss
            // - 'h'
            // Accepts inputs as TimeSpan or decimal hours.
            formatted = string.Empty;
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(format))
                return false;

            // Some UIs serialize ':' as "\:" inside format strings to force literal ':' output.
            var normalizedFormat = format.Replace("\\:", ":");

            // Decides whether the format is handled here at all. Any colon, any "mm" or "HH", or a
            // quoted h marker is enough, so date-time formats such as "dd/MM/yyyy HH:mm" also
            // pass. Date values then fail both parses below and fall through to the later
            // formatters.
            var looksDuration =
                normalizedFormat.Contains(":") ||
                normalizedFormat.Contains("min") ||
                normalizedFormat.Contains("'h'") ||
                normalizedFormat.Contains("h'") ||
                normalizedFormat.IndexOf("HH", StringComparison.Ordinal) >= 0 ||
                normalizedFormat.IndexOf("hh", StringComparison.Ordinal) >= 0 ||
                normalizedFormat.IndexOf("mm", StringComparison.Ordinal) >= 0 ||
                string.Equals(normalizedFormat, "minutes", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalizedFormat, "total_minutes", StringComparison.OrdinalIgnoreCase);

            if (!looksDuration)
                return false;

            int totalMinutes;

            // Only text holding ':' is read as a TimeSpan; a plain "2" is 2 hours, not 2 days.
            if (value.IndexOf(':') >= 0 && TimeSpan.TryParse(value.Trim(), CultureInfo.InvariantCulture, out var ts))
            {
                // Round to nearest minute
                totalMinutes = (int)Math.Round(ts.TotalMinutes, MidpointRounding.AwayFromZero);
            }
            else
            {
                // fallback: decimal hours
                if (!decimal.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var hours))
                    return false;

                totalMinutes = (int)Math.Round(hours * 60m, MidpointRounding.AwayFromZero);
                // Rebuilt from the rounded minutes so that "hh" reflects the same value as HH and
                // mm when the input was decimal hours.
                ts = TimeSpan.FromMinutes(totalMinutes);
            }

            if (totalMinutes < 0)
                totalMinutes = 0;

            var hh = totalMinutes / 60;
            var mm = totalMinutes % 60;

            if (string.Equals(normalizedFormat, "minutes", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalizedFormat, "total_minutes", StringComparison.OrdinalIgnoreCase))
            {
                formatted = totalMinutes.ToString(CultureInfo.InvariantCulture);
                return true;
            }

            var outFmt = normalizedFormat.Replace("'", string.Empty);
            var outHH = hh.ToString("00", CultureInfo.InvariantCulture);
            // For 26 hours ("1.02:00:00"), HH gives "26" while hh gives "02", because
            // TimeSpan.Hours excludes whole days.
            var outhh = ts.Hours.ToString("00", CultureInfo.InvariantCulture);
            var outMM = mm.ToString("00", CultureInfo.InvariantCulture);

            // The total is rounded to the minute, so "ss" is always "00": "HH:mm:ss" gives "01:10:00".
            outFmt = outFmt
                .Replace("HH", outHH)
                .Replace("hh", outhh)
                .Replace("mm", outMM)
                .Replace("ss", "00");

            formatted = outFmt;
            return true;
        }

        /// <summary>
        /// With FixedWidth above 0, text is cut to the width. Text that fills it exactly and has no
        /// pad direction is returned unchanged. Otherwise it is padded with the first PadChar
        /// character (default space): "left" and "none" pad on the left, "right" on the right, and
        /// any other direction pads right with spaces. Example: width 5, PadChar "0", direction
        /// "none": "42" becomes "00042".
        /// </summary>
        private static string ApplyFixedWidth(string value, ExportModelFieldDto field)
        {
            var result = value ?? string.Empty;

            if (field.FixedWidth.HasValue && field.FixedWidth.Value > 0)
            {
                var width = field.FixedWidth.Value;
                if (result.Length > width)
                    result = result.Substring(0, width);

                if (result.Length == width)
                {
                    var hasPadDirection = (field.PadDirection ?? "none").Trim().ToLowerInvariant() != "none";
                    if (!hasPadDirection)
                        return result;
                }

                var padCharText = string.IsNullOrEmpty(field.PadChar) ? " " : field.PadChar;
                var padChar = padCharText[0];
                var direction = (field.PadDirection ?? "none").Trim().ToLowerInvariant();

                if (direction == "left")
                    return result.PadLeft(width, padChar);
                if (direction == "right")
                    return result.PadRight(width, padChar);

                if (direction == "none")
                    return result.PadLeft(width, padChar);

                return result.PadRight(width, ' ');
            }

            // Without a fixed width, MaxLength truncates first and MinLength pads afterwards.
            // Unlike the fixed-width branch, "none" and unknown directions here pad on the right
            // with spaces: MinLength 4 turns "42" into "42  ".
            var minLength = 0;
            if (field.MinLength.HasValue && field.MinLength.Value > 0) minLength = field.MinLength.Value;

            var maxLength = 0;
            if (field.MaxLength.HasValue && field.MaxLength.Value > 0) maxLength = field.MaxLength.Value;

            if (maxLength > 0 && result.Length > maxLength)
                result = result.Substring(0, maxLength);

            if (minLength > 0 && result.Length < minLength)
            {
                var padCharText = string.IsNullOrEmpty(field.PadChar) ? " " : field.PadChar;
                var padChar = padCharText[0];
                var direction = (field.PadDirection ?? "none").Trim().ToLowerInvariant();

                if (direction == "left")
                    return result.PadLeft(minLength, padChar);
                if (direction == "right")
                    return result.PadRight(minLength, padChar);
                return result.PadRight(minLength, ' ');
            }

            return result;
        }

        /// <summary>
        /// Passes the trimmed name to Encoding.GetEncoding. An empty name, or any exception such as
        /// an unknown name, gives UTF-8, whose byte order mark StreamWriter writes at the start of
        /// the file.
        /// </summary>
        private static Encoding ResolveEncoding(string encodingName)
        {
            if (string.IsNullOrWhiteSpace(encodingName))
                return Encoding.UTF8;

            try
            {
                return Encoding.GetEncoding(encodingName.Trim());
            }
            catch
            {
                return Encoding.UTF8;
            }
        }

        /// <summary>
        /// Accepts "CRLF" and "LF" in any case, with surrounding spaces ignored. Anything else,
        /// including empty, gives the platform newline.
        /// </summary>
        private static string ResolveNewLine(string newLine)
        {
            if (string.IsNullOrWhiteSpace(newLine))
                return Environment.NewLine;

            var value = newLine.Trim().ToUpperInvariant();
            if (value == "CRLF") return "\r\n";
            if (value == "LF") return "\n";

            return Environment.NewLine;
        }

        /// <summary>
        /// Turns the two-character sequences backslash-t, backslash-n, backslash-r, backslash-quote
        /// and a double backslash into the characters they name. Example: the stored text \t
        /// becomes a real tab.
        /// </summary>
        private static string ResolveDelimiter(string delimiter)
        {
            // Important:
            // - We must NOT use String.Trim() here because some delimiters are literally a space (" ").
            // - We DO support escape sequences entered as literal sequences in the UI/JSON: "\\t", "\\n", "\\r", "\\\"", "\\\\".
            if (string.IsNullOrWhiteSpace(delimiter))
                return delimiter;

            return delimiter
                .Replace("\\t", "\t")
                .Replace("\\n", "\n")
                .Replace("\\r", "\r")
                .Replace("\\\"", "\"")
                .Replace("\\\\", "\\");
        }

        /// <summary>
        /// Produces the value dictionary that BuildTxtLine and the Excel path read through
        /// FieldKey. Keys ignore case. A null row gives an empty dictionary, so every field falls
        /// back to its default. DateTime.MinValue dates become empty strings. Quantity uses the
        /// TimeSpan "c" form, which the duration and decimal formatters parse back: 7.5 hours is
        /// "07:30:00" and 26 hours is "1.02:00:00".
        /// </summary>
        public static IDictionary<string, string> BuildValuesForExport(DynamicExportReportViewModel row)
        {
            if (row == null)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var dateText = row.Date == DateTime.MinValue ? string.Empty : row.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var startDateText = row.StartDate == DateTime.MinValue ? string.Empty : row.StartDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var endDateText = row.EndDate == DateTime.MinValue ? string.Empty : row.EndDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var quantityText = row.Quantity.HasValue ? row.Quantity.Value.ToString("c", CultureInfo.InvariantCulture) : string.Empty;

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["employee_number"] = row.EmployeeNumber ?? string.Empty,
                ["employee_name"] = row.EmployeeName ?? string.Empty,
                ["employee_department_name"] = row.EmployeeDepartmentName ?? string.Empty,
                ["employee_department_code"] = row.EmployeeDepartmentCode ?? string.Empty,
                ["employee_company_number"] = row.EmployeeCompanyNumber ?? string.Empty,
                ["employee_company_name"] = row.EmployeeCompanyName ?? string.Empty,
                ["date"] = dateText,
                ["code"] = row.Code ?? string.Empty,
                ["quantity"] = quantityText,
                ["start_date"] = startDateText,
                ["end_date"] = endDateText,
                ["abbreviation"] = row.Abbreviation ?? string.Empty,
                ["name"] = row.AbsenceName ?? string.Empty,
                ["description"] = row.Description ?? string.Empty,
                ["exported_in_days"] = row.ExportedInDays ? "1" : "0",
                ["absence_meal_allowance"] = row.AbsenceMealAllowance ?? string.Empty,
                ["absence_number_days"] = row.AbsenceNumberDays.ToString(),
                ["vacation_meal_allowance"] = row.VacationMealAllowance ?? string.Empty
            };
        }

        /// <summary>
        /// Loads the absences in the range and groups them per employee, ordered by EndDate then
        /// ReasonCode. Employees are then walked in the order of idsEmployees; an id listed twice
        /// yields its rows twice. Reasons marked GroupOnExport are summed into one row per reason,
        /// appended after that employee's individual rows. Every other absence gets its own row,
        /// with a quantity chosen by the exported-in-days, group and rounding rules below.
        /// </summary>
        public List<DynamicExportReportViewModel> BuildAbsenceRows(
            List<Guid> idsEmployees,
            Dictionary<Guid, EmployeeAggregateDto> employeesById,
            DateTime startDate,
            DateTime endDate,
            bool exportAbsencesWithEndDate,
            bool roundAbsences = false,
            Guid? selectedGroupId = null)
        {
            var absences = _logic.Database.GetAbsencesWithReasonListDto(idsEmployees, startDate, endDate, null, 0, 1, true);
            if (absences == null) return new List<DynamicExportReportViewModel>();

            var absencesByEmployee = absences
                .GroupBy(x => x.IdEmployee)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(a => a.EndDate).ThenBy(a => a.ReasonCode).ToList());

            var employeeSchedulesCache = new Dictionary<Guid, Dictionary<DateTime, ScheduleDto>>();
            var rows = new List<DynamicExportReportViewModel>();

            foreach (var idEmployee in idsEmployees)
            {
                // Employees absent from employeesById, or with no absences, produce no rows.
                if (!employeesById.TryGetValue(idEmployee, out var employeeDto)) continue;
                if (!absencesByEmployee.TryGetValue(idEmployee, out var employeeAbsences) || employeeAbsences.Count == 0) continue;

                // A trimmed RhEmployeeNumber is preferred. When it is empty, the internal Number,
                // written with the invariant culture, is used instead.
                var employeeNumber = (employeeDto.RhEmployeeNumber ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(employeeNumber))
                    employeeNumber = employeeDto.Number.ToString(CultureInfo.InvariantCulture);

                var groupedByReason = new Dictionary<Guid, (
                    TimeSpan totalDuration,
                    string reasonCode,
                    string abbreviation,
                    string name,
                    string description)>();

                var isArtsoftGroup = selectedGroupId.HasValue && selectedGroupId.Value == Oids.idExportModelGroupArtsoft;

                // Schedules are only loaded when at least one of the employee's absences is
                // exported in days. The window starts a day before startDate and ends at the end
                // of the day after endDate.
                var shouldComputeSchedules = employeeAbsences.Any(a => a.Reason != null && a.Reason.ExportedInDays);
                Dictionary<DateTime, ScheduleDto> schedulesByDate = null;

                if (shouldComputeSchedules && !employeeSchedulesCache.TryGetValue(idEmployee, out schedulesByDate))
                {
                    schedulesByDate = _logic.Core.GetSchedulesDictionary(
                        idEmployee,
                        startDate.Date.AddDays(-1),
                        SharedUtils.GetEndDay(endDate.AddDays(1)))!;
                    employeeSchedulesCache[idEmployee] = schedulesByDate;
                }

                foreach (var absence in employeeAbsences)
                {
                    // Built from the absence's Hours and Minutes with seconds at zero, so the
                    // duration is always a whole number of minutes.
                    var durationValue = new TimeSpan(absence.Hours, absence.Minutes, 0);

                    // The first absence seen for a reason supplies the code and texts. Later ones
                    // add only their duration. continue skips the per-absence row for grouped
                    // reasons.
                    if (absence.Reason != null && absence.Reason.GroupOnExport)
                    {
                        var reasonCode = absence.ReasonCode ?? string.Empty;
                        var reasonAbbreviation = absence.Reason?.Abbreviation ?? string.Empty;
                        var reasonName = absence.Reason?.Name ?? string.Empty;
                        var reasonDescription = absence.Reason?.Description ?? string.Empty;

                        if (groupedByReason.ContainsKey(absence.IdReasons))
                        {
                            var existing = groupedByReason[absence.IdReasons];
                            groupedByReason[absence.IdReasons] =
                            (
                                existing.totalDuration.Add(durationValue),
                                existing.reasonCode,
                                existing.abbreviation,
                                existing.name,
                                existing.description
                            );
                        }
                        else
                        {
                            groupedByReason.Add(absence.IdReasons,
                            (
                                durationValue,
                                reasonCode,
                                reasonAbbreviation,
                                reasonName,
                                reasonDescription
                            ));
                        }
                        continue;
                    }

                    var exportedInDays = absence.Reason != null && absence.Reason.ExportedInDays;
                    // Defaults to 8 hours. It is replaced by the time-of-day part of MinWorkHours
                    // from the schedule on the absence's end date, when the employee has a
                    // schedule that day.
                    var schedHours = TimeSpan.FromHours(8);

                    if (exportedInDays && schedulesByDate != null)
                    {
                        var day = absence.EndDate.Date;
                        if (schedulesByDate.ContainsKey(day) && schedulesByDate[day].EmployeeHasSchedule)
                        {
                            schedHours = schedulesByDate[day].MinWorkHours.TimeOfDay;
                        }
                    }

                    TimeSpan quantity = durationValue;
                    var absenceNumberDays = 0;

                    // Exported-in-days rows count one day. When selectedGroupId matches the group
                    // id above, quantity is set to one minute. Otherwise the absence's hours are
                    // multiplied by the scheduled minutes: a 1:00 absence with a 7:30 schedule
                    // gives 450 minutes (7:30), and a 0:30 absence with the default 8 hours gives
                    // 240 minutes (4:00).
                    if (exportedInDays)
                    {
                        absenceNumberDays = 1;
                        if (isArtsoftGroup)
                        {
                            quantity = TimeSpan.FromMinutes(1);
                        }
                        else
                        {
                            var absenceHours = durationValue.TotalHours;
                            if (absenceHours < 0)
                                absenceHours = 0;
                            quantity = TimeSpan.FromMinutes(Math.Round(absenceHours * schedHours.TotalMinutes, 0, MidpointRounding.AwayFromZero));
                        }
                    }
                    else if (roundAbsences && !isArtsoftGroup)
                    {
                        var baseHours = Math.Floor(durationValue.TotalHours);
                        var remainderMinutes = durationValue.TotalMinutes - baseHours * 60;
                        if (remainderMinutes > 0)
                        {
                            if (remainderMinutes > 30)
                            {
                                quantity = TimeSpan.FromHours(baseHours + 1);
                            }
                            else
                            {
                                quantity = TimeSpan.FromMinutes(baseHours * 60 + 30);
                            }
                        }
                    }
                    else if (isArtsoftGroup)
                    {
                        quantity = TimeSpan.FromMinutes(Math.Round(durationValue.TotalMinutes, 0, MidpointRounding.AwayFromZero));
                    }

                    // The meal allowance flag is "1" for in-days absences of at least one hour,
                    // and for other absences of at least eight hours. Otherwise it is "0".
                    var absenceMealAllowance = exportedInDays
                        ? (durationValue.TotalHours >= 1 ? "1" : "0")
                        : (durationValue.TotalHours >= 8 ? "1" : "0");

                    // Date is endDate, the period end, when exportAbsencesWithEndDate is set, and
                    // the absence's start date otherwise. StartDate and EndDate always come from
                    // the absence.
                    rows.Add(new DynamicExportReportViewModel
                    {
                        IdEmployee = employeeDto.IdEmployees,
                        Number = employeeDto.Number,
                        Name = employeeDto.Name,
                        EmployeeNumber = employeeNumber,
                        EmployeeName = employeeDto.Name ?? string.Empty,
                        EmployeeDepartmentName = employeeDto.DepartmentName ?? string.Empty,
                        EmployeeDepartmentCode = employeeDto.Department.Code ?? string.Empty,
                        EmployeeCompanyNumber = employeeDto.Employee.CompanyNumber ?? string.Empty,
                        EmployeeCompanyName = employeeDto.Employee.CompanyNameDecrypt ?? string.Empty,
                        EntityType = "absences",
                        EntityTypeText = "Absences",
                        Date = exportAbsencesWithEndDate ? endDate : absence.Absence.StartDate,
                        StartDate = absence.Absence.StartDate,
                        EndDate = absence.EndDate,
                        Code = absence.ReasonCode ?? string.Empty,
                        Quantity = quantity,
                        Abbreviation = absence.Reason?.Abbreviation ?? string.Empty,
                        AbsenceName = absence.Reason?.Name ?? string.Empty,
                        Description = absence.Reason?.Description ?? string.Empty,
                        ExportedInDays = exportedInDays,
                        AbsenceMealAllowance = absenceMealAllowance,
                        AbsenceNumberDays = absenceNumberDays
                    });
                }

                // Grouped rows are ordered by reason id. They are all dated at the period end,
                // carry the summed duration, and are never exported in days or flagged for the
                // meal allowance.
                foreach (var grouped in groupedByReason.OrderBy(x => x.Key))
                {
                    rows.Add(new DynamicExportReportViewModel
                    {
                        IdEmployee = employeeDto.IdEmployees,
                        Number = employeeDto.Number,
                        Name = employeeDto.Name,
                        EmployeeNumber = employeeNumber,
                        EmployeeName = employeeDto.Name ?? string.Empty,
                        EmployeeDepartmentName = employeeDto.DepartmentName ?? string.Empty,
                        EmployeeDepartmentCode = employeeDto.Department.Code ?? string.Empty,
                        EmployeeCompanyNumber = employeeDto.Employee.CompanyNumber ?? string.Empty,
                        EmployeeCompanyName = employeeDto.Employee.CompanyNameDecrypt ?? string.Empty,
                        EntityType = "absences",
                        EntityTypeText = "Absences",
                        Date = endDate.Date,
                        StartDate = endDate,
                        EndDate = endDate,
                        Code = grouped.Value.reasonCode ?? string.Empty,
                        Quantity = grouped.Value.totalDuration,
                        Abbreviation = grouped.Value.abbreviation ?? string.Empty,
                        AbsenceName = grouped.Value.name ?? string.Empty,
                        Description = grouped.Value.description ?? string.Empty,
                        ExportedInDays = false,
                        AbsenceMealAllowance = "0",
                        AbsenceNumberDays = 0
                    });
                }
            }

            return rows;
        }

        /// <summary>
        /// Loads the extra hours and work resumes for the range. Each record becomes one row
        /// holding the hours above the employee's minimum threshold. Records are dropped when they
        /// fall below the threshold or end at zero or less, and also when they lack a work resume
        /// on their processing date, unless their type is in the list SharedUtils exempts from that
        /// check. With groupExtraHours, rows are then merged per employee, code and company number.
        /// </summary>
        public List<DynamicExportReportViewModel> BuildExtraHoursRows(
            List<Guid> idsEmployees,
            Dictionary<Guid, EmployeeAggregateDto> employeesById,
            DateTime startDate,
            DateTime endDate,
            bool groupExtraHours = false)
        {
            var extraHours = _logic.Database.GetExtraHoursListDto(idsEmployees, startDate, endDate, null);
            if (extraHours == null) return new List<DynamicExportReportViewModel>();

            var workResumes = _logic.Database.GetWorkResumeAggregate(
                idsEmployees, 
                startDate, 
                endDate, 
                onlyApproved: false, 
                withoutFingerprints: false, 
                onlyMarkingsApproved: true, 
                onlyHoursApproved: true, 
                withoutPresence: false, 
                withAbsenceOrPresence: false, 
                withoutPresenceOrderByEmployee: false);

            var rows = new List<DynamicExportReportViewModel>();

            foreach (var idEmployee in idsEmployees)
            {
                if (!employeesById.TryGetValue(idEmployee, out var employeeDto)) continue;

                // The threshold is read per employee. When it is above zero, it acts both as a
                // floor and as an amount subtracted from each record.
                var minExtraHoursToExport = _logic.Core.GetMinExtraHoursToExport(employeeDto.Employee);

                var employeeNumber = (employeeDto.RhEmployeeNumber ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(employeeNumber))
                    employeeNumber = employeeDto.Number.ToString(CultureInfo.InvariantCulture);

                // Scans the full extra-hours list for each employee, so only that employee's
                // records are processed here.
                foreach (var extra in extraHours.Where(x => x.IdEmployees == idEmployee).ToList())
                {
                    if (!SharedUtils.IsTypeExtraHoursToIgnoreApproved(extra.IdTypeExtraHours) &&
                        workResumes.FirstOrDefault(wr => wr.WorkResume.IdEmployee == idEmployee && wr.WorkResume.Date.Date == extra.DateOfProccess.Date) == null)
                        continue;

                    // Worked example: quantity 2.346 with threshold 0.5. The threshold is checked
                    // against the unrounded 2.346 and passes. 2.346 rounds to 2.35, minus 0.5
                    // gives 1.85 hours, which becomes a quantity of 1:51.
                    var calculatedQuantity = Math.Round(extra.Quantity, 2);
                    if (minExtraHoursToExport > 0)
                    {
                        if (minExtraHoursToExport > extra.Quantity) continue;
                        calculatedQuantity -= minExtraHoursToExport;
                    }

                    if (calculatedQuantity <= 0) continue;

                    // A type id not found in the auxiliary table leaves Code and Description
                    // empty.
                    var typeExtraHour = _logic.AuxiliarTables.TypeExtraHours.FirstOrDefault(x => x.IdTypeExtraHours == extra.IdTypeExtraHours);

                    rows.Add(new DynamicExportReportViewModel
                    {
                        IdEmployee = employeeDto.IdEmployees,
                        Number = employeeDto.Number,
                        Name = employeeDto.Name,
                        EmployeeNumber = employeeNumber,
                        EmployeeName = employeeDto.Name ?? string.Empty,
                        EmployeeDepartmentName = employeeDto.DepartmentName ?? string.Empty,
                        EmployeeDepartmentCode = employeeDto.Department.Code ?? string.Empty,
                        EmployeeCompanyNumber = employeeDto.Employee.CompanyNumber ?? string.Empty,
                        EmployeeCompanyName = employeeDto.Employee.CompanyNameDecrypt ?? string.Empty,
                        EntityType = "extra_hours",
                        EntityTypeText = "Extra Hours",
                        Date = extra.DateOfProccess,
                        StartDate = extra.DateOfProccess,
                        EndDate = extra.DateOfProccess,
                        Code = typeExtraHour?.Code ?? string.Empty,
                        Quantity = TimeSpan.FromHours((double)calculatedQuantity),
                        Description = typeExtraHour?.Description ?? string.Empty
                    });
                }
            }

            // Each group keeps its earliest row by StartDate, EndDate and Date, and modifies it in
            // place. Its Quantity becomes the sum of all quantities in minutes, and its EndDate
            // comes from the latest row. Grouped output is sorted by EmployeeNumber then Code.
            // Without grouping, rows follow employee input order and then the fetched record
            // order.
            if (groupExtraHours && rows.Count > 0)
            {
                rows = rows
                    .GroupBy(r => new
                    {
                        r.IdEmployee,
                        Code = (r.Code ?? string.Empty).Trim(),
                        EmployeeCompanyNumber = (r.EmployeeCompanyNumber ?? string.Empty).Trim()
                    })
                    .Select(g =>
                    {
                        var groupedRows = g
                            .OrderBy(x => x.StartDate)
                            .ThenBy(x => x.EndDate)
                            .ThenBy(x => x.Date)
                            .ToList();

                        var firstRow = groupedRows.First();
                        var lastRow = groupedRows.Last();
                        var totalQuantity = TimeSpan.FromMinutes(
                            groupedRows
                                .Where(x => x.Quantity.HasValue)
                                .Sum(x => x.Quantity.Value.TotalMinutes));

                        firstRow.Quantity = totalQuantity;
                        firstRow.EndDate = lastRow.EndDate;

                        return firstRow;
                    })
                    .OrderBy(x => x.EmployeeNumber)
                    .ThenBy(x => x.Code)
                    .ToList();
            }

            return rows;
        }

        /// <summary>
        /// Emits one row per vacation, ordered by start then end within each employee. Every row
        /// uses the VacationsCode parameter as its code, and the meal allowance flag mirrors
        /// discountMealAllowance. Quantity holds NumberDays as hours: 3 days give "03:00:00". With
        /// exportInHours, it holds NumberDays times the hours per day instead.
        /// </summary>
        public List<DynamicExportReportViewModel> BuildVacationRows(
            List<Guid> idsEmployees,
            Dictionary<Guid, EmployeeAggregateDto> employeesById,
            DateTime startDate,
            DateTime endDate,
            bool discountMealAllowance,
            bool exportInHours)
        {
            var vacations = _logic.Database.GetVacationListDto(idsEmployees, startDate, endDate, 1);
            if (vacations == null) return new List<DynamicExportReportViewModel>();

            var rows = new List<DynamicExportReportViewModel>();
            var vacationsCode = _logic.Parameters.ParametersDto.VacationsCode ?? string.Empty;

            var vacationsByEmployee = vacations
                .GroupBy(x => x.IdEmployees)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(v => v.StartDate).ThenBy(v => v.EndDate).ToList());

            foreach (var idEmployee in idsEmployees)
            {
                if (!employeesById.TryGetValue(idEmployee, out var employeeDto)) continue;
                if (!vacationsByEmployee.TryGetValue(idEmployee, out var employeeVacations) || employeeVacations.Count == 0) continue;

                // Schedules cover a day before startDate through the end of the day after endDate.
                var employeeSchedules = _logic.Core.GetSchedulesDictionary(idEmployee, startDate.AddDays(-1), SharedUtils.GetEndDay(endDate.AddDays(1)));
                var employeeNumber = (employeeDto.RhEmployeeNumber ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(employeeNumber))
                    employeeNumber = employeeDto.Number.ToString(CultureInfo.InvariantCulture);

                foreach (var vacation in employeeVacations)
                {
                    TimeSpan quantityHours;
                    if (exportInHours)
                    {
                        double hoursPerDay;
                        // Hours per day come from the schedule on the vacation's first day only,
                        // and apply to every day. Example: 2 days with a 7:30 schedule give 15
                        // hours. With no schedule, or no schedule flag that day, 8 hours are used.
                        if (employeeSchedules != null && employeeSchedules.ContainsKey(vacation.StartDate.Date))
                        {
                            var schedule = employeeSchedules[vacation.StartDate.Date];
                            if (schedule.EmployeeHasSchedule)
                            {
                                hoursPerDay = schedule.MinWorkHours.TimeOfDay.TotalHours;
                            }
                            else
                            {
                                hoursPerDay = 8;
                            }
                        }
                        else
                        {
                            hoursPerDay = 8;
                        }

                        quantityHours = TimeSpan.FromHours(hoursPerDay * vacation.NumberDays);
                    }
                    else
                    {
                        quantityHours = TimeSpan.FromHours(vacation.NumberDays);
                    }

                    rows.Add(new DynamicExportReportViewModel
                    {
                        IdEmployee = employeeDto.IdEmployees,
                        Number = employeeDto.Number,
                        Name = employeeDto.Name,
                        EmployeeNumber = employeeNumber,
                        EmployeeName = employeeDto.Name ?? string.Empty,
                        EmployeeDepartmentName = employeeDto.DepartmentName ?? string.Empty,
                        EmployeeDepartmentCode = employeeDto.Department.Code ?? string.Empty,
                        EmployeeCompanyNumber = employeeDto.Employee.CompanyNumber ?? string.Empty,
                        EmployeeCompanyName = employeeDto.Employee.CompanyNameDecrypt ?? string.Empty,
                        EntityType = "vacations",
                        EntityTypeText = "Vacations",
                        Date = vacation.StartDate.Date,
                        StartDate = vacation.StartDate,
                        EndDate = vacation.EndDate,
                        Code = vacationsCode,
                        Quantity = quantityHours,
                        VacationMealAllowance = discountMealAllowance ? "1" : "0"
                    });
                }
            }

            return rows;
        }
    }
}
