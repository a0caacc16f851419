using System.ComponentModel;
using System.Configuration.Install;

namespace InstallerCA
{
    partial class InstallerCA
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
