/*
 * Modal dialog that asks for a URL, accepts it only if the trimmed text has at least 10
 * characters, exposes it through UrlIngresada and reports accept or cancel through DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace L2_Launcher.FreeTrial
{
    public partial class TrialWindow : Window
    {
        /// <summary>
        /// Stays null unless activation passed the length check.
        /// </summary>
        public string UrlIngresada { get; private set; }

        public TrialWindow()
        {
            InitializeComponent();
            txtUrl.Focus();
            txtUrl.SelectAll();
        }

        private void BtnActivar_Click(object sender, RoutedEventArgs e)
        {
            var url = txtUrl.Text.Trim();
            // Only length is checked, so "  abc.de  " trims to 6 characters and is rejected.
            if (string.IsNullOrEmpty(url) || url.Length < 10)
            {
                MessageBox.Show("Por favor, ingrese una URL válida.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            UrlIngresada = url;
            // The ShowDialog caller receives true and should read UrlIngresada only then.
            DialogResult = true;
            Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed, so that case is ignored.
            try { DragMove(); } catch { }
        }
    }
}
