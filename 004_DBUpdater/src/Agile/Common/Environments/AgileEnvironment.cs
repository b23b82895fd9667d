namespace Agile.Common.Environments
{
    /// <summary>
    /// An environment that the application runs in, known by its name.
    /// </summary>
    public class AgileEnvironment
    {
        private readonly string _name;

        protected AgileEnvironment(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Gives the environment of that name: Development, Build and the DBUpdate testing
        /// environment have classes of their own.
        /// </summary>
        public static AgileEnvironment Build(string name)
        {
            switch (name)
            {
                case DevelopmentEnvironment.EnvironmentName:
                    return new DevelopmentEnvironment();
                case BuildEnvironment.EnvironmentName:
                    return new BuildEnvironment();
                case DbUpdateTestingEnvironment.EnvironmentName:
                    return new DbUpdateTestingEnvironment();
                default:
                    return new AgileEnvironment(name);
            }
        }

        public override string ToString()
        {
            return _name;
        }
    }

    public class DevelopmentEnvironment : AgileEnvironment
    {
        public const string EnvironmentName = "Development";

        public DevelopmentEnvironment() : base(EnvironmentName)
        {
        }
    }

    public class BuildEnvironment : AgileEnvironment
    {
        public const string EnvironmentName = "Build";

        public BuildEnvironment() : base(EnvironmentName)
        {
        }
    }

    /// <summary>
    /// The environment that DBUpdate's own tests run in.
    /// </summary>
    public class DbUpdateTestingEnvironment : AgileEnvironment
    {
        public const string EnvironmentName = "TestEnvironmentFileDoNotRemove";

        public DbUpdateTestingEnvironment() : base(EnvironmentName)
        {
        }
    }
}
