// Part of the Office stand-in: the application window, the ribbon's toggle button, the task panes
// (ICTPFactory) and the base of the three stand-in applications.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace OfficeHost
{
    /// <summary>What Word, Excel and PowerPoint share: windows, the active one, Visible.</summary>
    public abstract class OfficeApp : ComObject
    {
        public abstract string Name { get; }
        public readonly List<HostWindow> Windows = new List<HostWindow>();
        public HostWindow ActiveWindow { get; private set; }
        public object ActiveContent { get { return ActiveWindow?.Content; } }
        public bool Visible { get; set; }
        public int WindowState { get; set; }
        /// <summary>Set by the host program: the ribbon and the task panes of every new window.</summary>
        public static Action<HostWindow> WindowOpened;

        public abstract object NewContent();
        public abstract string Describe(object content);

        public void Activate() { ActiveWindow?.Activate(); }
        internal void Activate(object content) { var w = Windows.FirstOrDefault(x => x.Content == content); if (w != null) ActiveWindow = w; }

        void OpenWindow(object content, string caption)
        {
            Program.OnUi(() =>
            {
                var w = new HostWindow(this, content, Name + " — " + caption);
                Windows.Add(w);
                ActiveWindow = w;
                w.Activated += (s, e) => ActiveWindow = w;
                w.FormClosed += (s, e) => { Windows.Remove(w); if (ActiveWindow == w) ActiveWindow = Windows.LastOrDefault(); };
                WindowOpened?.Invoke(w);
                if (Program.Running) w.Show();
            });
        }

        void CloseWindowOf(object content)
        {
            var w = Windows.FirstOrDefault(x => x.Content == content);
            if (w != null) Program.OnUi(w.Close);
        }

        /// <summary>A document, workbook or presentation joins its list, in a window of its own when shown.</summary>
        protected T Open<T>(ComList<T> list, T content, string caption, bool shown = true)
        {
            list.List.Add(content);
            if (shown) OpenWindow(content, caption);
            return content;
        }

        protected void Close<T>(ComList<T> list, T content) { list.List.Remove(content); CloseWindowOf(content); }
    }

    /// <summary>A document window: the ribbon row, a read-only view of the content, the task panes.</summary>
    public class HostWindow : Form
    {
        public readonly OfficeApp App;
        public readonly object Content;
        public readonly FlowLayoutPanel Ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
        readonly TextBox _view = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };

        public HostWindow(OfficeApp app, object content, string caption)
        {
            App = app; Content = content; Text = caption; Width = 1200; Height = 800;
            Controls.Add(_view);
            Controls.Add(Ribbon);
            CreateControl();
            _view.Text = app.Describe(content);
            // The model has no change events: the view follows the content once a second. A tool
            // may be changing the content on another thread meanwhile; a failed read waits for the
            // next tick.
            var timer = new Timer { Interval = 1000, Enabled = true };
            timer.Tick += (s, e) =>
            {
                try { string text = app.Describe(content); if (_view.Text != text) _view.Text = text; }
                catch (Exception) { }
            };
            FormClosed += (s, e) => timer.Dispose();
        }

        public int Hwnd { get { return (int)Handle; } }
        public string Caption { get { return Text; } }
    }

    /// <summary>A task pane docked in a window: Visible, Width, ContentControl, Delete().</summary>
    public class CustomTaskPane
    {
        readonly Panel _panel = new Panel { Dock = DockStyle.Right, Width = 440 };
        bool _gone, _visible = true;
        public object ContentControl { get; }
        public event Action VisibleChanged;

        public CustomTaskPane(HostWindow window, Control content, string title)
        {
            ContentControl = content;
            var head = new Panel { Dock = DockStyle.Top, Height = 24, BackColor = Color.Gainsboro };
            var close = new Button { Text = "×", Dock = DockStyle.Right, Width = 28 };
            close.Click += (s, e) => Close();
            head.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill });
            head.Controls.Add(close);
            content.Dock = DockStyle.Fill;
            _panel.Controls.Add(content);
            _panel.Controls.Add(head);
            window.Controls.Add(_panel);
            _panel.BringToFront();
            window.Controls.SetChildIndex(_panel, 0);
            content.CreateControl();
            var h = content.Handle;
        }

        void Alive() { if (_gone) throw new COMException("Панель удалена.", unchecked((int)0x800A01A8)); }

        public bool Visible
        {
            get { Alive(); return _visible; }
            set { Alive(); _panel.Visible = _visible = value; VisibleChanged?.Invoke(); }
        }

        public int Width { get { Alive(); return _panel.Width; } set { Alive(); _panel.Width = value; } }

        /// <summary>The user closed the pane with its button.</summary>
        public void Close() { Delete(); VisibleChanged?.Invoke(); }

        public void Delete()
        {
            if (_gone) return;
            _gone = true;
            _panel.Parent?.Controls.Remove(_panel);
            _panel.Dispose();
        }
    }

    public class CtpFactory : ICTPFactory
    {
        public readonly List<CustomTaskPane> Panes = new List<CustomTaskPane>();
        public event Action Changed;

        public object CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow)
        {
            Type type = Program.FindByProgId(CTPAxID) ?? throw new COMException("Класс не зарегистрирован: " + CTPAxID);
            var pane = new CustomTaskPane((HostWindow)CTPParentWindow, (Control)Activator.CreateInstance(type), CTPTitle);
            pane.VisibleChanged += () => Changed?.Invoke();
            Panes.Add(pane);
            return pane;
        }
    }
}
