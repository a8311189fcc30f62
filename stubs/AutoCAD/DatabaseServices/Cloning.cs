// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): deep and wblock cloning of objects, within or across drawings.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public partial class Database
{
    /// <summary>Copies objects of this drawing into an owner of the same drawing (a block, or a dictionary).</summary>
    public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation) =>
        new Cloner(this, this, mapping, DuplicateRecordCloning.Ignore).Run(identifiers, id);

    /// <summary>
    /// Copies objects into an owner of another drawing (a table, a block or a dictionary). Layers, text styles, blocks and
    /// dimension styles they use go along by name; records that exist already are kept (Ignore) or overwritten (Replace).
    /// </summary>
    public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation) =>
        new Cloner(this, id.Database, mapping, cloning).Run(identifiers, id);

    private sealed class Cloner(Database source, Database target, IdMapping map, DuplicateRecordCloning drc)
    {
        private readonly bool _same = ReferenceEquals(source, target);

        public void Run(ObjectIdCollection ids, ObjectId ownerId)
        {
            DBObject owner = ownerId.Target ?? throw new Runtime.Exception(ErrorStatus.NullObjectId, "No owner to clone into");
            foreach (ObjectId id in ids)
            {
                DBObject o = id.Target ?? throw new Runtime.Exception(ErrorStatus.WasErased, "Object to clone is gone");
                switch (owner)
                {
                    case SymbolTable table when o is SymbolTableRecord rec:
                        Record(rec, table, true, drc);
                        break;
                    case BlockTableRecord btr when o is Entity e:
                        Entity(e, btr, true);
                        break;
                    case DBDictionary dict:
                        DBObject copy = Fix((DBObject)o.Clone());
                        dict.SetAt(Key(o), copy);
                        New(copy);
                        map.Add(new IdPair(o.ObjectId, copy.ObjectId, true, true, true));
                        break;
                    default:
                        throw new Runtime.Exception(ErrorStatus.InvalidInput, $"Can't clone a {o.GetType().Name} into a {owner.GetType().Name}");
                }
            }
        }

        /// <summary>The object's key in the dictionary that holds it; its handle when no dictionary does.</summary>
        private static string Key(DBObject o) => o.Owner.Target is DBDictionary from ? from.NameAt(o.ObjectId) : o.Handle.ToString();

        private void New(DBObject o) => target.TopTransaction?.AddNewlyCreatedDBObject(o, true);

        /// <summary>A record by name: the existing one (Ignore), the existing one overwritten (Replace), or a new copy.</summary>
        private ObjectId Record(SymbolTableRecord rec, SymbolTable table, bool primary, DuplicateRecordCloning how)
        {
            if (map.TryGet(rec.ObjectId, out IdPair done)) return done.Value;
            SymbolTableRecord? existing = table.Find(rec.Name);
            if (existing is not null && (how == DuplicateRecordCloning.Ignore || ReferenceEquals(existing, rec)))
            {
                map.Add(new IdPair(rec.ObjectId, existing.ObjectId, false, primary, true));
                return existing.ObjectId;
            }
            SymbolTableRecord copy;
            if (existing is not null)
            {
                copy = existing;
                target.TopTransaction?.Snap(copy);
                if (copy is BlockTableRecord old)
                    foreach (ObjectId e in old) e.Target!.Erase();
                ObjectId layout = (copy as BlockTableRecord)?.Layout ?? ObjectId.Null;
                copy.CopyFrom(Fix(rec));
                if (copy is BlockTableRecord b) { b.Entities = []; b.Layout = layout; }
            }
            else
            {
                copy = Fix((SymbolTableRecord)rec.Clone());
                if (copy is BlockTableRecord b) { b.Entities = []; b.Layout = ObjectId.Null; }
                table.Add(copy);
                New(copy);
            }
            map.Add(new IdPair(rec.ObjectId, copy.ObjectId, true, primary, true));
            if (rec is BlockTableRecord src && copy is BlockTableRecord dst)
                foreach (ObjectId e in src) Entity((Entity)e.Target!, dst, false);
            return copy.ObjectId;
        }

        /// <summary>The record in the target that stands for a source record (by name).</summary>
        private ObjectId Dependency(ObjectId id, ObjectId targetTable)
        {
            if (_same || id.IsNull || id.Target is not SymbolTableRecord rec) return _same ? id : ObjectId.Null;
            return Record(rec, (SymbolTable)targetTable.Target!, false, DuplicateRecordCloning.Ignore);
        }

        private void Entity(Entity e, BlockTableRecord owner, bool primary)
        {
            var copy = Fix((Entity)e.Clone());
            if (!_same)
            {
                if (source.LayerTableId.Target is LayerTable lt && lt.Find(e.Layer) is { } layer)
                    Dependency(layer.ObjectId, target.LayerTableId);
                switch (copy)
                {
                    case DBText t: t.TextStyleId = Dependency(t.TextStyleId, target.TextStyleTableId); break;
                    case MText m: m.TextStyleId = Dependency(m.TextStyleId, target.TextStyleTableId); break;
                    case BlockReference br: br.BlockTableRecord = Dependency(br.BlockTableRecord, target.BlockTableId); break;
                    case Dimension d: d.DimensionStyle = Dependency(d.DimensionStyle, target.DimStyleTableId); break;
                    case Viewport v: v.Frozen = v.Frozen.Select(f => Dependency(f, target.LayerTableId)).ToList(); break;
                    case RasterImage img when img.ImageDefId.Target is RasterImageDef def: img.ImageDefId = ImageDef(def); break;
                }
            }
            owner.AppendEntity(copy);
            New(copy);
            map.Add(new IdPair(e.ObjectId, copy.ObjectId, true, primary, true));
            if (e is BlockReference from && copy is BlockReference to)
                foreach (ObjectId a in from.Attributes)
                    if (a.Target is AttributeReference { IsErased: false } att)
                    {
                        var ac = Fix((AttributeReference)att.Clone());
                        if (!_same) ac.TextStyleId = Dependency(ac.TextStyleId, target.TextStyleTableId);
                        to.AttributeCollection.AppendAttribute(ac);
                        New(ac);
                        map.Add(new IdPair(a, ac.ObjectId, true, false, true));
                    }
        }

        /// <summary>
        /// The target's image definition for a source one, by its key in the image dictionary: the copy made already
        /// (images that share a definition share its copy), the target's own entry of that key, or a new copy.
        /// </summary>
        private ObjectId ImageDef(RasterImageDef def)
        {
            if (map.TryGet(def.ObjectId, out IdPair done)) return done.Value;
            var dict = (DBDictionary)RasterImageDef.CreateImageDictionary(target).Target!;
            string key = Key(def);
            if (dict.Contains(key))
            {
                ObjectId existing = dict.GetAt(key);
                map.Add(new IdPair(def.ObjectId, existing, false, false, true));
                return existing;
            }
            var copy = Fix((RasterImageDef)def.Clone());
            ObjectId id = dict.SetAt(key, copy);
            New(copy);
            map.Add(new IdPair(def.ObjectId, id, true, false, true));
            return id;
        }

        /// <summary>Registers the copy's xdata applications in the target.</summary>
        private T Fix<T>(T o) where T : DBObject
        {
            if (!_same && target.RegAppTableId.Target is RegAppTable apps)
                foreach (string app in o.Xd.Select(kv => kv.Key))
                    if (!apps.Has(app))
                    {
                        var r = new RegAppTableRecord { Name = app };
                        apps.Add(r);
                        New(r);
                    }
            return o;
        }
    }
}
