using DigitalniZapisnik.App.Model;
using DigitalniZapisnik.App.UI.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DigitalniZapisnik.App.ViewModels;
using System.Windows.Threading;

namespace DigitalniZapisnik.App.Views;

public partial class AddGameEvent : Window
{
    private readonly int _utakmicaId;
    // izbor u GUI je uvek ovaj (može se promeniti izborom iz liste)
    private int _utakmicaIgracId;

    private readonly string _klubNaziv;
    private readonly bool _isDomaciTeam;

    private int _period;
    private int _trenutnoVreme;

    public Dogadjaj? NoviDogadjaj { get; private set; }
    private List<IgracViewModel> _timIgraci = new();
    private readonly Func<int, int> _getUkupnoGreskiZaIgraca;

    public AddGameEvent(
        int utakmicaId,
        IEnumerable<IgracViewModel> timIgraci,
        int utakmicaIgracId,
        int igracBroj,
        string igracPrezimeIme,
        string klubNaziv,
        int period,
        int trenutnoVreme,
        bool isDomaciTeam,
        Func<int, int> getUkupnoGreskiZaIgraca)
    {
        InitializeComponent();
        _getUkupnoGreskiZaIgraca = getUkupnoGreskiZaIgraca;
        _utakmicaId = utakmicaId;
        _utakmicaIgracId = utakmicaIgracId; // ovo je “default izbor”
        _klubNaziv = klubNaziv;

        _period = period;
        _trenutnoVreme = trenutnoVreme;
        _timIgraci = (timIgraci ?? Enumerable.Empty<IgracViewModel>())
            .OrderBy(x => x.Broj)
            .ToList();

        DataContext = new
        {
            KlubNaziv = _klubNaziv
        };

        _isDomaciTeam = isDomaciTeam;
    }
    private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // default period/time
            PeriodTime.SetValues(_period, _trenutnoVreme);

            // bind list
            CmbIgrac.ItemsSource = _timIgraci;

            // SELECT DEFAULT = relevantni igrač (krivac)
            var selected = _timIgraci.FirstOrDefault(x => x.UtakmicaIgracId == _utakmicaIgracId);
            if (selected != null)
                CmbIgrac.SelectedItem = selected;

            PeriodTime.FocusMinutes();
        }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // ENTER → fokus na GOL
        if (e.Key == Key.Enter)
        {
            BtnGol.Focus();
            e.Handled = true;
            return;
        }

        // ESC → Odustani
        if (e.Key == Key.Escape)
        {
            Odustani_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
    }
    private void KreirajDogadjaj(string tip)
    {
        if (CmbIgrac.SelectedItem is not IgracViewModel selIgr)
        {
            MessageBox.Show("Izaberi igrača.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var (period, vreme) = PeriodTime.GetValues();

        NoviDogadjaj = new Dogadjaj
        {
            Id = Guid.NewGuid(),
            UtakmicaId = _utakmicaId,
            Team = _isDomaciTeam ? 1 : 2,
            ActorType = 1,
            ActorId = selIgr.UtakmicaIgracId,
            TipDogadjajaId = tip,
            Period = period,
            Vreme = vreme,
            IsSynced = false,
            IsCanceled = false,
            CreatedAt = DateTime.UtcNow,
        };

        DialogResult = true;
        Close();
    }

    private void Gol_Click(object sender, RoutedEventArgs e) => KreirajDogadjaj("G");
    private void PrekrsajPenal_Click(object sender, RoutedEventArgs e) => KreirajDogadjaj("PP");
    private void Iskljucenje_Click(object sender, RoutedEventArgs e) => KreirajDogadjaj("I");
    private void IskljucenjeSaPravomZamene_Click(object sender, RoutedEventArgs e) => KreirajDogadjaj("ISPZ");
    private void IskljucenjeBezPravaZamene_Click(object sender, RoutedEventArgs e) => KreirajDogadjaj("IBPZ");

    private void Odustani_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CmbIgrac_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BtnGol == null) return;

        BtnGol.Focus();
    }
}
