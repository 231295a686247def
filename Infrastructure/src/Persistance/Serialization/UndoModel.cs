/*
 * Registers protobuf-net surrogates so undo history can be serialized: UndoItem is written as
 * ProtoUndoItem and EntityChange as ProtoEntityChange, each converted by implicit operators on the
 * surrogate class. ProtoEntityChange stores the added, removed and updated entities as BaseEntity
 * dictionaries keyed by Id. These rely on the model's BaseEntity mapping, such as the subtype tree
 * from EntityModel.DefineEntityModel, to keep concrete entity types. On read, the dictionaries are
 * replayed into a new EntityChange through its tracking methods.
 */
using DomainData.Entity;
using DomainData.Project;
using ProtoBuf;
using ProtoBuf.Meta;
using System.Collections.Generic;
using System.Linq;

namespace Infrastructure.Persistance.Serialization
{
    /*
   * see justification and documentation for discussion why this code exits
   * https://github.com/protobuf-net/protobuf-net/wiki/Serializer-hooks
   * https://github.com/protobuf-net/protobuf-net/wiki/Usage
   */

    internal static class UndoModel
    {
        public static RuntimeTypeModel DefineEntityMetaInfo(RuntimeTypeModel model = null)
        {
            model ??= RuntimeTypeModel.Default;
            model = DefineEntityModel(model);
            return model;
        }

        public static RuntimeTypeModel DefineEntityModel(RuntimeTypeModel model)
        {
            // The guard checks only EntityChange, so a second call on the same model does nothing.
            if (!model.IsDefined(typeof(EntityChange)))
            {
                model.Add(typeof(EntityChange), false).SetSurrogate(typeof(ProtoEntityChange));
                model.Add(typeof(UndoItem), false).SetSurrogate(typeof(ProtoUndoItem));
            }

            return model;
        }
    }

    /// <summary>
    /// defines how an UndoItem should be serialized via ProtoBufDotNet
    /// </summary>
    [ProtoContract]
    public class ProtoUndoItem
    {
        [ProtoMember(1)]
        public string Name { get; set; }

        /// <summary>
        /// Field number 2 is skipped. Undo is itself converted to ProtoEntityChange by the
        /// surrogate registered above.
        /// </summary>
        [ProtoMember(3)]
        public EntityChange Undo { get; set; }

        public static implicit operator UndoItem(ProtoUndoItem p) => new()
        {
            Name = p?.Name ?? "not set",
            Undo = p?.Undo ?? new EntityChange(),
        };

        public static implicit operator ProtoUndoItem(UndoItem u) => u == null ? new ProtoUndoItem() : new ProtoUndoItem
        {
            Name = u.Name,
            Undo = ConvertToEntityChange(u.Undo),
        };

        /// <summary>
        /// An existing EntityChange is returned as the same instance, not copied. Any other
        /// IEntityChange is merged into a fresh EntityChange, and null yields an empty one.
        /// </summary>
        internal static EntityChange ConvertToEntityChange(IEntityChange ic)
        {
            if (ic is EntityChange ec)
            {
                return ec;
            }

            EntityChange changes = new();
            if (ic != null)
            {
                changes.MergeChange(ic);
            }
            return changes;
        }
    }

    /// <summary>
    /// defines how an EntityChange should be serialized via ProtoBufDotNet
    /// </summary>
    [ProtoContract]
    public class ProtoEntityChange
    {
        [ProtoMember(1)]
        public string Label { get; set; }

        [ProtoMember(2)]
        public bool IsUndoable { get; set; }

        [ProtoMember(3)]
        public bool ApplyChangeWatchers { get; set; }

        [ProtoMember(4)]
        public Dictionary<System.Guid, BaseEntity> added { get; set; } = [];

        [ProtoMember(5)]
        public Dictionary<System.Guid, BaseEntity> removed { get; set; } = [];

        [ProtoMember(6)]
        public Dictionary<System.Guid, BaseEntity> updated { get; set; } = [];

        public static implicit operator EntityChange(ProtoEntityChange p)
        {
            // A null surrogate still produces a usable EntityChange labelled "unknown" with both
            // flags true.
            EntityChange state = new()
            {
                Label = p?.Label ?? "unknown",
                IsUndoable = p?.IsUndoable ?? true,
                ApplyChangeWatchers = p?.ApplyChangeWatchers ?? true,
            };

            // Only dictionary values are replayed; the Guid keys are not read back, since each
            // entity carries its own Id.
            if (p?.added != null)
            {
                state.TrackAdded(p.added.Values.Cast<IEntity>().ToList());
            }
            if (p?.removed != null)
            {
                state.TrackRemoved(p.removed.Values.Cast<IEntity>().ToList());
            }
            if (p?.updated != null)
            {
                state.TrackChanged(p.updated.Values.Cast<IEntity>().ToList());
            }
            return state;
        }

        public static implicit operator ProtoEntityChange(EntityChange c)
        {
            // Entries that are not BaseEntity are dropped, and a null sequence gives an empty
            // dictionary. Two entities with the same Id make ToDictionary throw ArgumentException.
            Dictionary<System.Guid, BaseEntity> SafeDict(IEnumerable<IEntity> items) => items?.OfType<BaseEntity>().ToDictionary(e => e.Id, e => e) ?? [];

            return c == null
                ? new ProtoEntityChange()
                : new ProtoEntityChange
                {
                    Label = c.Label,
                    IsUndoable = c.IsUndoable,
                    ApplyChangeWatchers = c.ApplyChangeWatchers,
                    added = SafeDict(c.GetAdded()),
                    removed = SafeDict(c.GetRemoved()),
                    updated = SafeDict(c.GetChanged()),
                };
        }
    }
}
