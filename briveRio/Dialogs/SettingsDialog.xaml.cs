namespace briveRio.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net.Sockets;
    using System.Windows;
    using System.Windows.Input;
    using briveRio.Utils;

    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : IDisposable
    {
        readonly Settings _settings;
        /// <summary>
        /// Created on first access so the binding always gets the same instance.
        /// </summary>
        IEnumerable<bool> _boolSelection;

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsDialog"/> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public SettingsDialog(Settings settings)
        {
            _settings = settings;
            InitializeComponent();
        }

        /// <summary>
        /// Gets a value indicating whether to show verbose network errors.
        /// </summary>
        /// <value><c>true</c> if show verbose network errors; otherwise, <c>false</c>.</value>
        public bool VerboseNetworkErrors
        {
            get { return _settings.VerboseNetworkErrors; }
        }

        /// <summary>
        /// Gets the number of maximum filter pages.
        /// </summary>
        /// <value>The maximum number of filter pages.</value>
        public int MaximumFilters
        {
            get { return _settings.MaxFilters; }
        }

        /// <summary>
        /// Gets an IEnumerable source for ComboBox bindings.
        /// </summary>
        /// <value>The bool selection.</value>
        public IEnumerable<bool> BoolSelection
        {
            get {
                if(_boolSelection == null)
                {
                    _boolSelection = new[] { true, false };
                }
                return _boolSelection; }
        }

        /// <summary>
        /// Gets or sets a global value indicating whether host selection is enabled.
        /// </summary>
        /// <value><c>true</c> if host selection is enabled; otherwise, <c>false</c>.</value>
        public bool EnableHostSelection
        {
            // The TwoWay binding writes this as soon as the box is toggled, so Cancel does not
            // undo it. The other two values are only stored on OK.
            get { return _settings.EnableHostSelection; }
            set { _settings.EnableHostSelection = value; }
        }

        #region Events
        void Window_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        void okButton_Click(object sender, RoutedEventArgs e)
        {
            SaveDialogValues();
            DialogResult = true;
        }

        void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        #endregion

        void SaveDialogValues()
        {
            // The TextBox binding is OneWay, so this is the only path from the typed text back
            // into the settings. The current maximum is passed along with the text.
            var maxFilters = StringConverter.ToInt(maxFilterTextBox.Text, _settings.MaxFilters, NumberStyles.Any);

            _settings.MaxFilters = maxFilters;
            // The combo box items come from BoolSelection, so the selected item is a boxed bool.
            _settings.VerboseNetworkErrors = (bool)verboseErrorComboBox.SelectedItem;
        }

        #region IDisposable
        void IDisposable.Dispose()
        {
            Close();
        }
        #endregion
    }

}
