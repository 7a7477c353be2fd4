/*
 * Represents one player on a match roster with name, number, role flags and penalty counters, and
 * derives print and status text from them. Setters raise change events for the computed properties
 * that read them; for example, Ime and Prezime raise PrezimeIme and BrojIme. The printed penalty
 * codes come from the shared event list reached through GetAllDogadjaji, which the owner supplies.
 * After that list changes, NotifyKazneDogadjajiChanged or NotifyKazneChanged has to be called,
 * because no setter here announces KazneZaStampu.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace DigitalniZapisnik.App.ViewModels
{
    public class IgracViewModel : BaseViewModel
    {
        /// <summary>
        /// Defaults to an empty sequence, so KazneZaStampu yields three empty strings until a real
        /// source is assigned.
        /// </summary>
        public Func<IEnumerable<DogadjajViewModel>> GetAllDogadjaji { get; set; } =
            () => Enumerable.Empty<DogadjajViewModel>();

        public int UtakmicaIgracId
        {
            get => _utakmicaIgracId;
            set => SetProperty(ref _utakmicaIgracId, value);
        }

        public int Broj
        {
            get => _broj;
            set { if (SetProperty(ref _broj, value)) OnPropertyChanged(nameof(BrojIme)); }
        }

        public string Ime
        {
            get => _ime;
            set
            {
                if (SetProperty(ref _ime, value))
                {
                    OnPropertyChanged(nameof(PrezimeIme));
                    OnPropertyChanged(nameof(BrojIme));
                }
            }
        }

        public string Prezime
        {
            get => _prezime;
            set
            {
                if (SetProperty(ref _prezime, value))
                {
                    OnPropertyChanged(nameof(PrezimeIme));
                    OnPropertyChanged(nameof(BrojIme));
                }
            }
        }


        public bool Kapiten
        {
            get => _kapiten;
            set => SetProperty(ref _kapiten, value);
        }

        public bool Golman
        {
            get => _golman;
            set => SetProperty(ref _golman, value);
        }

        public int Golovi
        {
            get => _golovi;
            set => SetProperty(ref _golovi, value);
        }

        /// <summary>
        /// Both counters feed UkupnoIskljucenja, so a change to either one re-announces that sum
        /// and IsVanIgre.
        /// </summary>
        public int Iskljucenja
        {
            get => _iskljucenja;
            set
            {
                if (SetProperty(ref _iskljucenja, value))
                {
                    OnPropertyChanged(nameof(UkupnoIskljucenja));
                    OnPropertyChanged(nameof(IsVanIgre));
                }
            }
        }

        public int PrekrsajPenal
        {
            get => _prekrsajPenal;
            set
            {
                if (SetProperty(ref _prekrsajPenal, value))
                {
                    OnPropertyChanged(nameof(UkupnoIskljucenja));
                    OnPropertyChanged(nameof(IsVanIgre));
                }
            }
        }

        int _utakmicaIgracId;
        int _broj;
        string _ime = string.Empty;
        string _prezime = string.Empty;
        bool _kapiten;
        bool _golman;
        int _golovi;
        int _iskljucenja;
        int _prekrsajPenal;
        bool _iskljucenjeSPZ;
        bool _iskljucenjeBPZ;
        bool _isDomaci;
        bool _isBela;

        /// <summary>
        /// Setting either SPZ or BPZ takes the player out of play at once and hides the penalty
        /// count, which is why both dependent properties are re-announced.
        /// </summary>
        public bool IskljucenjeSPZ
        {
            get => _iskljucenjeSPZ;
            set
            {
                if (SetProperty(ref _iskljucenjeSPZ, value))
                {
                    OnPropertyChanged(nameof(PrikaziBrojKazni));
                    OnPropertyChanged(nameof(IsVanIgre));
                }
            }
        }

        public bool IskljucenjeBPZ
        {
            get => _iskljucenjeBPZ;
            set
            {
                if (SetProperty(ref _iskljucenjeBPZ, value))
                {
                    OnPropertyChanged(nameof(PrikaziBrojKazni));
                    OnPropertyChanged(nameof(IsVanIgre));
                }
            }
        }

        // true kada je već isključen, plus ili da je SPZ ili BPZ
        public bool IsVanIgre => UkupnoIskljucenja >= 3 || IskljucenjeSPZ || IskljucenjeBPZ;

        // sakrij broj kazni ako je SPZ ili BPZ
        public bool PrikaziBrojKazni => !IskljucenjeBPZ && !IskljucenjeSPZ;

        /// <summary>
        /// Refreshes the play status and printed penalties without re-announcing the SPZ and BPZ
        /// flags; NotifyKazneDogadjajiChanged does both.
        /// </summary>
        public void NotifyKazneChanged()
        {
            OnPropertyChanged(nameof(IsVanIgre));
            OnPropertyChanged(nameof(KazneZaStampu));
        }

        /// <summary>
        /// For example, Iskljucenja 2 plus PrekrsajPenal 1 gives 3, which makes IsVanIgre true.
        /// </summary>
        public int UkupnoIskljucenja => PrekrsajPenal + Iskljucenja;

        // pozovi ovo posle refresh-a događaja
        public void NotifyKazneDogadjajiChanged()
        {
            // These are raised even though the fields did not change, so bindings reread them
            // together with the derived values.
            OnPropertyChanged(nameof(IskljucenjeSPZ));
            OnPropertyChanged(nameof(IskljucenjeBPZ));
            OnPropertyChanged(nameof(IsVanIgre));
            OnPropertyChanged(nameof(KazneZaStampu));
        }

        public bool IsDomaci
        {
            get => _isDomaci;
            set { if (SetProperty(ref _isDomaci, value)) OnPropertyChanged(nameof(BojaKapice)); }
        }
        public bool IsBela
        {
            get => _isBela;
            set { if (SetProperty(ref _isBela, value)) OnPropertyChanged(nameof(BojaKapice)); }
        }

        /// <summary>
        /// Looks up both images in the application resources on every read. For the home side,
        /// IsBela picks the white image; for the away side the mapping is inverted, so IsBela true
        /// shows the blue one.
        /// </summary>
        public BitmapImage BojaKapice
        {
            get
            {
                var bela = (BitmapImage)Application.Current.FindResource("KapicaBela");
                var plava = (BitmapImage)Application.Current.FindResource("KapicaPlava");

                if (IsDomaci)
                {
                    return _isBela ? bela : plava;
                }
                else
                {
                    return _isBela ? plava : bela;
                }
            }
        }

        /// <summary>
        /// Prezime is uppercased and the result trimmed, so an empty surname leaves just Ime with
        /// no leading space.
        /// </summary>
        public string PrezimeIme => (Prezime.ToUpper() + " " + Ime).Trim();
        /// <summary>
        /// Right-aligns the number in two characters, e.g. Broj 7, Prezime "ab", Ime "Cd" gives " 7
        /// AB Cd".
        /// </summary>
        public string BrojIme => $"{Broj,2}  {PrezimeIme}";

        public string[] KazneZaStampu
        {
            get
            {
                // Keeps this player's non-canceled penalty events, meaning PP or a code starting
                // with I. It orders them by period, then larger VremeSekundi first, then creation
                // time, and takes the first three type codes. Events whose UtakmicaIgracId is null
                // never match.
                var kazne = GetAllDogadjaji()
                    .Where(d => d.UtakmicaIgracId == UtakmicaIgracId)
                    .Where(d => !d.IsCanceled)
                    .Where(IsKaznaDogadjaj)
                    .OrderBy(d => d.Period)
                    .ThenByDescending(d => d.VremeSekundi)
                    .ThenBy(d => d.CreatedAt)
                    .Take(3)
                    .Select(d => d.TipDogadjajaId)
                    .ToList();

                // Pads the list to exactly three entries for the print slots, so a single PP event
                // gives ["PP", "", ""].
                while (kazne.Count < 3)
                    kazne.Add("");

                return kazne.ToArray();
            }
        }

        private static bool IsKaznaDogadjaj(DogadjajViewModel d) =>
            d.TipDogadjajaId == "PP"
            || (d.TipDogadjajaId?.StartsWith("I") ?? false);
    }
}
