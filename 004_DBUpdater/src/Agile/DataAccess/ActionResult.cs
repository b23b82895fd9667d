namespace Agile.DataAccess
{
    /// <summary>
    /// The outcome of an action such as a validation, with the message of a failure.
    /// </summary>
    public class ActionResult
    {
        private readonly bool _succeeded;
        private readonly string _message;

        private ActionResult(bool succeeded, string message)
        {
            _succeeded = succeeded;
            _message = message;
        }

        public static ActionResult Success
        {
            get { return new ActionResult(true, string.Empty); }
        }

        public static ActionResult Failed(string message)
        {
            return new ActionResult(false, message);
        }

        public bool Succeeded
        {
            get { return _succeeded; }
        }

        public string Message
        {
            get { return _message; }
        }
    }
}
