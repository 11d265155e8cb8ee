// Stands in for AutoCAD (Autodesk.AutoCAD.DatabaseServices): the host can't be had here.
// A Database keeps every object it holds by handle; transactions hand out those objects as they
// are, with no undo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1
    }

    public enum DuplicateRecordCloning
    {
        Ignore = 1,
        Replace = 2
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        internal DBObject Target { get; }

        public static ObjectId Null => default;
        public bool IsNull => Target == null;
        public bool IsErased => Target != null && Target.IsErased;
        public Handle Handle => Target?.Handle ?? default;

        public bool Equals(ObjectId other) => ReferenceEquals(Target, other.Target);
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Target?.GetHashCode() ?? 0;
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    }

    public sealed class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public int Count => _ids.Count;
        public int Add(ObjectId id)
        {
            _ids.Add(id);
            return _ids.Count - 1;
        }

        public IEnumerator GetEnumerator() => _ids.GetEnumerator();
    }

    /// <summary>Kept for the call's shape; the stand-in records no id pairs.</summary>
    public sealed class IdMapping : IDisposable
    {
        public void Dispose() { }
    }

    public abstract class DBObject
    {
        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public bool IsErased { get; private set; }

        /// <summary>
        /// Here this only sets a flag, however the object was opened, while AutoCAD refuses to
        /// erase an object that is not open for write.
        /// </summary>
        public void Erase() => IsErased = true;
        /// <summary>
        /// Does nothing here, while in AutoCAD it switches an object opened for read to write.
        /// </summary>
        public void UpgradeOpen() { }

        /// <summary>A copy that belongs to no database until it is appended or added.</summary>
        public virtual object Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.Database = null;
            copy.Handle = default;
            copy.IsErased = false;
            return copy;
        }
    }

    public sealed class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public sealed class Transaction : IDisposable
    {
        /// <summary>
        /// The mode is ignored and an erased object is handed out like any other, while AutoCAD
        /// throws for an erased object and, for a null id, throws its own Runtime.Exception rather
        /// than ArgumentException.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
            => id.Target ?? throw new ArgumentException("eNullObjectId");

        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        public void Dispose() { }
    }

    public sealed partial class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        /// <summary>Every database starts with its tables, model space and layer 0, as one
        /// read from a drawing file does.</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            // Both arguments are ignored, while AutoCAD, given false for buildDefaultDrawing,
            // leaves the database empty for a later read.
            BlockTableId = Register(new BlockTable());
            LayerTableId = Register(new LayerTable());
            DimStyleTableId = Register(new DimStyleTable());
            ((BlockTable)BlockTableId.Target).Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            ((LayerTable)LayerTableId.Target).Add(new LayerTableRecord { Name = "0" });
            Dimstyle = ((DimStyleTable)DimStyleTableId.Target).Add(new DimStyleTableRecord { Name = "Standard" });
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId Dimstyle { get; set; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        /// <summary>The stand-in keeps no header dimension variables, so nothing is copied.</summary>
        public void SetDimstyleData(DimStyleTableRecord style) { }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = _objects.TryGetValue(handle.Value, out var obj) ? obj.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>Copies block definitions, with their entities, into the block table that
        /// owner names; with Replace an existing definition of that name gets the new entities.</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping,
            DuplicateRecordCloning cloning, bool deferTranslation)
        {
            var table = (BlockTable)id.Target;
            foreach (ObjectId source in identifiers)
            {
                var block = (BlockTableRecord)source.Target;
                BlockTableRecord target;
                if (table.Has(block.Name))
                {
                    if (cloning == DuplicateRecordCloning.Ignore) continue;
                    target = (BlockTableRecord)table[block.Name].Target;
                    foreach (ObjectId old in target) old.Target.Erase();
                }
                else
                {
                    target = new BlockTableRecord { Name = block.Name };
                    table.Add(target);
                }

                // Clones keep their source layer names but no layers are brought across, so an
                // entity on a layer the target drawing lacks makes AppendEntity throw, while
                // AutoCAD's wblock cloning copies the layers the entities use.
                foreach (ObjectId entity in block)
                    target.AppendEntity((Entity)entity.Target.Clone());
            }
        }

        public void Dispose() { }

        internal ObjectId Register(DBObject obj)
        {
            obj.Database = this;
            obj.Handle = new Handle(_nextHandle++);
            _objects[obj.Handle.Value] = obj;
            return obj.ObjectId;
        }

        internal bool HasLayer(string name) => ((LayerTable)LayerTableId.Target).Has(name);
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<SymbolTableRecord> _records = new List<SymbolTableRecord>();

        public bool Has(string key) => Find(key) != null;

        public ObjectId this[string key]
            => (Find(key) ?? throw new KeyNotFoundException("eKeyNotFound: " + key)).ObjectId;

        public ObjectId Add(SymbolTableRecord value)
        {
            if (Has(value.Name)) throw new ArgumentException("eDuplicateRecordName: " + value.Name);
            _records.Add(value);
            return Database.Register(value);
        }

        public IEnumerator GetEnumerator()
            => _records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();

        private SymbolTableRecord Find(string key)
            => _records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }
    public sealed class LayerTableRecord : SymbolTableRecord { }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        private readonly List<Entity> _entities = new List<Entity>();

        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) ||
                                Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);

        /// <summary>As in AutoCAD, an entity can only go on a layer the drawing has.</summary>
        public ObjectId AppendEntity(Entity entity)
        {
            if (!Database.HasLayer(entity.Layer))
                throw new InvalidOperationException("eKeyNotFound: layer " + entity.Layer);
            _entities.Add(entity);
            return Database.Register(entity);
        }

        public IEnumerator GetEnumerator()
            => _entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
    }

    public sealed class DimStyleTableRecord : SymbolTableRecord
    {
        public double Dimlfac { get; set; } = 1.0;
        public double Dimscale { get; set; } = 1.0;
        public double Dimtxt { get; set; }
        public double Dimasz { get; set; }
        public double Dimgap { get; set; }
        public double Dimexe { get; set; }
        public double Dimexo { get; set; }
        public double Dimdle { get; set; }
        public double Dimdli { get; set; }
        public string Dimpost { get; set; } = "";
        public int Dimdec { get; set; }
        public int Dimzin { get; set; }
        public bool Dimtih { get; set; }
        public bool Dimtoh { get; set; }
        public int Dimtad { get; set; }
        public bool Dimtix { get; set; }
        public Colors.Color Dimclrd { get; set; }
        public Colors.Color Dimclre { get; set; }
        public Colors.Color Dimclrt { get; set; }
        public bool Dimsah { get; set; }
        public ObjectId Dimblk1 { get; set; }
        public ObjectId Dimblk2 { get; set; }
    }

    public sealed class ViewTableRecord
    {
        public Geometry.Point2d CenterPoint { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
    }
}
