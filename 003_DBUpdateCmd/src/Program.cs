/*
 * Command-line tool that works out the target environment and the directory of change scripts from
 * optional /e and /d switches, then has DatabaseUpdater run those scripts and prints the total
 * run. Main builds the controller, whose constructor validates the arguments and sets the fields
 * that RunUpdates later reads. The controller passes itself to DatabaseUpdater as the observer, so
 * Notify writes its progress messages to the console. Any exception is printed, then rethrown.
 */
using System;
using System.IO;
using Agile.Common;
using DBUpdater.Biz;
using Agile.Common.Environments;

namespace DBUpdate.Cmd
{
    class DatabaseUpdateController : IObserver
    {
        string[] _arguments;
        DirectoryInfo _directoryToPromote;
        AgileEnvironment _environmentToBeUpdated;

        [STAThread]
        static void Main(string[] args)
        {
            // Help is recognised case-insensitively, and only when it is the sole argument.
            if (args.Length == 1 && args[0].ToLower() == "help")
            {
                Console.WriteLine("Valid switches:\r\n    1. /e Environment override (e.g. Development or Build).\r\n    2. /d Promote from directory override (path of the root directory to search for changes scripts in.)");
                return;
            }

            try
            {
                DatabaseUpdateController updateController = DatabaseUpdateController.Build(args);
                updateController.RunUpdates();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Rethrowing after printing keeps the failure propagating out of Main.
                throw;
            }
        }

        private DatabaseUpdateController(string[] args)
        {
            // Validation runs first, so bad arguments throw from the constructor and Build never
            // returns a controller.
            this.ValidateAndSetArguments(args);
            this._arguments = args;
        }

        public static DatabaseUpdateController Build(string[] args)
        {
            return new DatabaseUpdateController(args);
        }

        public void Notify(object state)
        {
            if (state != null) Console.WriteLine(state.ToString());
        }

        public void RunUpdates()
        {
            DatabaseUpdater databaseUpdater = DatabaseUpdater.Build(this, _environmentToBeUpdated);
            int scriptsRun = 0;

            // Without a directory the count stays 0.
            if (_directoryToPromote != null) scriptsRun = databaseUpdater.RunUpdates(_directoryToPromote);

            Console.WriteLine(scriptsRun + " scripts run (in total against all databases.)");
        }

        private void ValidateAndSetArguments(string[] args)
        {
            // Two is enough for one /e and one /d.
            if (args.Length > 2) throw new ArgumentException("More than two arguments supplied.");

            string environment = this.GetArgument(args, "/e");

            if (environment != string.Empty)
            {
                _environmentToBeUpdated = AgileEnvironment.Build(environment);
                ApplicationEnvironment.CheckEnvironmentIsValid(_environmentToBeUpdated);
            }
            else _environmentToBeUpdated = ApplicationEnvironment.GetInstance().Environment;

            string directoryInfo = this.GetArgument(args, "/d");

            if (directoryInfo != string.Empty)
            {
                SetDirectoryToPromote(new DirectoryInfo(directoryInfo));
            }
            else
            {
                // Falling back to the working directory is allowed only for Development and Build;
                // any other environment throws here.
                this.CheckIfDirectoryRequired(_environmentToBeUpdated);
                SetDirectoryToPromote(ApplicationEnvironment.GetInstance().WorkingDirectory);
            }
        }

        private void SetDirectoryToPromote(DirectoryInfo directory)
        {
            _directoryToPromote = directory;
        }

        private string GetArgument(string[] args, string switchValue)
        {
            foreach (string arg in args)
            {
                // Matches by prefix, and the first match wins, so the value must be attached:
                // "/eBuild" gives "Build". A bare "/e" gives an empty value, which counts as not
                // supplied.
                if (arg.StartsWith(switchValue))
                {
                    return arg.Substring(switchValue.Length).Trim();
                }
            }

            return string.Empty;
        }

        private void CheckIfDirectoryRequired(AgileEnvironment environment)
        {
            if (environment is DevelopmentEnvironment || environment is BuildEnvironment) return;
            throw new ArgumentException(string.Format("A base directory must be supplied for the {0} environment: ", environment));
        }
    }
}
