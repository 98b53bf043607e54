// Stand-in for the CAD host's application services (Autodesk.AutoCAD.ApplicationServices): the
// documents and system variables of the stand-in session (StandIn.CadSession).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);
    public partial class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }
        public string Name { get; }
        public bool Changed { get; }
    }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public partial class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public partial class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string name) { GlobalCommandName = name; }
        public string GlobalCommandName { get; }
    }
    public delegate void DocumentBeginCloseEventHandler(object sender, DocumentBeginCloseEventArgs e);
    public partial class DocumentBeginCloseEventArgs : EventArgs { public void Veto() { } }
    public enum DocumentLockMode { NotLocked = 0, Write = 4, ProtectedAutoWrite = 20, Read = 32, AutoWrite = 64, ExclusiveWrite = 128 }

    /// <summary>The CAD application: documents, system variables, dialogs and the Idle event.</summary>
    public static partial class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static event EventHandler Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
        public static event SystemVariableChangedEventHandler SystemVariableChanged { add => Core.Application.SystemVariableChanged += value; remove => Core.Application.SystemVariableChanged -= value; }
        public static event EventHandler QuitWillStart { add => Core.Application.QuitWillStart += value; remove => Core.Application.QuitWillStart -= value; }
        public static object GetSystemVariable(string name) => CadSession.GetVariable(name);
        public static void SetSystemVariable(string name, object value) => CadSession.SetVariable(name, value);
        public static Version Version => Core.Application.Version;
        /// <summary>The application's automation object (menu groups and the menu bar).</summary>
        public static object AcadApplication => StandIn.AcadComApplication.Instance;
        public static Windows.Window MainWindow => Windows.Window.Main;
        public static DialogResult ShowModalDialog(Form formToShow) => ShowModalDialog(null, formToShow, true);
        public static DialogResult ShowModalDialog(IWin32Window owner, Form formToShow) => ShowModalDialog(owner, formToShow, true);
        /// <summary>
        /// The persistSizeAndPosition argument is ignored here. In AutoCAD, true makes the dialog
        /// reopen with its last size and position.
        /// </summary>
        public static DialogResult ShowModalDialog(IWin32Window owner, Form formToShow, bool persistSizeAndPosition) =>
            owner == null ? formToShow.ShowDialog() : formToShow.ShowDialog(owner);
        public static void ShowModelessDialog(Form formToShow) => formToShow.Show();
        public static void ShowModelessDialog(IWin32Window owner, Form formToShow) => formToShow.Show(owner);
        public static void ShowModelessDialog(IWin32Window owner, Form formToShow, bool persistSizeAndPosition) => formToShow.Show(owner);
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, where it redraws the application window.
        /// </summary>
        public static void UpdateScreen() { }
        public static void Quit() => Core.Application.Quit();
        public static void DisplayTextScreen() { }
        internal static void RaiseSystemVariableChanged(string name) => Core.Application.RaiseSystemVariableChanged(name);
        internal static void RaiseIdle() => Core.Application.RaiseIdle();
    }

    public sealed partial class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>One open drawing with its database and command line.</summary>
    public partial class Document : IDisposable
    {
        internal Document(Database db, string name)
        {
            Database = db; Name = name; Editor = new Editor(this);
        }
        public Database Database { get; internal set; }
        public Editor Editor { get; }
        public string Name { get; internal set; }
        public bool IsReadOnly { get; internal set; }
        public bool IsActive => Core.Application.DocumentManager.MdiActiveDocument == this;
        public bool IsDisposed { get; private set; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        public Hashtable UserData { get; } = new Hashtable();
        public string CommandInProgress => CadSession.CurrentCommand ?? "";
        public DocumentWindow Window { get; } = new DocumentWindow();
        internal bool StartingCommand { get; set; }
        internal bool CancelPending { get; set; }

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public event EventHandler BeginDocumentClose;
        internal void RaiseCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));

        /// <summary>
        /// Both overloads return a lock that blocks nothing, and its Dispose releases nothing; the
        /// mode and command names are ignored. In AutoCAD the document stays locked until the lock
        /// is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails) => new DocumentLock();

        /// <summary>
        /// Queues text as if typed: spaces and newlines end a line. Cancel characters (\x03) sent
        /// while a command is starting cancel that command before it runs.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // The activate, wrapUpInactiveDoc and echoCommand arguments are ignored in this stub.
            // In AutoCAD, echoCommand decides whether the sent text is echoed on the command line.
            if (command == null) return;
            // ESC cancels as Ctrl+C does.
            command = command.Replace("\x1B", "\x03");
            if (command.Contains("\x03") && StartingCommand) CancelPending = true;
            // While a command waits for input, a cancel character cancels that prompt (one "^C" line
            // for a run of them); otherwise cancel characters are dropped.
            bool cancelRunning = CadSession.Busy && !StartingCommand;
            var text = cancelRunning ? command : command.Replace("\x03", "");
            if (text.Length == 0) return;
            var lines = new List<string>();
            var cur = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (ch == '\x03')
                {
                    if (cur.Length > 0) { lines.Add(cur.ToString()); cur.Clear(); }
                    if (i == 0 || text[i - 1] != '\x03') lines.Add("^C");
                }
                else if (ch == ' ' || ch == '\n' || ch == '\r') { if (ch == '\r') continue; lines.Add(cur.ToString() + (ch == ' ' ? InputQueue.SpaceFollows.ToString() : "")); cur.Clear(); }
                else cur.Append(ch);
            }
            if (cur.Length > 0) lines.Add(cur.ToString());
            // commands queued from inside a command run after it, ahead of further typed lines
            CadSession.Input.PushFront(lines);
        }

        public void CloseAndDiscard() => Core.Application.DocumentManager.Close(this);
        public void CloseAndSave(string fileName) { Database.SaveAs(fileName, DwgVersion.Current); Core.Application.DocumentManager.Close(this); }
        public void Dispose() { IsDisposed = true; }
        public override string ToString() => Name;
    }

    public partial class DocumentWindow
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// Visible is fixed at true and Handle at zero here, unlike AutoCAD, where they report the
        /// drawing window's state and its native window handle.
        /// </summary>
        public bool Visible => true;
        public IntPtr Handle => IntPtr.Zero;
    }

    public partial class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _docs = new List<Document>();
        private Document _active;
        private int _untitled;

        public Document MdiActiveDocument
        {
            get => _active;
            set { if (value != null && _docs.Contains(value)) { _active = value; DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value)); DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs(value)); } }
        }
        public Document CurrentDocument => _active;
        public int Count => _docs.Count;
        public bool IsApplicationContext => !CadSession.Busy;
        public bool DocumentActivationEnabled { get; set; } = true;

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentBecameCurrent;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentCollectionEventHandler DocumentDestroyed;
        public event DocumentCollectionEventHandler DocumentToBeActivated;

        /// <summary>A new, empty drawing.</summary>
        public Document Add(string templateFileName)
        {
            // The template file name is ignored and the drawing starts empty, unlike AutoCAD,
            // which builds the new drawing from the named template.
            var db = new Database(true, false);
            var doc = new Document(db, "Drawing" + (++_untitled) + ".dwg");
            return AddDocument(doc);
        }

        /// <summary>Opens a drawing file in the stand-in's text format.</summary>
        public Document Open(string fileName) => Open(fileName, false, null);
        public Document Open(string fileName, bool forReadOnly) => Open(fileName, forReadOnly, null);
        public Document Open(string fileName, bool forReadOnly, string password)
        {
            var db = new Database(false, false);
            db.ReadDwgFile(fileName, System.IO.FileShare.Read, true, password);
            var doc = new Document(db, db.Filename) { IsReadOnly = forReadOnly };
            return AddDocument(doc);
        }

        private Document AddDocument(Document doc)
        {
            _docs.Add(doc);
            _active = doc;
            HostApplicationServices.WorkingDatabase = doc.Database;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        internal void Close(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _docs.Remove(doc);
            if (_active == doc) _active = _docs.LastOrDefault();
            HostApplicationServices.WorkingDatabase = _active?.Database;
            DocumentDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            doc.Dispose();
        }

        public Document GetDocument(Database db) => _docs.FirstOrDefault(d => d.Database == db);
        /// <summary>Runs the callback at once: in the stand-in the caller already is in command context.</summary>
        public System.Threading.Tasks.Task ExecuteInCommandContextAsync(Func<object, System.Threading.Tasks.Task> callback, object data) => callback(data);
        public IEnumerator GetEnumerator() => _docs.ToList().GetEnumerator();
        public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object data) => callback(data);
    }
    public delegate void ExecuteInApplicationContextCallback(object userData);

    public static partial class DocumentExtension
    {
        /// <summary>
        /// Returns the automation object's active document whatever document is passed, unlike
        /// AutoCAD, which returns the automation object of the given document.
        /// </summary>
        public static object GetAcadDocument(this Document doc) => StandIn.AcadComApplication.Instance.ActiveDocument;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;
        public static event EventHandler QuitWillStart;
        public static event EventHandler BeginQuit;
        public static object GetSystemVariable(string name) => CadSession.GetVariable(name);
        public static void SetSystemVariable(string name, object value) => CadSession.SetVariable(name, value);
        /// <summary>
        /// Fixed at 25.0 in this stub, whereas AutoCAD reports the release that is running.
        /// </summary>
        public static Version Version { get; } = new Version(25, 0);
        public static void ShowAlertDialog(string message)
        {
            CadSession.WriteMessage("\n[提示] " + message + "\n");
            if (!CadSession.ConsoleMode && CadSession.ShowAlerts) MessageBox.Show(message, "AutoCAD");
        }
        public static void Quit()
        {
            QuitWillStart?.Invoke(null, EventArgs.Empty);
            BeginQuit?.Invoke(null, EventArgs.Empty);
            CadSession.QuitRequested = true;
        }
        public static void UpdateScreen() { }
        internal static void RaiseSystemVariableChanged(string name) => SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name, true));
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class DocumentCollectionExtension
    {
        /// <summary>Runs the callback at once, as the command context of the stand-in is the caller's.</summary>
        public static Document Add(this DocumentCollection docs, string templateFileName, bool dummy) => docs.Add(templateFileName);
    }
}
