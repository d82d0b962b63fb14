/*
 * A window with a description and a prefilled text box. In dialog mode, OK sets DialogResult to
 * true; otherwise both buttons are hidden.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataBrowser
{
    /// <summary>
    /// 文本输入对话框
    /// </summary>
    public partial class TextInputDialog : Window
    {
        public TextInputDialog(string title = null, string description = null, string defaultInput = null, bool isDialog = true)
        {
            m_IsDialog = isDialog;

            InitializeComponent();

            // Each null argument keeps the text defined in XAML.
            if (title != null)
            {
                Title = title;
            }

            if (description != null)
            {
                Description.Text = description;
            }

            if (defaultInput != null)
            {
                Input.Text = defaultInput;
            }

            // The buttons are hidden because setting DialogResult on a window not opened with
            // ShowDialog throws InvalidOperationException, and ok_Clicked checks the same flag.
            if (!m_IsDialog)
            {
                Button_Ok.Visibility = Visibility.Collapsed;
                Button_Cancel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the window modelessly, so the caller is not blocked until it closes.
        /// </summary>
        public void ShowNotModal()
        {
            Show();
        }

        private void ok_Clicked(object sender, RoutedEventArgs args)
        {
            if (m_IsDialog)
            {
                DialogResult = true;
            }
        }

        private bool m_IsDialog;
    }
}
