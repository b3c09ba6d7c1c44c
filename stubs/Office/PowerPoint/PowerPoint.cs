// Part of the Office stand-in: the PowerPoint application, with an empty presentation per window.
using System.Runtime.InteropServices;

namespace OfficeHost.PowerPoint
{
    public class Presentation : ComObject
    {
        public string Name { get; set; }
        public Presentation(string name) { Name = name; }
    }

    public class Presentations : ComList<Presentation>
    {
        readonly Application _app;
        public Presentations(Application app) { _app = app; }
        public Presentation Add(object WithWindow = null) { return _app.NewPresentation("Презентация" + (List.Count + 1)); }
    }

    [ProgId("PowerPoint.Application")]
    public class Application : OfficeApp
    {
        public override string Name { get { return "Microsoft PowerPoint"; } }
        public Presentations Presentations { get; }
        public Presentation ActivePresentation { get { return (Presentation)ActiveContent; } }
        public Application() { Presentations = new Presentations(this); }
        public Presentation NewPresentation(string name) { var p = new Presentation(name); Presentations.List.Add(p); OpenWindow(p, name); return p; }
        public override object NewContent() { return Presentations.Add(); }
        public override string Describe(object content) { return ((Presentation)content).Name; }
    }
}
