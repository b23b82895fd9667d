/*
 * Two values; as the first member, Male is the default value 0 and Female is 1.
 */
namespace Agile.Domain.Model
{
	public enum Gender
	{
		Male, Female
	}
}
