/*
 * Province is an entity that adds no members of its own.
 */
namespace Agile.Domain.Model {
    public class Province : Entity {
    }
}
