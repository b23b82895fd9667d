using System.IO;

namespace Agile.Common.Environments
{
    /// <summary>
    /// The environment this application runs in. The machine's environment is named in the file
    /// Environment.txt in the working directory, and is Development where there is none.
    /// </summary>
    public class ApplicationEnvironment
    {
        private const string EnvironmentFileName = "Environment.txt";
        private static readonly ApplicationEnvironment __instance = new ApplicationEnvironment();

        private AgileEnvironment _machineEnvironment;
        private AgileEnvironment _environment;

        private ApplicationEnvironment()
        {
        }

        public static ApplicationEnvironment GetInstance()
        {
            return __instance;
        }

        public DirectoryInfo WorkingDirectory
        {
            get { return new DirectoryInfo(Directory.GetCurrentDirectory()); }
        }

        /// <summary>
        /// The environment read from Environment.txt, read once until ClearCache.
        /// </summary>
        private AgileEnvironment MachineEnvironment
        {
            get
            {
                if (_machineEnvironment == null)
                {
                    string file = Path.Combine(WorkingDirectory.FullName, EnvironmentFileName);
                    _machineEnvironment = File.Exists(file)
                        ? AgileEnvironment.Build(File.ReadAllText(file).Trim())
                        : new DevelopmentEnvironment();
                }
                return _machineEnvironment;
            }
        }

        /// <summary>
        /// The machine's environment unless another has been set.
        /// </summary>
        public AgileEnvironment Environment
        {
            get { return _environment ?? MachineEnvironment; }
        }

        public bool IsTestEnvironment
        {
            get { return Environment is DbUpdateTestingEnvironment; }
        }

        /// <summary>
        /// The environment part of a database instance name: "Test" in the testing environment.
        /// </summary>
        public string EnvironmentForDatabaseInstance
        {
            get { return IsTestEnvironment ? "Test" : Environment.ToString(); }
        }

        /// <summary>
        /// Development and Build are valid anywhere, any other environment only on a machine of
        /// that environment.
        /// </summary>
        public static void CheckEnvironmentIsValid(AgileEnvironment environment)
        {
            if (environment is DevelopmentEnvironment || environment is BuildEnvironment)
                return;
            if (environment.ToString() == GetInstance().MachineEnvironment.ToString())
                return;
            throw new InvalidEnvironmentException(string.Format(
                "The {0} environment is not valid on this machine, whose environment is {1}.",
                environment, GetInstance().MachineEnvironment));
        }

        public void SetEnvironmentIfAbsolutelyNecessary(AgileEnvironment environment)
        {
            if (environment.ToString() != Environment.ToString())
                _environment = environment;
        }

        /// <summary>
        /// Forgets the environment read and the one set.
        /// </summary>
        public void ClearCache()
        {
            _machineEnvironment = null;
            _environment = null;
        }
    }
}
