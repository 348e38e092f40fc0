using System.ComponentModel;

namespace PelneLin
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Installs PelneLin running under the LocalSystem account.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
