// Stand-in for the CAD host's .NET API (command line): prompts are answered from the editor's input reader, one line
// per answer. A handle number picks that object, "x,y[,z]" is a point, a word is a keyword (global or local name, any
// case), an empty line is Enter and the end of input is Cancel.
using System.Globalization;
using System.IO;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.GraphicsInterface;

namespace Gssoft.Gscad.EditorInput
{
    /// <summary>
    /// Answers each prompt from one text line. Keyword lists are never added to the prompt text,
    /// and keyword display names and visibility are dropped. A keyword must be typed in full here,
    /// whereas the host shows the options and also accepts their abbreviations.
    /// </summary>
    public enum PromptStatus { OK, Keyword, None, Cancel, Error }

    public sealed class Keyword
    {
        internal Keyword(string globalName, string localName, bool enabled)
        {
            GlobalName = globalName;
            LocalName = localName;
            Enabled = enabled;
        }

        public string GlobalName { get; }
        public string LocalName { get; }
        public bool Enabled { get; }
    }

    public sealed class KeywordCollection : List<Keyword>
    {
        public void Add(string globalName) => Add(globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => Add(globalName, localName, displayName, true, true);

        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled) =>
            Add(new Keyword(globalName, localName, enabled));

        internal string? Match(string word) => this.FirstOrDefault(k => k.Enabled &&
            (string.Equals(k.GlobalName, word, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(k.LocalName, word, StringComparison.OrdinalIgnoreCase)))?.GlobalName;
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        private readonly List<Type> _allowed = new List<Type>();
        private string _rejectMessage = "\nObject of the wrong type.";

        public PromptEntityOptions(string message) : base(message) { }

        public void SetRejectMessage(string message) => _rejectMessage = message;
        /// <summary>
        /// exactMatch is ignored here, so subclasses of an allowed type always pass. The host also
        /// requires SetRejectMessage before this call, which this stub does not check.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => _allowed.Add(type);

        internal string? Reject(Entity entity) =>
            _allowed.Count == 0 || _allowed.Any(t => t.IsInstanceOfType(entity)) ? null : _rejectMessage;
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
    }

    public sealed class JigPromptPointOptions : PromptOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nSelect objects: ";
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult = "") { Status = status; StringResult = stringResult; }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string keyword = "", ObjectId id = default) : base(status, keyword) { ObjectId = id; }

        public ObjectId ObjectId { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string keyword = "", Point3d value = default) : base(status, keyword) { Value = value; }

        public Point3d Value { get; }
    }

    public sealed class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }

        public ObjectId ObjectId { get; }
    }

    public sealed class SelectionSet : List<SelectedObject> { }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public enum SamplerStatus { OK, NoChange, Cancel }

    public sealed class JigPrompts
    {
        private readonly Editor _editor;

        internal JigPrompts(Editor editor) { _editor = editor; }

        internal PromptPointResult? Last { get; private set; }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options) =>
            Last = _editor.AskPoint(options, allowNone: true);
    }

    public abstract class Jig { }

    public abstract class DrawJig : Jig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
        protected internal abstract bool WorldDraw(WorldDraw draw);
    }

    public sealed class Editor
    {
        private readonly Database _database;

        public Editor(Database database) { _database = database; }

        public TextReader Input { get; set; } = TextReader.Null;
        public TextWriter Output { get; set; } = TextWriter.Null;

        public void WriteMessage(string message) => Output.Write(message);
        /// <summary>
        /// Both do nothing here because there is no screen, while the host redraws the display.
        /// </summary>
        public void UpdateScreen() { }
        public void Regen() { }

        private string? Ask(string message)
        {
            Output.Write(message);
            string? line = Input.ReadLine();
            Output.WriteLine(line ?? "*Cancel*");
            return line?.Trim();
        }

        private static bool TryParsePoint(string text, out Point3d point)
        {
            point = default;
            string[] parts = text.Split(',');
            var values = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return false;
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string? line = Ask(options.Message);
                if (line is null) return new PromptEntityResult(PromptStatus.Cancel);
                if (line.Length == 0) return new PromptEntityResult(PromptStatus.None);
                if (options.Keywords.Match(line) is string keyword) return new PromptEntityResult(PromptStatus.Keyword, keyword);
                if (long.TryParse(line, NumberStyles.None, CultureInfo.InvariantCulture, out long handle)
                    && _database.Find(new ObjectId(_database, handle)) is Entity entity && !entity.IsErased)
                {
                    string? reject = options.Reject(entity);
                    if (reject is null) return new PromptEntityResult(PromptStatus.OK, "", entity.ObjectId);
                    WriteMessage(reject);
                    continue;
                }
                WriteMessage("\nNothing selected.");
            }
        }

        public PromptPointResult GetPoint(PromptPointOptions options) => AskPoint(options, options.AllowNone);

        internal PromptPointResult AskPoint(PromptOptions options, bool allowNone)
        {
            while (true)
            {
                string? line = Ask(options.Message);
                if (line is null) return new PromptPointResult(PromptStatus.Cancel);
                if (line.Length == 0 && allowNone) return new PromptPointResult(PromptStatus.None);
                if (options.Keywords.Match(line) is string keyword) return new PromptPointResult(PromptStatus.Keyword, keyword);
                if (TryParsePoint(line, out Point3d point)) return new PromptPointResult(PromptStatus.OK, "", point);
                WriteMessage("\nInvalid point.");
            }
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string? line = Ask(options.Message);
                if (line is null) return new PromptResult(PromptStatus.Cancel);
                if (line.Length == 0 && options.AllowNone) return new PromptResult(PromptStatus.None);
                if (options.Keywords.Match(line) is string keyword) return new PromptResult(PromptStatus.OK, keyword);
                WriteMessage("\nInvalid option keyword.");
            }
        }

        /// <summary>Handles on one line, separated by spaces or commas; an empty line selects nothing.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            string? line = Ask(options.MessageForAdding);
            var set = new SelectionSet();
            if (line is null) return new PromptSelectionResult(PromptStatus.Cancel, set);
            foreach (string word in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var id = new ObjectId(_database, long.TryParse(word, out long handle) ? handle : 0);
                if (_database.Find(id) is Entity entity && !entity.IsErased) set.Add(new SelectedObject(id));
            }
            return new PromptSelectionResult(set.Count > 0 ? PromptStatus.OK : PromptStatus.Error, set);
        }

        /// <summary>Feeds the jig one answer; after an OK sample the jig draws, and the drag ends with that point.</summary>
        public PromptResult Drag(Jig jig)
        {
            // Runs the sampler once and draws at most once. The host samples and redraws
            // repeatedly as the cursor moves, until a point is picked or the drag is cancelled.
            var drawJig = (DrawJig)jig;
            var prompts = new JigPrompts(this);
            SamplerStatus status = drawJig.Sampler(prompts);
            if (status == SamplerStatus.OK) drawJig.WorldDraw(new WorldDraw());
            if (status != SamplerStatus.Cancel) return new PromptResult(PromptStatus.OK);
            PromptPointResult? last = prompts.Last;
            return last is { Status: PromptStatus.Keyword } ? last : new PromptResult(last?.Status ?? PromptStatus.Cancel);
        }
    }
}
