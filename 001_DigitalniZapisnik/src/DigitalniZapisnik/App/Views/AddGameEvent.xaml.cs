/*
 * Collects one match event for a player. The window is filled with the team's roster and with the
 * period and time passed in. The user picks a player by cap number and presses one of the event
 * buttons, and that button's type code becomes a new unsynced Dogadjaj in NoviDogadjaj with
 * DialogResult true. The caller should read NoviDogadjaj only after a true result, since on cancel
 * it stays null. The period and time given at open are only defaults: the stored values are read
 * back from the input control when a button is pressed.
 */
using DigitalniZapisnik.App.Model;
using DigitalniZapisnik.App.UI.Controls;
using DigitalniZapisnik.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DigitalniZapisnik.App.Views
{
    public partial class AddGameEvent : Window
    {
        /// <summary>
        /// Roster sorted by cap number; it becomes the combo box source on load, so this order is
        /// the dropdown order.
        /// </summary>
        private List<IgracViewModel> _timIgraci = new();
        public Dogadjaj? NoviDogadjaj { get; private set; }
        private readonly int _utakmicaId;
        /// <summary>
        /// Player preselected when the window loads; if no roster entry has this id, nothing is
        /// preselected and the user must choose.
        /// </summary>
        private int _utakmicaIgracId;
        private readonly string _klubNaziv;
        private readonly bool _isDomaciTeam;
        private int _period;
        private int _trenutnoVreme;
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
            _utakmicaIgracId = utakmicaIgracId;
            _klubNaziv = klubNaziv;
            _period = period;
            _trenutnoVreme = trenutnoVreme;

            // A null roster gives an empty list, so the dialog still opens but every event button
            // stops at the "choose a player" message.
            _timIgraci = (timIgraci ?? Enumerable.Empty<IgracViewModel>())
                .OrderBy(x => x.Broj)
                .ToList();

            // Anonymous object exposing only KlubNaziv for the header binding.
            DataContext = new
            {
                KlubNaziv = _klubNaziv
            };

            _isDomaciTeam = isDomaciTeam;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Controls are filled on load rather than in the constructor, and focus lands on the
            // minutes so the time can be typed first.
            PeriodTime.SetValues(_period, _trenutnoVreme);

            CmbIgrac.ItemsSource = _timIgraci;

            var selektovan = _timIgraci.FirstOrDefault(x => x.UtakmicaIgracId == _utakmicaIgracId);
            if (selektovan != null)
                CmbIgrac.SelectedItem = selektovan;

            PeriodTime.FocusMinutes();
        }



        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter -> GOL
            if (e.Key == Key.Enter)
            {
                // Enter only moves focus to the GOL button; it does not create an event by itself.
                BtnGol.Focus();
                e.Handled = true;
                return;
            }

            // Escape -> Odustani
            if (e.Key == Key.Escape)
            {
                Odustani_Click(this, new RoutedEventArgs()); // koristi postojeću logiku
                e.Handled = true;
                return;
            }
        }



        private void KreirajDogadjaj(string tip)
        {
            // Without a selected player no event is created and the dialog stays open.
            if (CmbIgrac.SelectedItem is not IgracViewModel selektovan)
            {
                MessageBox.Show("Izaberi igrača.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var (period, trenutnoVreme) = PeriodTime.GetValues();

            // Team is 1 for the home side and 2 for the guest, and ActorId is the player's
            // match-roster id rather than the cap number. The event starts unsynced and
            // uncancelled, with a UTC creation time.
            NoviDogadjaj = new Dogadjaj
            {
                Id = Guid.NewGuid(),
                UtakmicaId = _utakmicaId,
                Team = _isDomaciTeam ? 1 : 2,
                ActorType = 1,
                ActorId = selektovan.UtakmicaIgracId,
                TipDogadjajaId = tip,
                Period = period,
                Vreme = trenutnoVreme,
                IsSynced = false,
                IsCanceled = false,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = null
            };

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The buttons differ only in the type code they store: G, PP, I, ISPZ or IBPZ.
        /// </summary>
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
        /// <summary>
        /// Moves focus to GOL after each player pick, so the next key press goes to that button.
        /// The null check covers a selection change raised before the named button is assigned.
        /// </summary>
        private void CmbIgrac_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ako je već inicijalizovano
            if (BtnGol != null)
            {
                BtnGol.Focus();
            }
        }

    }
}
