using System.IO;

namespace dradaria.agent.framework.util
{
    public static partial class Utility
    {

        /// <summary>The local software repository (the "repository" folder of the install), created when missing.</summary>
        public static string GetRepositoryFolder()
        {
            return InstallFolder("repository");
        }
    }
}
