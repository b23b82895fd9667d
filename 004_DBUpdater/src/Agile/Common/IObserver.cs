namespace Agile.Common
{
    /// <summary>
    /// Told of progress by the object that it observes.
    /// </summary>
    public interface IObserver
    {
        void Notify(object state);
    }
}
