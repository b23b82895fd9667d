/*
 * Thrown when an environment is not valid on this machine.
 */
namespace Agile.Common.Environments
{
    public class InvalidEnvironmentException : AgileCommonException
    {
        public InvalidEnvironmentException(string message) : base(message)
        {
        }
    }
}
