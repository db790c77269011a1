// Stand-in for SolidWorks, the CAD host program, which can't run here. A plain host: a main
// window (the frame) that holds the task pane, documents, the application events, and methods that
// act as the user working in SolidWorks. OnIdleNotify fires about every half second.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Stubs
{
    public class SolidWorksApp : ISldWorks, DSldWorksEvents_Event, IFrame
    {
        [DllImport("user32.dll")] static extern void StandInSetForeground(IntPtr hwnd);
        [DllImport("user32.dll")] static extern void StandInSetInput(uint tick, bool leftButtonDown);

        public readonly Form MainWindow;
        public readonly Panel TaskPaneHost;
        private readonly Label _status;
        private readonly Timer _timer;
        private readonly List<StandInDocument> _docs = new List<StandInDocument>();
        private readonly Dictionary<swDocumentTypes_e, int> _newCounts = new Dictionary<swDocumentTypes_e, int>();
        private StandInDocument _active;
        private object _callbacks;
        private int _pulses;
        private int _inputUntil, _inputStart;

        public event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        public event DSldWorksEvents_FileOpenNotify2EventHandler FileOpenNotify2;
        public event DSldWorksEvents_FileCloseNotifyEventHandler FileCloseNotify;
        public event DSldWorksEvents_CommandCloseNotifyEventHandler CommandCloseNotify;
        public event DSldWorksEvents_OnIdleNotifyEventHandler OnIdleNotify;

        public SolidWorksApp()
        {
            MainWindow = new Form { Text = "SolidWorks (stand-in)", Width = 1100, Height = 750 };
            TaskPaneHost = new Panel { Dock = DockStyle.Right, Width = 420 };
            _status = new Label { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericSansSerif, 12) };
            MainWindow.Controls.Add(_status);
            MainWindow.Controls.Add(TaskPaneHost);
            StandInSetForeground(MainWindow.Handle);
            _timer = new Timer { Interval = 100 };
            _timer.Tick += (s, e) => Pulse();
            _timer.Start();
            ShowStatus();
        }

        // ---- ISldWorks ----
        public bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie)
        {
            // Only the callback object is kept: the module handle and cookie are ignored and true
            // is always returned, whereas SolidWorks uses the cookie to tie the callbacks to the
            // add-in that registered them.
            _callbacks = AddinCallbacks;
            return true;
        }

        public object Frame() => this;
        public int GetHWnd() => MainWindow.Handle.ToInt32();
        public ModelDoc2 IActiveDoc2 => _active;
        /// <summary>
        /// Both overloads ignore the image list, bitmap and tooltip, so the pane gets no tab icon
        /// or tooltip, unlike SolidWorks, which shows them on the task pane tab.
        /// </summary>
        public ITaskpaneView CreateTaskpaneView3(object ImageList, string Tooltip) => new TaskpaneView(this);
        public ITaskpaneView CreateTaskpaneView2(string Bitmap, string ToolTip) => new TaskpaneView(this);

        // ---- Loading an add-in, as SolidWorks does through its ISwAddin interface ----
        private object _addin;

        public bool LoadAddin(object addin, int cookie)
        {
            _addin = addin;
            return (bool)AddinCall("ConnectToSW", this, cookie);
        }

        public bool UnloadAddin() => (bool)AddinCall("DisconnectFromSW");

        private object AddinCall(string name, params object[] args) =>
            _addin.GetType().GetInterface("SolidWorks.Interop.swpublished.ISwAddin").GetMethod(name).Invoke(_addin, args);

        // ---- What the user does ----
        /// <summary>Runs a command item's callback on the add-in by name, as a toolbar button does.</summary>
        public void Callback(string name) => _callbacks.GetType().GetMethod(name).Invoke(_callbacks, null);

        public void Open(string path)
        {
            var doc = new StandInDocument(TypeOf(path), Path.GetFileName(path), path);
            _docs.Add(doc);
            _active = doc;
            FileOpenNotify2?.Invoke(path);
            ActiveDocChangeNotify?.Invoke();
            ShowStatus();
        }

        /// <summary>A new, unsaved document: kind is part, assembly or drawing.</summary>
        public void New(string kind)
        {
            var type = kind == "part" ? swDocumentTypes_e.swDocPART : kind == "assembly" ? swDocumentTypes_e.swDocASSEMBLY
                : kind == "drawing" ? swDocumentTypes_e.swDocDRAWING : throw new ArgumentException("kind is part, assembly or drawing");
            _newCounts.TryGetValue(type, out int n);
            _newCounts[type] = ++n;
            string prefix = type == swDocumentTypes_e.swDocPART ? "Part" : type == swDocumentTypes_e.swDocASSEMBLY ? "Assem" : "Draw";
            _active = new StandInDocument(type, prefix + n, "");
            _docs.Add(_active);
            ActiveDocChangeNotify?.Invoke();
            ShowStatus();
        }

        public void Switch(string title)
        {
            _active = _docs.FirstOrDefault(d => d.GetTitle().Equals(title, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("no open document titled " + title);
            ActiveDocChangeNotify?.Invoke();
            ShowStatus();
        }

        public void Close()
        {
            var doc = Active();
            // The close reason is always 0 here, whereas SolidWorks passes a
            // swFileCloseNotifyReason_e value that tells why the file is closing.
            FileCloseNotify?.Invoke(doc.GetPathName() == "" ? doc.GetTitle() : doc.GetPathName(), 0);
            _docs.Remove(doc);
            _active = _docs.LastOrDefault();
            if (_active != null) ActiveDocChangeNotify?.Invoke();
            ShowStatus();
        }

        public void Command(int id) => CommandCloseNotify?.Invoke(id, 0);
        public void Modify() => Active().Modify();
        public void Sketch(bool on) { Active().InSketch = on; ShowStatus(); }
        public void SaveAs(string path) { Active().SaveAs(path); ShowStatus(); }

        /// <summary>Mouse input with a click, for the given seconds, while this window is in front.</summary>
        public void Input(double seconds)
        {
            _inputStart = Environment.TickCount;
            _inputUntil = _inputStart + (int)(seconds * 1000);
            StandInSetInput((uint)_inputStart, true);
        }

        /// <summary>Every 100 ms: moves the input tick while input lasts, and fires OnIdleNotify every 500 ms.</summary>
        private void Pulse()
        {
            int now = Environment.TickCount;
            if (_inputUntil != 0 && now - _inputUntil < 0)
                StandInSetInput((uint)now, now - _inputStart < 800);
            else if (_inputUntil != 0)
            {
                StandInSetInput((uint)_inputUntil, false);
                _inputUntil = 0;
            }
            if (++_pulses % 5 == 0) OnIdleNotify?.Invoke();
        }

        private StandInDocument Active() => _active ?? throw new InvalidOperationException("no document open");

        private static swDocumentTypes_e TypeOf(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".sldasm" ? swDocumentTypes_e.swDocASSEMBLY : ext == ".slddrw" ? swDocumentTypes_e.swDocDRAWING : swDocumentTypes_e.swDocPART;
        }

        private void ShowStatus()
        {
            _status.Text = "Open: " + string.Join(", ", _docs.Select(d => d.GetTitle())) + Environment.NewLine +
                "Active: " + (_active == null ? "(none)" : _active.GetTitle() + (_active.InSketch ? " (in a sketch)" : ""));
        }

        private class TaskpaneView : ITaskpaneView
        {
            private readonly SolidWorksApp _app;
            private Control _control;

            public TaskpaneView(SolidWorksApp app) { _app = app; }

            public bool DisplayWindowFromHandle(int hWnd)
            {
                _control = Control.FromHandle(new IntPtr(hWnd));
                if (_control == null) return false;
                _control.Dock = DockStyle.Fill;
                _app.TaskPaneHost.Controls.Add(_control);
                return true;
            }

            public bool ShowView()
            {
                if (_control == null) return false;
                _control.Visible = true;
                _control.BringToFront();
                return true;
            }

            public bool DeleteView()
            {
                if (_control == null) return false;
                _app.TaskPaneHost.Controls.Remove(_control);
                _control = null;
                return true;
            }
        }
    }

    /// <summary>An open document: a part, assembly or drawing, saved (with a path) or not.</summary>
    public class StandInDocument : ModelDoc2, PartDoc, AssemblyDoc, DrawingDoc, SketchManager, Sketch
    {
        private readonly swDocumentTypes_e _type;
        private readonly List<Delegate> _modifyHandlers = new List<Delegate>();
        private string _title, _path;

        public StandInDocument(swDocumentTypes_e type, string title, string path)
        {
            _type = type; _title = title; _path = path;
        }

        public bool InSketch { get; set; }
        public string GetPathName() => _path;
        public string GetTitle() => _title;
        int IModelDoc2.GetType() => (int)_type;
        public SketchManager SketchManager => this;
        public Sketch ActiveSketch => InSketch ? this : null;

        public void SaveAs(string path) { _path = path; _title = Path.GetFileName(path); }

        public void Modify()
        {
            foreach (Delegate d in _modifyHandlers.ToArray()) d.DynamicInvoke();
        }

        event DPartDocEvents_ModifyNotifyEventHandler PartDoc.ModifyNotify { add => _modifyHandlers.Add(value); remove => _modifyHandlers.Remove(value); }
        event DAssemblyDocEvents_ModifyNotifyEventHandler AssemblyDoc.ModifyNotify { add => _modifyHandlers.Add(value); remove => _modifyHandlers.Remove(value); }
        event DDrawingDocEvents_ModifyNotifyEventHandler DrawingDoc.ModifyNotify { add => _modifyHandlers.Add(value); remove => _modifyHandlers.Remove(value); }
    }
}
