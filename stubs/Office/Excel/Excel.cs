// Part of the Office stand-in: the Excel application, with an empty workbook per window.
using System.Runtime.InteropServices;

namespace OfficeHost.Excel
{
    public class Workbook : ComObject
    {
        public string Name { get; set; }
        public Workbook(string name) { Name = name; }
    }

    public class Workbooks : ComList<Workbook>
    {
        readonly Application _app;
        public Workbooks(Application app) { _app = app; }
        public Workbook Add(object Template = null) { return _app.NewWorkbook("Книга" + (List.Count + 1)); }
    }

    [ProgId("Excel.Application")]
    public class Application : OfficeApp
    {
        public override string Name { get { return "Microsoft Excel"; } }
        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook { get { return (Workbook)ActiveContent; } }
        public Application() { Workbooks = new Workbooks(this); }
        public Workbook NewWorkbook(string name) { var wb = new Workbook(name); Workbooks.List.Add(wb); OpenWindow(wb, name); return wb; }
        public override object NewContent() { return Workbooks.Add(); }
        public override string Describe(object content) { return ((Workbook)content).Name; }
    }
}
