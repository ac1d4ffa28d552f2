// Stand-in for the CAD host's .NET API (database part): a Database that really holds the objects written to it,
// transactions that drop what they added when disposed without Commit, and the symbol tables the plug-in uses.
using Gssoft.Gscad.GraphicsInterface;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.DatabaseServices
{
    /// <summary>
    /// Keeps objects by handle. Disposing a transaction without Commit undoes only the additions
    /// and erasures it recorded. In the host an abort also undoes property changes made to opened
    /// objects, which stay changed here.
    /// </summary>
    public enum OpenMode { ForRead, ForWrite, ForNotify }

    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle) { Database = database; Handle = handle; }

        public static ObjectId Null => default;

        public Database Database { get; }

        /// <summary>The number the command line picks this object by.</summary>
        public long Handle { get; }

        public bool IsNull => Database is null;
        public bool IsValid => !IsNull && Database.Find(this) is not null;
        public bool IsErased => !IsValid || Database.Find(this)!.IsErased;

        public bool Equals(ObjectId other) => Database == other.Database && Handle == other.Handle;
        public override bool Equals(object? obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + Handle + ")";
    }

    public sealed class ObjectIdCollection : List<ObjectId> { }

    public class DBObject : Drawable
    {
        public ObjectId ObjectId { get; internal set; }
        public Database? Database => ObjectId.IsNull ? null : ObjectId.Database;
        public bool IsErased { get; private set; }

        /// <summary>Called when a transaction drops this object again; owners forget it.</summary>
        internal Action? Detach { get; set; }

        public void Erase() => Erase(true);

        public virtual void Erase(bool erasing)
        {
            if (IsErased == erasing) return;
            IsErased = erasing;
            Database?.TransactionManager.TopTransaction?.Erased.Add(this);
        }

        internal void UnErase() => IsErased = !IsErased;
    }

    public sealed class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        public Database()
        {
            TransactionManager = new TransactionManager();
            var modelSpace = new BlockTableRecord();
            CurrentSpaceId = Register(modelSpace);
            modelSpace.DrawOrderTableId = Register(new DrawOrderTable());
            GroupDictionaryId = Register(new DBDictionary());
            var layers = new LayerTable();
            LayerTableId = Register(layers);
            layers.Add(new LayerTableRecord { Name = "0" });
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId CurrentSpaceId { get; }
        public ObjectId GroupDictionaryId { get; }
        public ObjectId LayerTableId { get; }

        internal DBObject? Find(ObjectId id) => _objects.TryGetValue(id.Handle, out DBObject? o) ? o : null;

        /// <summary>Gives the object its id in this database; an open transaction drops it again unless committed.</summary>
        internal ObjectId Register(DBObject obj)
        {
            long handle = _nextHandle++;
            obj.ObjectId = new ObjectId(this, handle);
            _objects[handle] = obj;
            TransactionManager.TopTransaction?.Added.Add(obj);
            return obj.ObjectId;
        }

        internal void Drop(DBObject obj)
        {
            _objects.Remove(obj.ObjectId.Handle);
            obj.Detach?.Invoke();
        }
    }

    public sealed class TransactionManager
    {
        private readonly Stack<Transaction> _open = new Stack<Transaction>();

        public Transaction? TopTransaction => _open.Count > 0 ? _open.Peek() : null;

        public Transaction StartTransaction()
        {
            var tr = new Transaction(this, TopTransaction);
            _open.Push(tr);
            return tr;
        }

        internal void Close(Transaction tr)
        {
            if (_open.Count > 0 && _open.Peek() == tr) _open.Pop();
        }
    }

    public sealed class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;
        private readonly Transaction? _outer;
        private bool _done;

        internal Transaction(TransactionManager manager, Transaction? outer) { _manager = manager; _outer = outer; }

        internal List<DBObject> Added { get; } = new List<DBObject>();
        internal List<DBObject> Erased { get; } = new List<DBObject>();

        /// <summary>
        /// The mode is ignored and erased objects are returned too. The host throws for an erased
        /// object and refuses to open an entity on a locked layer for write.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            DBObject? obj = id.IsNull ? null : id.Database.Find(id);
            if (obj is null) throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            return obj;
        }

        /// <summary>
        /// Empty in this stub, since an object joins the top transaction as soon as Register gives
        /// it an id. In the host, this call is what makes a new object part of the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit()
        {
            _done = true;
            // What a nested transaction keeps is still the outer one's to drop.
            _outer?.Added.AddRange(Added);
            _outer?.Erased.AddRange(Erased);
            _manager.Close(this);
        }

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            foreach (DBObject obj in Erased) obj.UnErase();
            foreach (DBObject obj in Added) obj.ObjectId.Database.Drop(obj);
            _manager.Close(this);
        }
    }

    /// <summary>An object that holds other objects' ids in order.</summary>
    public abstract class IdContainer : DBObject, IEnumerable<ObjectId>
    {
        protected List<ObjectId> Ids { get; } = new List<ObjectId>();

        protected ObjectId Own(DBObject obj)
        {
            ObjectId id = Database!.Register(obj);
            Ids.Add(id);
            obj.Detach = () => Ids.Remove(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Ids.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTableRecord : IdContainer
    {
        public ObjectId DrawOrderTableId { get; internal set; }

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = Own(entity);
            ((DrawOrderTable)Database!.Find(DrawOrderTableId)!).Order.Add(id);
            entity.Detach += () => ((DrawOrderTable)Database!.Find(DrawOrderTableId)!).Order.Remove(id);
            return id;
        }
    }

    public sealed class DrawOrderTable : DBObject
    {
        /// <summary>Drawing order, bottom first.</summary>
        public List<ObjectId> Order { get; } = new List<ObjectId>();

        public void MoveToBottom(ObjectIdCollection ids)
        {
            Order.RemoveAll(ids.Contains);
            Order.InsertRange(0, ids);
        }
    }

    public sealed class DBDictionary : IdContainer
    {
        private readonly Dictionary<string, ObjectId> _names = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        private int _anonymous;

        /// <summary>The key "*" asks for an anonymous, numbered name.</summary>
        public ObjectId SetAt(string key, DBObject value)
        {
            string name = key == "*" ? "*A" + ++_anonymous : key;
            ObjectId id = Own(value);
            _names[name] = id;
            value.Detach += () => _names.Remove(name);
            return id;
        }
    }

    public sealed class LayerTable : IdContainer
    {
        private readonly Dictionary<string, ObjectId> _byName = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) => _byName.TryGetValue(name, out ObjectId id) && !id.IsErased;

        public ObjectId this[string name] => Has(name) ? _byName[name] : throw new Runtime.Exception(ErrorStatus.KeyNotFound);

        /// <summary>
        /// A second record whose name is already present replaces the first in the name map,
        /// whereas the host refuses it with a duplicate-record-name error.
        /// </summary>
        public ObjectId Add(LayerTableRecord record)
        {
            ObjectId id = Own(record);
            _byName[record.Name] = id;
            record.Detach += () => _byName.Remove(record.Name);
            return id;
        }
    }

    public sealed class LayerTableRecord : DBObject
    {
        public string Name { get; set; } = "";
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public bool IsFrozen { get; set; }
        public bool IsOff { get; set; }
        public bool IsLocked { get; set; }

        /// <summary>Layer "0" can never be erased.</summary>
        public override void Erase(bool erasing)
        {
            if (erasing && Name == "0") throw new Runtime.Exception(ErrorStatus.CannotBeErasedByCaller);
            base.Erase(erasing);
        }
    }
}
