/*
 * Marked RunInstaller so install tooling picks it up; the constructor calls InitializeComponent.
 */
using System.ComponentModel;

namespace LorlaZa
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
