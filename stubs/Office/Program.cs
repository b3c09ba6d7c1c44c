// Stand-in for the Office host program: `OfficeHost.exe Word|Excel|PowerPoint [TriWord.dll]
// [--after-startup]` loads the add-in and calls it as Office does (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;

namespace OfficeHost
{
    public static class Program
    {
        /// <summary>The host's UI thread, where every window is made (set by Main, or by a test host).</summary>
        public static Control Ui;
        public static bool Running;

        [STAThread]
        public static int Main(string[] args)
        {
            string appName = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "Word";
            string dll = args.Where(a => !a.StartsWith("--")).Skip(1).FirstOrDefault()
                ?? Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "TriWord.dll");
            Application.EnableVisualStyles();
            Ui = new Control();
            Ui.CreateControl();
            PatchComActivation();
            OfficeApp app = CreateApp(appName);
            var host = new AddInHost(app, Assembly.LoadFrom(Path.GetFullPath(dll)), args.Contains("--after-startup"));
            app.NewContent();
            app.Visible = true;
            host.Start();
            var context = new ApplicationContext();
            FormClosedEventHandler closed = (s, e) => { if (app.Windows.Count == 0) { host.Shutdown(); context.ExitThread(); } };
            foreach (var w in app.Windows) { w.FormClosed += closed; w.Show(); }
            OfficeApp.WindowOpened += w => w.FormClosed += closed;
            Running = true;
            Application.Run(context);
            return 0;
        }

        public static OfficeApp CreateApp(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "excel": return new Excel.Application();
                case "powerpoint": return new PowerPoint.Application();
                default: return new Word.Application();
            }
        }

        /// <summary>Runs on the host's UI thread when there is one (the add-in's builders run off it).</summary>
        public static void OnUi(Action action)
        {
            if (Ui != null && Ui.InvokeRequired) Ui.Invoke(action); else action();
        }

        public static Type FindByProgId(string progId)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                var t = types.FirstOrDefault(x => string.Equals(x.GetCustomAttribute<ProgIdAttribute>()?.Value, progId, StringComparison.OrdinalIgnoreCase));
                if (t != null) return t;
            }
            return null;
        }

        static bool _patched;

        /// <summary>Mono has no COM activation: Type.GetTypeFromProgID answers with the loaded class of that ProgId.</summary>
        public static void PatchComActivation()
        {
            if (_patched) return;
            _patched = true;
            var harmony = new HarmonyLib.Harmony("triword.officehost");
            var prefix = new HarmonyLib.HarmonyMethod(typeof(Program).GetMethod(nameof(ProgIdPrefix), BindingFlags.NonPublic | BindingFlags.Static));
            // Once patched, GetTypeFromProgID returns a loaded class that carries the ProgId and
            // runs the original registry lookup only when no such class is found.
            foreach (var m in typeof(Type).GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.Name == "GetTypeFromProgID"))
                harmony.Patch(m, prefix);
        }

        static bool ProgIdPrefix(string progID, ref Type __result)
        {
            __result = FindByProgId(progID);
            return __result == null;
        }
    }

    /// <summary>Office's side of the add-in: the connection calls, the ribbon callbacks, the pane factory.</summary>
    public class AddInHost
    {
        public readonly OfficeApp App;
        public readonly object AddIn;
        public readonly CtpFactory Factory = new CtpFactory();
        readonly bool _afterStartup;
        XElement _toggle;
        readonly List<CheckBox> _buttons = new List<CheckBox>();

        public class RibbonControl { public string Id { get; set; } public object Context { get; set; } }
        public class Ribbon
        {
            readonly AddInHost _host;
            public Ribbon(AddInHost host) { _host = host; }
            public void Invalidate() { _host.RefreshPressed(); }
        }

        public AddInHost(OfficeApp app, Assembly addIn, bool afterStartup)
        {
            App = app; _afterStartup = afterStartup;
            Type connect = addIn.GetTypes().First(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == "TriWord.Connect");
            AddIn = Activator.CreateInstance(connect);
            Factory.Changed += RefreshPressed;
            OfficeApp.WindowOpened += AddButton;
        }

        public void Start()
        {
            // AddInInst is passed as null, whereas Office passes the add-in's COMAddIn object.
            Array custom = new object[0];
            ((IDTExtensibility2)AddIn).OnConnection(App, _afterStartup ? ext_ConnectMode.ext_cm_AfterStartup : ext_ConnectMode.ext_cm_Startup, null, ref custom);
            // The ribbon ID always ends in .Document, as Word's does; Excel asks with
            // Microsoft.Excel.Workbook and PowerPoint with Microsoft.PowerPoint.Presentation.
            var xml = XDocument.Parse(((IRibbonExtensibility)AddIn).GetCustomUI("Microsoft." + App.Name.Split(' ').Last() + ".Document"));
            _toggle = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "toggleButton");
            string onLoad = (string)xml.Root.Attribute("onLoad");
            if (onLoad != null) Callback(onLoad, new Ribbon(this));
            foreach (var w in App.Windows) AddButton(w);
            ((ICustomTaskPaneConsumer)AddIn).CTPFactoryAvailable(Factory);
            if (!_afterStartup) ((IDTExtensibility2)AddIn).OnStartupComplete(ref custom);
            RefreshPressed();
        }

        public void Shutdown()
        {
            Array custom = new object[0];
            ((IDTExtensibility2)AddIn).OnBeginShutdown(ref custom);
            ((IDTExtensibility2)AddIn).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }

        object Callback(string name, params object[] args)
        {
            return AddIn.GetType().GetMethod(name).Invoke(AddIn, args);
        }

        RibbonControl Control { get { return new RibbonControl { Id = (string)_toggle?.Attribute("id"), Context = App.ActiveWindow }; } }

        /// <summary>The ribbon's toggle button, as a click does it: onAction, then getPressed.</summary>
        public void Toggle(bool pressed)
        {
            Callback((string)_toggle.Attribute("onAction"), Control, pressed);
            RefreshPressed();
        }

        public bool Pressed { get { return (bool)Callback((string)_toggle.Attribute("getPressed"), Control); } }

        void AddButton(HostWindow w)
        {
            if (_toggle == null || w.App != App) return;
            var b = new CheckBox { Appearance = Appearance.Button, AutoSize = true, Text = (string)_toggle.Attribute("label") };
            string getImage = (string)_toggle.Attribute("getImage");
            if (getImage != null && Callback(getImage, Control) is System.Drawing.Image img) { b.Image = img; b.TextImageRelation = TextImageRelation.ImageBeforeText; }
            b.Click += (s, e) => Toggle(b.Checked);
            var newWindow = new Button { Text = "Новое окно", AutoSize = true };
            newWindow.Click += (s, e) => App.NewContent();
            w.Ribbon.Controls.Add(b);
            w.Ribbon.Controls.Add(newWindow);
            _buttons.Add(b);
        }

        void RefreshPressed()
        {
            if (_toggle == null) return;
            bool pressed = Pressed;
            foreach (var b in _buttons.Where(x => !x.IsDisposed && x.FindForm() == App.ActiveWindow)) b.Checked = pressed;
        }
    }
}
