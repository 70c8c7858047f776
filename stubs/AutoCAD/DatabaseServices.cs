// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): the database, its objects,
// symbol tables and transactions, written only for what this suite calls.
using System.Collections;
using System.Globalization;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }

    public readonly struct Handle : IEquatable<Handle>
    {
        public Handle(long value) => Value = value;

        public long Value { get; }

        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object? obj) => obj is Handle other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(Handle a, Handle b) => a.Equals(b);
        public static bool operator !=(Handle a, Handle b) => !a.Equals(b);

        // Uppercase hexadecimal without a prefix, as AutoCAD shows handles.
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
    }

    // Points at the object itself; two ids are equal when they point at the same object.
    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject target) => Target = target;

        public static ObjectId Null => default;

        internal DBObject? Target { get; }
        public bool IsNull => Target == null;
        public Handle Handle => Target?.Handle ?? default;

        public bool Equals(ObjectId other) => ReferenceEquals(Target, other.Target);
        public override bool Equals(object? obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Target?.GetHashCode() ?? 0;
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => $"({Handle})";
    }

    public abstract class DBObject : IDisposable
    {
        // Set when the object is added to a database; until then its id is null.
        public Database? Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public bool IsErased { get; internal set; }
        public bool IsDisposed { get; private set; }

        public virtual void Dispose() => IsDisposed = true;
    }

    public class DBObjectCollection : List<DBObject> { }

    public static class HostApplicationServices
    {
        public static Database? WorkingDatabase { get; set; }
    }

    public class Database
    {
        private readonly Dictionary<Handle, DBObject> _objects = new();
        private long _nextHandle = 1;

        // A new database holds model space and the three standard linetypes.
        public Database()
        {
            TransactionManager = new TransactionManager();

            var blocks = new BlockTable();
            AddObject(blocks);
            BlockTableId = blocks.ObjectId;
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });

            var linetypes = new LinetypeTable();
            AddObject(linetypes);
            LinetypeTableId = linetypes.ObjectId;
            foreach (string name in new[] { "ByBlock", "ByLayer", "Continuous" })
                linetypes.Add(new LinetypeTableRecord { Name = name });
            Celtype = linetypes["ByLayer"];
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId Celtype { get; set; }
        public string Filename { get; set; } = "";
        public DatabaseSummaryInfo SummaryInfo { get; set; } = new DatabaseSummaryInfoBuilder().ToDatabaseSummaryInfo();
        public TransactionManager TransactionManager { get; }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = _objects.TryGetValue(handle, out DBObject? obj) ? obj.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        // Makes the object resident and gives it the next handle.
        internal void AddObject(DBObject obj)
        {
            if (obj.Database != null)
                throw new InvalidOperationException("The object is already in a database.");
            obj.Database = this;
            obj.Handle = new Handle(_nextHandle++);
            _objects.Add(obj.Handle, obj);
        }

        internal void EraseObject(DBObject obj)
        {
            _objects.Remove(obj.Handle);
            obj.IsErased = true;
        }
    }

    public class TransactionManager
    {
        private readonly List<Transaction> _active = new();

        internal TransactionManager() { }

        internal Transaction? TopTransaction => _active.Count == 0 ? null : _active[_active.Count - 1];

        public Transaction StartTransaction()
        {
            var transaction = new Transaction(this);
            _active.Add(transaction);
            return transaction;
        }

        internal void End(Transaction transaction) => _active.Remove(transaction);
    }

    // Rolling back undoes the entities appended during the transaction, nothing more.
    public class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;
        private readonly List<Entity> _appended = new();
        private bool _ended;

        internal Transaction(TransactionManager manager) => _manager = manager;

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            DBObject obj = id.Target ?? throw new InvalidOperationException("The object id is null.");
            if (obj.IsDisposed || obj.IsErased)
                throw new InvalidOperationException($"The object {id} is disposed or erased.");
            return obj;
        }

        // Appends are recorded by BlockTableRecord.AppendEntity.
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit()
        {
            // A nested transaction hands its additions to the outer one, which may still roll them back.
            if (End())
                _manager.TopTransaction?._appended.AddRange(_appended);
        }

        public void Abort()
        {
            if (!End())
                return;
            for (int i = _appended.Count - 1; i >= 0; i--)
                (_appended[i].BlockId.Target as BlockTableRecord)?.RemoveEntity(_appended[i]);
        }

        public void Dispose() => Abort();

        internal void RecordAppend(Entity entity) => _appended.Add(entity);

        private bool End()
        {
            if (_ended)
                return false;
            _ended = true;
            _manager.End(this);
            return true;
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    // Record names compare without regard to case, as in AutoCAD.
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<SymbolTableRecord> _records = new();

        public bool Has(string name) => Find(name) != null;

        public ObjectId this[string name] =>
            (Find(name) ?? throw new KeyNotFoundException($"No record named '{name}'.")).ObjectId;

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name))
                throw new ArgumentException($"A record named '{record.Name}' already exists.");
            Database database = Database ?? throw new InvalidOperationException("The table is not in a database.");
            database.AddObject(record);
            _records.Add(record);
            return record.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _records.Select(r => r.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private SymbolTableRecord? Find(string name) =>
            _records.Find(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class BlockTable : SymbolTable
    {
        internal BlockTable() { }
    }

    public class LinetypeTable : SymbolTable
    {
        internal LinetypeTable() { }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";

        private readonly List<Entity> _entities = new();

        public bool IsFromExternalReference { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            Database database = Database ?? throw new InvalidOperationException("The block table record is not in a database.");
            database.AddObject(entity);
            entity.BlockId = ObjectId;
            _entities.Add(entity);
            database.TransactionManager.TopTransaction?.RecordAppend(entity);
            return entity.ObjectId;
        }

        internal void RemoveEntity(Entity entity)
        {
            _entities.Remove(entity);
            Database?.EraseObject(entity);
        }

        public IEnumerator<ObjectId> GetEnumerator() => _entities.Select(e => e.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LinetypeTableRecord : SymbolTableRecord { }
}

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    // The suite only imports this namespace; nothing in it is used.
    internal static class FiltersNamespace { }
}
