/*
 * Edits a player's first and last name. The header shows the current name and cap number, and both
 * text boxes start with the current values. Saving by button or by Enter succeeds only when both
 * trimmed names are non-empty, after which the caller reads NovoIme and NovoPrezime. Every other
 * exit (X, Odustani, Esc) closes with DialogResult false and leaves both properties empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DigitalniZapisnik.App.Views
{
    public partial class EditIgracWindow : Window
    {
        public string NovoIme { get; private set; } = "";
        public string NovoPrezime { get; private set; } = "";

        public EditIgracWindow(string ime, string prezime, int broj)
        {
            InitializeComponent();
            // The header shows the surname upper-cased before the first name; with a null surname
            // and first name "ana", the text " ana" is trimmed to "ana".
            DataContext = new EditIgracHeaderVm
            {
                PrezimeIme = $"{(prezime ?? "").ToUpper()} {ime}".Trim(),
                BrojTekst = $"Kapica broj: {broj}"
            };

            txtIme.Text = ime ?? "";
            txtPrezime.Text = prezime ?? "";

            // The surname is selected and focused, so typing replaces it right away.
            txtPrezime.SelectAll();
            txtPrezime.Focus();
        }

        private void Sacuvaj_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateAndSet()) return;
            DialogResult = true;
            Close();
        }

        private void Odustani_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Esc = Odustani
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
                e.Handled = true;
                return;
            }

            // Enter = Snimi
            if (e.Key == Key.Enter)
            {
                // On invalid input the window stays open, but the key is still marked handled.
                if (ValidateAndSet())
                {
                    DialogResult = true;
                    Close();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Trims both fields and stores them only when neither is empty or whitespace, so the
        /// properties never hold untrimmed or partial input.
        /// </summary>
        private bool ValidateAndSet()
        {
            var ime = (txtIme.Text ?? "").Trim();
            var prezime = (txtPrezime.Text ?? "").Trim();

            if (string.IsNullOrWhiteSpace(ime) || string.IsNullOrWhiteSpace(prezime))
            {
                MessageBox.Show("Ime i prezime ne smeju biti prazni.", "Greška",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            NovoIme = ime;
            NovoPrezime = prezime;
            return true;
        }
        private class EditIgracHeaderVm
        {
            public string PrezimeIme { get; set; } = "";
            public string BrojTekst { get; set; } = "";
        }
    }
}
