// Stand-in for the CAD host's .NET API (application and documents): one active document, system variables with
// ordinary start values, the application's events (this stand-in raises none) and modal windows.
#pragma warning disable CS0067
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;

namespace Gssoft.Gscad.ApplicationServices
{
    public sealed class Document
    {
        internal Document()
        {
            Database = new Database();
            Editor = new Editor(Database);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        public event EventHandler? ViewChanged;

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Queues a command string as typed on the command line; this stand-in echoes it there.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (echoCommand) Editor.WriteMessage("\nCommand: " + command);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class DocumentCollection
    {
        public Document? MdiActiveDocument { get; private set; }

        /// <summary>Opens a new empty drawing and makes it the active one.</summary>
        public Document Add(string templateFileName)
        {
            var doc = new Document();
            MdiActiveDocument = doc;
            HostApplicationServices.WorkingDatabase = doc.Database;
            return doc;
        }
    }

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name) { Name = name; }

        public string Name { get; }
    }

    public sealed class BeginQuitEventArgs : EventArgs { }
}

namespace Gssoft.Gscad.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "INSUNITS", (short)6 },
            { "VIEWSIZE", 400.0 },
            { "SCREENSIZE", new Point2d(1200.0, 800.0) },
            { "ACADVER", "1.0 (stand-in)" },
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event EventHandler<SystemVariableChangedEventArgs>? SystemVariableChanged;
        public static event EventHandler<BeginQuitEventArgs>? BeginQuit;
        public static event EventHandler? QuitWillStart;
        public static event EventHandler? QuitAborted;
        public static event EventHandler? Idle;

        /// <summary>An unknown name is refused with the host's exception.</summary>
        public static object GetSystemVariable(string name) =>
            SystemVariables.TryGetValue(name, out object? value) ? value : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);

        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();
    }
}
