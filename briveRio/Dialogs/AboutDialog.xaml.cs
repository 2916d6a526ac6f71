using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace briveRio.Dialogs
{
    public partial class AboutDialog : IDisposable
    {
        public AboutDialog()
        {
            InitializeComponent();
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            this.productLbl.Content = ApplicationInformation.ApplicationName;
            this.versionLbl.Content = ApplicationInformation.Version;
            this.copyrightLbl.Content = ApplicationInformation.Copyright;
        }

        /// <summary>
        /// DragMove is called only while the left button is down, since it throws otherwise.
        /// </summary>
        private void Window_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        #region IDisposable Members

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        void IDisposable.Dispose()
        {
            Close();
        }

        #endregion
    }

    static class ApplicationInformation
    {
        public static readonly string Version;
        public static readonly string ApplicationName;
        public static readonly string Copyright;

        static ApplicationInformation()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            var textOfVersion = assembly.GetName().Version.ToString();
            // An empty version text is replaced with a single space.
            Version = (string.IsNullOrEmpty(textOfVersion)) ? " " : textOfVersion;

            object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            // A missing attribute yields String.Empty; otherwise the first attribute found is
            // used.
            ApplicationName = (attributes.Length == 0) ? String.Empty : ((AssemblyProductAttribute)attributes[0]).Product;

            attributes = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            Copyright = (attributes.Length == 0) ? String.Empty : ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
        }
    }
}
