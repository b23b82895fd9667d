/*
 * Abstract entity base that fixes EntityWithTypedId's type argument to int.
 */
namespace Agile.Domain.Model {
    public abstract class Entity : EntityWithTypedId<int> {
    }
}
