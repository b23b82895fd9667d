/*
 * Base entity whose Id is marked as the key; ToString gives the type name and Id, so a subclass
 * Order with Id 5 prints "Order[5]".
 */
using System.ComponentModel.DataAnnotations;


namespace Agile.Domain.Model {
    public abstract class EntityWithTypedId<TId> : ValidatableObject, IEntityWithTypedId<TId> {
        [Key]
        public virtual TId Id { get; set; }

        public override string ToString() {
            return GetType().Name + "[" + Id + "]";
        }
    }
}
