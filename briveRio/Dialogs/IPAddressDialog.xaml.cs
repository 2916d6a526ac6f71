namespace briveRio.Dialogs
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for IPAddressDialog.xaml
    /// </summary>
    public partial class IPAddressDialog : IDisposable
    {
        string _ipAddressOrHostName;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="IPAddressDialog"/> class.
        /// </summary>
        public IPAddressDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets the selected IP address or host name.
        /// </summary>
        /// <value>The IP address or host name.</value>
        public string IPAddressOrHostName
        {
            get { return _ipAddressOrHostName; }
        }

        #region Events
        void Window_Drag(object sender, MouseButtonEventArgs e)
        {
            if(e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// The text is taken as typed and is not trimmed, so whitespace-only input is accepted.
        /// </summary>
        void okButton_Click(object sender, RoutedEventArgs e)
        {
            _ipAddressOrHostName = addrBox.Text;
            DialogResult = true;
            Hide();
        }

        void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // After Cancel, callers see null instead of the last typed text.
            _ipAddressOrHostName = null;
            DialogResult = false;
            Hide();
        }

        void addrBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // OK stays disabled until something is typed, so a confirmed dialog never returns an
            // empty string.
            okButton.IsEnabled = !string.IsNullOrEmpty(addrBox.Text);
        }
        #endregion

        #region IDisposable
        void IDisposable.Dispose()
        {
            Close();
        }
        #endregion
    }
}
