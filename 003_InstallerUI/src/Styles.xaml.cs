/*
 * Code-behind that loads the Styles resource dictionary's XAML on construction.
 */
using System.Windows;

namespace InstallerUI
{
    public partial class Styles : ResourceDictionary
    {
        public Styles()
        {
            InitializeComponent();
        }
    }
}
