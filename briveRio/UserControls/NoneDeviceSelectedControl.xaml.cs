/*
 * Code-behind that only loads the XAML view shown when no device is selected.
 */
using System.Windows.Controls;

namespace briveRio.UserControls
{
    /// <summary>
    /// Interaction logic for NoneDeviceSelectedControl.xaml
    /// </summary>
    public partial class NoneDeviceSelectedControl : UserControl
    {
        public NoneDeviceSelectedControl()
        {
            InitializeComponent();
        }
    }
}
