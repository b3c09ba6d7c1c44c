/*
 * Hosts a chat task pane as a COM add-in for Word, Excel or PowerPoint and keeps one pane for each
 * application window. OnConnection records the application and a host name, and panes are created
 * only after the custom task pane factory arrives and startup is finished. Panes are kept in a
 * dictionary keyed by a per-window integer, and a 700 ms UI timer drops panes whose COM object no
 * longer answers and creates one for the active window while _paneWanted is true. The ribbon
 * toggle button sets _paneWanted and shows or hides the active window's pane, and GetPressed reads
 * that pane's visibility back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;

namespace DeepSeekAgent
{
    /// <summary>
    /// COM-точка входа надстройки TriWord для Word/Excel/PowerPoint.
    /// Панель чата ведётся отдельно для каждого окна приложения. Таймер слежения убирает
    /// панели, которые больше не отвечают, и создаёт панель для активного окна, пока пользователь
    /// хочет её видеть. Кнопка на ленте показывает или скрывает панель.
    /// </summary>
    [ComVisible(true)]
    [Guid("B1F4A7C2-3E58-4D19-9A76-2C0E5B8D4411")]
    [ProgId("TriWord.Connect")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Connect : IDTExtensibility2, ICustomTaskPaneConsumer, IRibbonExtensibility
    {
        /// <summary>
        /// Host application object; every window and pane lookup goes through late-bound reflection
        /// on it, and it is cleared on disconnection.
        /// </summary>
        private object _app;
        /// <summary>
        /// Stays null until CTPFactoryAvailable runs, and EnsurePane creates nothing while it is
        /// null.
        /// </summary>
        private ICTPFactory _ctpFactory;
        /// <summary>
        /// Ribbon UI object from OnRibbonLoad, used only to call Invalidate by reflection so the
        /// host asks GetPressed again.
        /// </summary>
        private object _ribbon;
        /// <summary>
        /// Set once in OnConnection to Excel, Word or PowerPoint, and passed to every pane through
        /// InitializeHost.
        /// </summary>
        private string _hostName = "Unknown";
        /// <summary>
        /// Decides whether CTPFactoryAvailable creates the first pane itself (after-startup load)
        /// or leaves that to OnStartupComplete.
        /// </summary>
        private ext_ConnectMode _connectMode = ext_ConnectMode.ext_cm_Startup;
        /// <summary>
        /// Non-null while the watch timer runs; StartWindowWatch checks it so only one timer ever
        /// exists.
        /// </summary>
        private Timer _windowWatch;
        /// <summary>
        /// Re-entrancy guard: true only while EnsurePane is creating a pane, so a nested EnsurePane
        /// call returns null instead of creating a second pane.
        /// </summary>
        private bool _ensuringPane;

        /// <summary>
        /// Pairs the host's custom task pane COM object with the TaskPaneControl it hosts.
        /// </summary>
        private class PaneEntry
        {
            public object Ctp;
            public TaskPaneControl Control;
        }

        /// <summary>Панель на каждое окно: ключ — WindowKey окна приложения.</summary>
        private readonly Dictionary<int, PaneEntry> _panes = new Dictionary<int, PaneEntry>();

        /// <summary>Хочет ли пользователь панель: true — создавать её для активного окна.</summary>
        private bool _paneWanted = true;

        /// <summary>
        /// Runs once before the first Connect instance is made. Dependent assemblies are resolved
        /// from the add-in's own folder, because the host process does not probe there.
        /// </summary>
        static Connect()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                try
                {
                    string file = new AssemblyName(e.Name).Name + ".dll";
                    string path = Path.Combine(Path.GetDirectoryName(typeof(Connect).Assembly.Location), file);
                    if (File.Exists(path)) return Assembly.LoadFrom(path);
                }
                catch (Exception ex) { Log.Error("AssemblyResolve", ex); }
                // Returning null lets the runtime report the load failure as usual.
                return null;
            };
            Log.Write("static ctor, CLR=" + Environment.Version + ", 64bit=" + Environment.Is64BitProcess);
        }

        public Connect()
        {
            Log.Write("Connect ctor");
        }

        // ---------- IDTExtensibility2 ----------

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            try
            {
                _app = Application;

                // Stays empty if the Name property cannot be read, and then no host matches and
                // _hostName stays "Unknown".
                string raw = "";
                try { raw = (string)Application.GetType().InvokeMember("Name",
                      System.Reflection.BindingFlags.GetProperty, null, Application, null); }
                catch { }

                // The match is a case-insensitive substring test, so an application name such as
                // "Microsoft Excel" yields "Excel".
                if (raw.IndexOf("Excel", StringComparison.OrdinalIgnoreCase) >= 0) _hostName = "Excel";
                else if (raw.IndexOf("Word", StringComparison.OrdinalIgnoreCase) >= 0) _hostName = "Word";
                else if (raw.IndexOf("PowerPoint", StringComparison.OrdinalIgnoreCase) >= 0) _hostName = "PowerPoint";

                // Saved for CTPFactoryAvailable, which may run after this method returns.
                _connectMode = ConnectMode;
                Globals.Instances.Connect(_hostName, Application);

                Log.Write("OnConnection host=" + _hostName + " raw='" + raw + "' mode=" + ConnectMode);
            }
            catch (Exception ex) { Log.Error("OnConnection", ex); }
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            try
            {
                Log.Write("OnDisconnection " + RemoveMode);
                // Deletes every pane and stops the timer before the application reference is
                // dropped.
                DestroyPane();
                _app = null;
            }
            catch (Exception ex) { Log.Error("OnDisconnection", ex); }
        }

        public void OnAddInsUpdate(ref Array custom) { }

        /// <summary>
        /// Запуск приложения завершён: создаётся панель для активного окна и запускается таймер слежения за окнами.
        /// </summary>
        public void OnStartupComplete(ref Array custom)
        {
            Log.Write("OnStartupComplete");
            Config.SanitizeUserLayer();
            try
            {
                // In a normal startup load the first pane is created here. EnsurePane returns null
                // if the factory has not arrived yet.
                EnsurePane();
                StartWindowWatch();
            }
            catch (Exception ex) { Log.Error("OnStartupComplete.EnsurePane", ex); }
        }

        public void OnBeginShutdown(ref Array custom)
        {
            try { DestroyPane(); } catch (Exception ex) { Log.Error("OnBeginShutdown", ex); }
        }

        // ---------- ICTPFactory ----------

        public void CTPFactoryAvailable(ICTPFactory CTPFactoryInst)
        {
            try
            {
                _ctpFactory = CTPFactoryInst;
                Log.Write("CTPFactoryAvailable");
                // For a load into a running application there is no startup-complete step to rely
                // on, so the pane, the timer and a ribbon refresh are all started here.
                if (_connectMode == ext_ConnectMode.ext_cm_AfterStartup)
                {
                    // Надстройка подключена в уже запущенном приложении: панель создаём сразу.
                    _paneWanted = true;
                    EnsurePane();
                    StartWindowWatch();
                    if (_ribbon != null)
                    {
                        // Invalidate makes the host call GetPressed again, so the toggle shows the
                        // new pane. Failures are ignored because the button state is only
                        // cosmetic.
                        try { _ribbon.GetType().InvokeMember("Invalidate", System.Reflection.BindingFlags.InvokeMethod, null, _ribbon, null); }
                        catch { }
                    }
                }
            }
            catch (Exception ex) { Log.Error("CTPFactoryAvailable", ex); }
        }

        // ---------- Панели по окнам ----------

        /// <summary>Активный объект окна приложения (Word.Window / Excel.Window / …) или null.</summary>
        private object ActiveWindow()
        {
            // Any failure, including _app being null after disconnection, reads as "no active
            // window".
            try { return _app.GetType().InvokeMember("ActiveWindow",
                    System.Reflection.BindingFlags.GetProperty, null, _app, null); }
            catch { return null; }
        }

        /// <summary>Ключ окна: Hwnd или HWND; иначе хэш Caption; иначе 0.</summary>
        private static int WindowKey(object win)
        {
            // A key of 0 means "no usable key", and EnsurePane never stores a pane under it.
            if (win == null) return 0;
            try { return (int)win.GetType().InvokeMember("Hwnd",
                    System.Reflection.BindingFlags.GetProperty, null, win, null); }
            catch { }
            try { return (int)win.GetType().InvokeMember("HWND",
                    System.Reflection.BindingFlags.GetProperty, null, win, null); }
            catch { }
            // Fallback when neither handle property exists: windows with equal captions get the
            // same key and share one pane.
            try { return ((string)win.GetType().InvokeMember("Caption",
                    System.Reflection.BindingFlags.GetProperty, null, win, null)).GetHashCode(); }
            catch { }
            return 0;
        }

        /// <summary>Панель ещё жива: её свойство Visible читается без ошибки.</summary>
        private static bool Alive(PaneEntry entry)
        {
            if (entry?.Ctp == null) return false;
            // Any COM error while reading Visible, such as from a pane whose window has closed,
            // counts as dead. The value read is not used.
            try { bool v = (bool)entry.Ctp.GetType().InvokeMember("Visible",
                    System.Reflection.BindingFlags.GetProperty, null, entry.Ctp, null); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Таймер слежения (интервал 700 мс): убирает мёртвые панели и, если пользователь хочет панель,
        /// создаёт её для активного окна.
        /// </summary>
        private void StartWindowWatch()
        {
            // Repeated calls from OnToggle and CTPFactoryAvailable leave the existing timer
            // running.
            if (_windowWatch != null) return;
            try
            {
                // The Windows Forms timer ticks on the UI thread, so the tick body runs on the
                // same thread as the ribbon callbacks.
                _windowWatch = new Timer { Interval = 700 };
                _windowWatch.Tick += (s, e) =>
                {
                    try
                    {
                        // Dead entries are removed first so that EnsurePane finds no stale entry
                        // for a reused key.
                        DropDeadPanes();
                        if (_paneWanted) EnsurePane();
                    }
                    catch (Exception ex) { Log.Error("WindowWatch", ex); }
                };
                _windowWatch.Start();
            }
            catch (Exception ex) { Log.Error("StartWindowWatch", ex); }
        }

        /// <summary>Убрать из словаря панели, которые больше не отвечают.</summary>
        private void DropDeadPanes()
        {
            List<int> dead = null;
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws InvalidOperationException.
            foreach (var kv in _panes)
                if (!Alive(kv.Value)) (dead ?? (dead = new List<int>())).Add(kv.Key);
            if (dead == null) return;
            foreach (int k in dead) _panes.Remove(k);
        }

        /// <summary>Создать панель для активного окна при необходимости; вернуть её запись или null.</summary>
        private PaneEntry EnsurePane()
        {
            if (_ctpFactory == null) { Log.Write("EnsurePane: фабрика CTP недоступна"); return null; }
            if (_ensuringPane) return null;
            object win = ActiveWindow();
            int key = WindowKey(win);
            // With no active window, for example while no document is open, nothing is created and
            // null is returned.
            if (win == null || key == 0) return null;
            PaneEntry live;
            // The common case on each timer tick: the active window already has a live pane and it
            // is returned unchanged.
            if (_panes.TryGetValue(key, out live) && Alive(live)) return live;
            // Removes a dead entry under this key so that a failed creation below does not leave
            // it behind.
            _panes.Remove(key);

            // Reset in finally, so an exception from any step below cannot leave EnsurePane
            // blocked for good.
            _ensuringPane = true;
            PaneEntry pe = new PaneEntry();
            try
            {
                pe.Ctp = _ctpFactory.CreateCTP("TriWord.TaskPaneControl", "TriWord", win);
                // Если за время CreateCTP для этого окна уже появилась живая панель — новую удаляем.
                if (_panes.TryGetValue(key, out PaneEntry raced) && Alive(raced))
                {
                    // The duplicate pane is deleted from the host, not just dropped, and the pane
                    // already stored for this window is returned.
                    try { pe.Ctp.GetType().InvokeMember("Delete", System.Reflection.BindingFlags.InvokeMethod, null, pe.Ctp, null); }
                    catch { }
                    return raced;
                }
                // Initial pane width in the host's units, set before the control is initialized
                // and the pane is shown.
                pe.Ctp.GetType().InvokeMember("Width", System.Reflection.BindingFlags.SetProperty, null,
                                              pe.Ctp, new object[] { 440 });
                // CreateCTP instantiates TaskPaneControl through its ProgID. The cast fails, and
                // the pane is deleted instead of stored, if the content object is of another type.
                pe.Control = (TaskPaneControl)pe.Ctp.GetType().InvokeMember("ContentControl",
                                              System.Reflection.BindingFlags.GetProperty, null, pe.Ctp, null);
                // Gives the control the host name and the application object.
                pe.Control.InitializeHost(_hostName, _app);
                // Shows the pane only if the user still wants it, so a pane created while the
                // toggle is off stays hidden.
                pe.Ctp.GetType().InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty, null,
                                              pe.Ctp, new object[] { _paneWanted });
                // Stored only after every step has succeeded, so the dictionary never holds a
                // half-built pane.
                _panes[key] = pe;
                Log.Write("CTP создана для окна " + key + " (всего панелей: " + _panes.Count + ")");
                return pe;
            }
            catch
            {
                // A pane that could not be set up is deleted, so each retry of the timer does not
                // leave another orphaned pane in the host.
                try { if (pe.Ctp != null) pe.Ctp.GetType().InvokeMember("Delete", System.Reflection.BindingFlags.InvokeMethod, null, pe.Ctp, null); }
                catch { }
                // Rethrown so that the caller's catch, in the timer or a callback, logs the
                // failure.
                throw;
            }
            finally { _ensuringPane = false; }
        }

        /// <summary>Панель для текущего окна (словарь берём только с живыми панелями).</summary>
        private PaneEntry ActivePane()
        {
            DropDeadPanes();
            PaneEntry e;
            // A missing active window gives key 0, which is never stored, so the result is null.
            if (!_panes.TryGetValue(WindowKey(ActiveWindow()), out e)) return null;
            return Alive(e) ? e : null;
        }

        private void DestroyPane()
        {
            // Each Delete is wrapped separately so that one failing pane does not stop the rest
            // from being removed.
            foreach (var kv in _panes)
                try { if (kv.Value.Ctp != null)
                        kv.Value.Ctp.GetType().InvokeMember("Delete", System.Reflection.BindingFlags.InvokeMethod, null, kv.Value.Ctp, null); }
                catch { }
            _panes.Clear();
            // The timer is stopped as well, so no tick recreates panes after shutdown.
            // StartWindowWatch can start it again because the field is set back to null.
            try { _windowWatch?.Stop(); _windowWatch?.Dispose(); } catch { }
            _windowWatch = null;
        }

        // ---------- IRibbonExtensibility ----------

        public string GetCustomUI(string RibbonID)
        {
            Log.Write("GetCustomUI " + RibbonID);
            return
@"<customUI xmlns=""http://schemas.microsoft.com/office/2009/07/customui"" onLoad=""OnRibbonLoad"">
  <ribbon>
    <tabs>
      <tab id=""dsTab"" label=""TriWord"">
        <group id=""dsGroup"" label=""AI-агент · ai-office.example"">
          <toggleButton id=""dsToggle"" label=""Чат TriWord"" size=""large""
                        getImage=""GetRibbonImage""
                        onAction=""OnToggle"" getPressed=""GetPressed""
                        screentip=""Показать или скрыть панель чата TriWord""
                        supertip=""TriWord — AI-агент внутри Office. Работает на технологиях tech-vendor.example""/>
        </group>
      </tab>
    </tabs>
  </ribbon>
</customUI>";
        }

        public void OnRibbonLoad(object ribbonUI)
        {
            // Kept so that CTPFactoryAvailable can invalidate the ribbon later.
            _ribbon = ribbonUI;
        }

        private static object _ribbonImage;
        private static readonly object _ribbonImageLock = new object();

        /// <summary>
        /// Иконка кнопки на ленте: ресурс встроен в сборку; загружается один раз и кэшируется.
        /// </summary>
        public object GetRibbonImage(object control)
        {
            try
            {
                lock (_ribbonImageLock)
                {
                    // The cached picture is shared by every call. A missing resource is not
                    // cached, so each call looks it up again.
                    if (_ribbonImage != null) return _ribbonImage;
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                               "DeepSeekAgent.Resources.ribbon-logo.png"))
                    {
                        // Returning null leaves the button without an image rather than failing
                        // the ribbon callback.
                        if (s == null) { Log.Write("Иконка ленты не найдена в ресурсах сборки — остаётся пустая кнопка"); return null; }
                        Image img = Image.FromStream(s);
                        _ribbonImage = PictureConverter.ToPictureDisp(img);
                        Log.Write("Иконка ленты загружена: " + img.Width + "x" + img.Height);
                        return _ribbonImage;
                    }
                }
            }
            catch (Exception ex) { Log.Error("GetRibbonImage", ex); return null; }
        }

        public void OnToggle(object control, bool pressed)
        {
            try
            {
                // Запоминаем решение пользователя: его подхватит и таймер слежения, и пересоздание панели.
                _paneWanted = pressed;
                // Creates the active window's pane if needed and makes it visible, including a
                // pane that already existed but was hidden.
                if (pressed)
                {
                    PaneEntry pe = EnsurePane();
                    if (pe?.Ctp != null)
                        pe.Ctp.GetType().InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty,
                                                      null, pe.Ctp, new object[] { true });
                    StartWindowWatch();
                }
                else
                {
                    // Скрываем панель активного окна.
                    PaneEntry pe = ActivePane();
                    // Only the active window's pane is hidden. Other windows' panes keep their
                    // state, and with _paneWanted now false the timer creates no new ones.
                    if (pe?.Ctp != null)
                        pe.Ctp.GetType().InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty,
                                                      null, pe.Ctp, new object[] { false });
                }
            }
            catch (Exception ex) { Log.Error("OnToggle", ex); }
        }

        public bool GetPressed(object control)
        {
            try
            {
                PaneEntry pe = ActivePane();   // null — панели этого окна нет → кнопка не нажата
                if (pe?.Ctp == null) return false;
                // The button shows the active window's actual pane visibility, so it can differ
                // from _paneWanted when the user closes the pane by another route.
                return (bool)pe.Ctp.GetType().InvokeMember("Visible",
                        System.Reflection.BindingFlags.GetProperty, null, pe.Ctp, null);
            }
            catch { return false; }
        }

        /// <summary>Конвертер System.Drawing.Image → stdole.IPictureDisp для назначения кастомной иконки.</summary>
        private class PictureConverter : System.Windows.Forms.AxHost
        {
            /// <summary>
            /// Never instantiated. The class exists only because GetIPictureDispFromPicture is a
            /// protected static member of AxHost and can be reached only from a subclass.
            /// </summary>
            private PictureConverter() : base("") { }
            public static object ToPictureDisp(Image image)
            {
                // Wraps the image as an OLE picture, which is the form the ribbon's getImage
                // callback accepts.
                return System.Windows.Forms.AxHost.GetIPictureDispFromPicture(image);
            }
        }
    }
}
