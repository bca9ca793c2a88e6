// Stand-in for iikoFront's plugin API (Resto.Front.Api): only what the ZenreTec plugin calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }

    public interface IVersionedEntity
    {
        int Revision { get; }
    }

    public class ChangedEntities<T>
    {
        public ChangedEntities(int revisionTo, IEnumerable<ChangedEntity<T>> entities)
        {
            RevisionTo = revisionTo;
            Entities = entities.ToList();
        }

        public int RevisionTo { get; }

        public IReadOnlyList<ChangedEntity<T>> Entities { get; }
    }

    public class ChangedEntity<T>
    {
        /// <param name="entity">null when only the id of the changed entity is known.</param>
        public ChangedEntity(Guid id, T entity)
        {
            Id = id;
            Entity = entity;
        }

        public Guid Id { get; }

        public T Entity { get; }
    }

    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}
