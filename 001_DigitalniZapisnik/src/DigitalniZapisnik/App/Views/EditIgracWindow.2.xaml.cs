using System.Windows;
using System.Windows.Input;

namespace DigitalniZapisnik.App.Views;

public partial class EditIgracWindow : Window
{
    public string NovoIme { get; private set; } = "";
    public string NovoPrezime { get; private set; } = "";

    public EditIgracWindow(string ime, string prezime, int broj)
    {
        InitializeComponent();

        DataContext = new EditIgracHeaderVm
        {
            PrezimeIme = $"{prezime?.ToUpper()} {ime}".Trim(),
            BrojTekst = $"Kapica broj: {broj}"
        };

        txtIme.Text = ime ?? "";
        txtPrezime.Text = prezime ?? "";

        txtPrezime.SelectAll();
        txtPrezime.Focus();
    }

    private void Sacuvaj_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateAndSet())
            return;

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
        // ESC → cancel
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
            return;
        }

        // Ctrl+S → save
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (ValidateAndSet())
            {
                DialogResult = true;
                Close();
            }
            e.Handled = true;
        }
    }

    private bool ValidateAndSet()
    {
        var ime = (txtIme.Text ?? "").Trim();
        var prezime = (txtPrezime.Text ?? "").Trim();

        if (string.IsNullOrWhiteSpace(ime) || string.IsNullOrWhiteSpace(prezime))
        {
            MessageBox.Show(
                "Ime i prezime ne smeju biti prazni.",
                "Greška",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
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
