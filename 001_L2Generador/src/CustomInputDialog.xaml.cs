/*
 * Modal prompt that shows a title, a message and an editable value, and hands the edited text back
 * through Result when the accept button is clicked. Setting DialogResult to true closes the dialog
 * as accepted. In notice mode the value is read-only and only an OK button remains.
 */
using System.Windows;
using System.Windows.Media;

namespace L2_Generador
{
    public partial class CustomInputDialog : Window
    {
        /// <summary>
        /// Stays null unless the accept button was clicked, so callers should check the dialog's
        /// result first.
        /// </summary>
        public string Result { get; private set; }

        // Con aviso = true el valor solo se muestra y queda un único botón OK.
        public CustomInputDialog(string titulo, string mensaje, string valor, bool aviso = false)
        {
            InitializeComponent();
            Title = titulo;
            lblTitulo.Text = titulo;
            lblMensaje.Text = mensaje;
            txtValor.Text = valor;

            if (aviso)
            {
                txtValor.IsReadOnly = true;
                txtValor.Background = Brushes.Transparent;
                btnCancelar.Visibility = Visibility.Collapsed;
                btnAceptar.Content = "OK";
            }
            else
            {
                // Focusing and selecting the preset value lets typing replace it at once.
                txtValor.Focus();
                txtValor.SelectAll();
            }
        }

        private void BtnAceptar_Click(object sender, RoutedEventArgs e)
        {
            Result = txtValor.Text;
            DialogResult = true;
        }
    }
}
