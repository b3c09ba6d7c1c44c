/*
 * Registers Excel tools in a ToolRegistry, each a ToolDef with a JSON parameter schema and a
 * handler that drives a late-bound Excel application object through dynamic calls. Handlers get a
 * JObject of arguments, usually find the target sheet or range through GetSheet and GetRange, act
 * on the active workbook, and return a JObject result or null. Reads pass through ReadValues or
 * ReadFormulas into RawToJArray and CellToJson, which yield rows-of-cells JSON. Writes turn JSON
 * tokens into cell objects with JsonToCell. GetSheet throws when no workbook is open, so every
 * sheet-targeting handler needs an active workbook.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    public static class ExcelTools
    {
        // app: object — Excel.Application (late binding, без сборки-ссылок).
        public static void Register(ToolRegistry reg, object app)
        {
            // Gives an overview of the whole workbook: one entry per worksheet with its name,
            // used-range address and a small value preview.
            reg.Add(new ToolDef
            {
                Name = "get_workbook_state",
                Description = "Возвращает список листов активной книги и превью данных каждого листа (до 20 строк x 12 столбцов используемого диапазона). Вызывай первым, чтобы понять, что в книге.",
                Parameters = ToolRegistry.Schema(),
                Handler = _ =>
                {
                    dynamic a = app;
                    dynamic wb = a.ActiveWorkbook;
                    // Without this check the dynamic calls below would fail on a null workbook
                    // with a less readable error.
                    if (wb == null) throw new Exception("Нет открытой книги.");
                    var result = new JArray();
                    foreach (dynamic ws in wb.Worksheets)
                    {
                        var info = new JObject
                        {
                            ["name"] = (string)ws.Name,
                            ["used_range"] = (string)ws.UsedRange.Address(false, false)
                        };
                        // The preview is cut from the used range's top-left corner, not from A1,
                        // so a used range starting at C5 previews from C5.
                        dynamic ur = ws.UsedRange;
                        // Caps the preview at 20 rows and 12 columns; a 100x5 used range gives a
                        // 20x5 preview, a 3x30 one gives 3x12.
                        int rows = Math.Min((int)ur.Rows.Count, 20);
                        int cols = Math.Min((int)ur.Columns.Count, 12);
                        info["preview"] = ReadValues(ur.Resize(rows, cols));
                        result.Add(info);
                    }
                    return new JObject { ["workbook"] = (string)wb.Name, ["active_sheet"] = (string)wb.ActiveSheet.Name, ["sheets"] = result };
                }
            });

            reg.Add(new ToolDef
            {
                Name = "read_range",
                Description = "Читает значения и формулы из диапазона листа.",
                Parameters = ToolRegistry.Schema(
                    ("sheet", "string", "Имя листа; пусто = активный лист", false),
                    ("range", "string", "Диапазон в формате A1, например 'A1:D10'", true)),
                Handler = a =>
                {
                    // An omitted sheet argument casts to a null string, which GetSheet treats as
                    // the active sheet.
                    dynamic rng = GetRange(app, (string)a["sheet"], (string)a["range"]);
                    var r = new JObject();
                    r["values"] = ReadValues(rng);
                    // Values and formulas are read from the same range, so their arrays have the
                    // same shape and line up cell by cell.
                    r["formulas"] = ReadFormulas(rng);
                    return r;
                }
            });

            reg.Add(new ToolDef
            {
                Name = "write_range",
                Description = "Записывает 2D-массив значений начиная с указанной ячейки. Строки, начинающиеся с '=', становятся формулами (английские имена функций, например =SUM(A1:A5)). Числа передавай числами.",
                Parameters = ToolRegistry.Schema(
                    ("sheet", "string", "Имя листа; пусто = активный лист", false),
                    ("start_cell", "string", "Левая верхняя ячейка, например 'A1'", true),
                    ("values", "string[][]", "Двумерный массив значений (строки x столбцы)", true)),
                Handler = a =>
                {
                    dynamic sheet = GetSheet(app, (string)a["sheet"]);
                    var data = (JArray)a["values"];
                    // The width is that of the longest row, so ragged input still fits one
                    // rectangle.
                    int rows = data.Count, cols = 0;
                    foreach (JArray row in data) cols = Math.Max(cols, row.Count);
                    // Rejects both an empty outer array and one whose rows are all empty, because
                    // Resize needs at least one row and column.
                    if (rows == 0 || cols == 0) throw new Exception("Пустой массив значений.");
                    var arr = new object[rows, cols];
                    for (int i = 0; i < rows; i++)
                    {
                        var row = (JArray)data[i];
                        for (int j = 0; j < cols; j++)
                        {
                            // Short rows are padded with null; [[1,2,3],[4]] becomes a 2x3 block
                            // whose second row is 4, null, null, leaving those cells empty.
                            arr[i, j] = j < row.Count ? JsonToCell(row[j]) : null;
                        }
                    }
                    dynamic start = sheet.Range((string)a["start_cell"]);
                    // The target block is sized from the data, so start_cell 'B2' with a 2x3 array
                    // writes B2:D3.
                    dynamic rng = start.Resize(rows, cols);
                    // The whole array goes in one assignment rather than cell by cell; Excel
                    // parses strings that begin with '=' as formulas.
                    rng.Value2 = arr;
                    // The address is returned without dollar signs, e.g. 'B2:D3'.
                    return new JObject { ["written_range"] = (string)rng.Address(false, false) };
                }
            });

            reg.Add(new ToolDef
            {
                Name = "format_range",
                Description = "Форматирует диапазон: жирный/курсив, размер и цвет шрифта, заливка, числовой формат, границы, выравнивание, автоподбор ширины столбцов.",
                Parameters = ToolRegistry.Schema(
                    ("sheet", "string", "Имя листа; пусто = активный лист", false),
                    ("range", "string", "Диапазон, например 'A1:D1'", true),
                    ("bold", "boolean", "Жирный", false),
                    ("italic", "boolean", "Курсив", false),
                    ("font_size", "number", "Размер шрифта", false),
                    ("font_color", "string", "Цвет шрифта '#RRGGBB'", false),
                    ("bg_color", "string", "Цвет заливки '#RRGGBB'", false),
                    ("number_format", "string", "Числовой формат, например '#,##0.00' или '0%'", false),
                    ("borders", "boolean", "Все границы", false),
                    ("align", "string", "Горизонтальное выравнивание: left|center|right", false),
                    ("autofit", "boolean", "Автоподбор ширины столбцов", false)),
                Handler = a =>
                {
                    // Each formatting option is applied only when its argument is present, so
                    // omitted options leave the range as it was.
                    dynamic rng = GetRange(app, (string)a["sheet"], (string)a["range"]);
                    if (a["bold"] != null) rng.Font.Bold = (bool)a["bold"];
                    if (a["italic"] != null) rng.Font.Italic = (bool)a["italic"];
                    if (a["font_size"] != null) rng.Font.Size = (double)a["font_size"];
                    if (a["font_color"] != null) rng.Font.Color = HexToBgr((string)a["font_color"]);
                    if (a["bg_color"] != null) rng.Interior.Color = HexToBgr((string)a["bg_color"]);
                    if (a["number_format"] != null) rng.NumberFormat = (string)a["number_format"];
                    // Borders are only added when the flag is true; false does not remove existing
                    // borders.
                    if (a["borders"] != null && (bool)a["borders"])
                    {
                        rng.Borders.LineStyle = 1; // continuous
                        rng.Borders.Weight = 2;
                    }
                    // Any align value other than left, center or right, including null, leaves
                    // horizontal alignment unchanged.
                    string align = (string)a["align"];
                    if (align == "left") rng.HorizontalAlignment = -4131;
                    else if (align == "center") rng.HorizontalAlignment = -4108;
                    else if (align == "right") rng.HorizontalAlignment = -4152;
                    // Autofit acts on the columns of the range only, sized to the content in them.
                    if (a["autofit"] != null && (bool)a["autofit"]) rng.Columns.AutoFit();
                    // Returns null, so the tool reports no data back.
                    return null;
                }
            });

            reg.Add(new ToolDef
            {
                Name = "create_sheet",
                Description = "Создаёт новый лист с указанным именем (в конец книги) и делает его активным.",
                Parameters = ToolRegistry.Schema(("name", "string", "Имя нового листа", true)),
                Handler = a =>
                {
                    dynamic a2 = app;
                    dynamic wb = a2.ActiveWorkbook;
                    // Passes no Before sheet and the current last worksheet as After, which
                    // appends the new sheet at the end of the book.
                    dynamic ws = wb.Worksheets.Add(System.Type.Missing, wb.Worksheets(wb.Worksheets.Count));
                    // The rename happens after the sheet is added, so if it throws, the new sheet
                    // stays in the book under its default name.
                    ws.Name = (string)a["name"];
                    ws.Activate();
                    return null;
                }
            });

            reg.Add(new ToolDef
            {
                Name = "create_table",
                Description = "Преобразует диапазон с данными (первая строка — заголовки) в форматированную «умную таблицу» Excel.",
                Parameters = ToolRegistry.Schema(
                    ("sheet", "string", "Имя листа; пусто = активный лист", false),
                    ("range", "string", "Диапазон с данными, включая строку заголовков", true),
                    ("style", "string", "Стиль, например 'TableStyleMedium2' (по умолчанию)", false),
                    ("table_name", "string", "Имя таблицы (латиница, без пробелов)", false)),
                Handler = a =>
                {
                    dynamic sheet = GetSheet(app, (string)a["sheet"]);
                    dynamic rng = sheet.Range((string)a["range"]);
                    // The table is built over exactly the given range and then styled.
                    dynamic tbl = sheet.ListObjects.Add(1, rng, System.Type.Missing, 1);
                    // Falls back to TableStyleMedium2 when no style is given.
                    tbl.TableStyle = (string)a["style"] ?? "TableStyleMedium2";
                    if (a["table_name"] != null)
                    {
                        // A rejected table name is ignored, so the table keeps the name Excel gave
                        // it and the call still succeeds.
                        try { tbl.Name = (string)a["table_name"]; } catch { }
                    }
                    // Columns are autofitted after the table is created so the headers are
                    // readable.
                    rng.Columns.AutoFit();
                    return null;
                }
            });

            reg.Add(new ToolDef
            {
                Name = "create_chart",
                Description = "Создаёт диаграмму по диапазону данных (первая строка/столбец — подписи).",
                Parameters = ToolRegistry.Schema(
                    ("sheet", "string", "Имя листа; пусто = активный лист", false),
                    ("data_range", "string", "Диапазон данных, например 'A1:B10'", true),
                    ("chart_type", "string", "Тип: column|bar|line|pie|area|scatter", true),
                    ("title", "string", "Заголовок диаграммы", false),
                    ("position_cell", "string", "Ячейка, у которой разместить диаграмму (по умолчанию 'F2')", false)),
                Handler = a =>
                {
                    dynamic sheet = GetSheet(app, (string)a["sheet"]);
                    dynamic data = sheet.Range((string)a["data_range"]);
                    // Maps the chart type name to Excel's numeric chart type; see ChartType for
                    // the defaults.
                    int xlType = ChartType((string)a["chart_type"]);
                    // Without position_cell the chart goes at F2; its top-left corner is put at
                    // that cell's Left and Top.
                    dynamic posCell = sheet.Range((string)a["position_cell"] ?? "F2");
                    // The chart size is fixed at 420 by 280 points, whatever the data.
                    dynamic chartShape = sheet.Shapes.AddChart2(-1, xlType, (double)posCell.Left, (double)posCell.Top, 420d, 280d);
                    dynamic chart = chartShape.Chart;
                    // The source data is set after the chart shape exists, so the series come from
                    // data_range.
                    chart.SetSourceData(data);
                    if (a["title"] != null)
                    {
                        // HasTitle must be on before ChartTitle is set.
                        chart.HasTitle = true;
                        chart.ChartTitle.Text = (string)a["title"];
                    }
                    return null;
                }
            });

            reg.Add(new ToolDef
            {
                Name = "sort_range",
                Description = "Сортирует диапазон по указанному столбцу.",
                Parameters = ToolRegistry.Schema(
                    ("sheet", "string", "Имя листа; пусто = активный лист", false),
                    ("range", "string", "Диапазон с данными (с заголовками)", true),
                    ("key_column", "string", "Буква столбца-ключа, например 'B'", true),
                    ("ascending", "boolean", "true = по возрастанию (по умолчанию)", false),
                    ("has_headers", "boolean", "Есть ли строка заголовков (по умолчанию true)", false)),
                Handler = a =>
                {
                    dynamic sheet = GetSheet(app, (string)a["sheet"]);
                    dynamic rng = sheet.Range((string)a["range"]);
                    // Both flags default to true when absent; only an explicit false turns them
                    // off.
                    bool asc = a["ascending"] == null || (bool)a["ascending"];
                    bool headers = a["has_headers"] == null || (bool)a["has_headers"];
                    // The key cell is made by adding row 1 to the column letter, so 'B' gives B1;
                    // only the column of that cell matters for the key.
                    dynamic keyCol = sheet.Range((string)a["key_column"] + "1");
                    // Ascending maps to order 1 and descending to 2; the header flag likewise maps
                    // true to 1 and false to 2.
                    rng.Sort(keyCol, asc ? 1 : 2, Type.Missing, Type.Missing, 1, Type.Missing, 1, headers ? 1 : 2);
                    return null;
                }
            });
        }

        // ---------------- helpers ----------------

        private static object GetSheet(object app, string name)
        {
            dynamic a = app;
            dynamic wb = a.ActiveWorkbook;
            if (wb == null) throw new Exception("Нет открытой книги.");
            // A null or empty name picks the active sheet; otherwise the sheet is looked up by
            // name in the Worksheets collection.
            return string.IsNullOrEmpty(name) ? (object)wb.ActiveSheet : wb.Worksheets(name);
        }

        private static object GetRange(object app, string sheet, string range)
        {
            dynamic ws = GetSheet(app, sheet);
            // The range address is resolved on the chosen sheet, not on whichever sheet is active.
            return ws.Range(range);
        }

        /// <summary>
        /// Converts one JSON token into a value Excel accepts in a Value2 array.
        /// </summary>
        private static object JsonToCell(JToken t)
        {
            switch (t.Type)
            {
                // Integers become doubles so that all numbers reach Excel as one type; 5 is
                // written as 5.0.
                case JTokenType.Integer: return (double)(long)t;
                case JTokenType.Float: return (double)t;
                case JTokenType.Boolean: return (bool)t;
                case JTokenType.Null: return null;
                // Strings and any other token types are written as their string form.
                default: return (string)t;
            }
        }

        private static JArray ReadValues(object rng)
        {
            dynamic r = rng;
            // Value2 gives a 2D array for a multi-cell range and a single value for one cell;
            // RawToJArray handles both shapes.
            object raw = r.Value2;
            int rows = r.Rows.Count, cols = r.Columns.Count;
            return RawToJArray(raw, rows, cols);
        }

        private static JArray ReadFormulas(object rng)
        {
            dynamic r = rng;
            // Formula is read the same way as Value2, so both outputs go through the same
            // conversion.
            object raw = r.Formula;
            int rows = r.Rows.Count, cols = r.Columns.Count;
            return RawToJArray(raw, rows, cols);
        }

        private static JArray RawToJArray(object raw, int rows, int cols)
        {
            var outer = new JArray();
            // The loops start at 1 because the arrays Excel returns are 1-based in both
            // dimensions.
            if (raw is object[,] arr)
            {
                for (int i = 1; i <= rows; i++)
                {
                    var line = new JArray();
                    for (int j = 1; j <= cols; j++) line.Add(CellToJson(arr[i, j]));
                    outer.Add(line);
                }
            }
            else
            {
                // A single cell is wrapped as [[v]] so callers always get rows of cells.
                outer.Add(new JArray { CellToJson(raw) });
            }
            return outer;
        }

        private static JToken CellToJson(object v)
        {
            // Empty cells come back as JSON null, so the preview keeps each cell in its place.
            if (v == null) return JValue.CreateNull();
            if (v is double d) return d;
            if (v is bool b) return b;
            // Any other value is sent as text.
            return v.ToString();
        }

        // Excel COM хранит цвет как BGR.
        internal static int HexToBgr(string hex)
        {
            // The leading '#' is optional; '#FF8000' and 'FF8000' give the same result.
            hex = hex.TrimStart('#');
            int r = Convert.ToInt32(hex.Substring(0, 2), 16);
            int g = Convert.ToInt32(hex.Substring(2, 2), 16);
            int b = Convert.ToInt32(hex.Substring(4, 2), 16);
            // For 'FF8000', r=255, g=128, b=0, so the result is 255 + 128*256 = 33023, with red in
            // the lowest byte.
            return r + g * 256 + b * 65536;
        }

        private static int ChartType(string name)
        {
            // Matching ignores case; null falls back to column, and any unknown name also falls
            // through to the clustered column type.
            switch ((name ?? "column").ToLowerInvariant())
            {
                case "bar": return 57;      // xlBarClustered
                case "line": return 4;      // xlLine
                case "pie": return 5;       // xlPie
                case "area": return 1;      // xlArea
                case "scatter": return -4169; // xlXYScatter
                case "column":
                default: return 51;          // xlColumnClustered
            }
        }
    }
}
