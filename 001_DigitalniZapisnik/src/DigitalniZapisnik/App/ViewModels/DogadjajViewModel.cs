/*
 * Holds one match event for display: player, club, event type code, period and game time, plus
 * derived display values such as the cap image, row color and printed type code. Setting
 * VremeTekst parses an mm:ss string into VremeSekundi. The setters of ActorType, IsDomaci and
 * IsBela also announce the derived properties that read them. Auto-properties such as IgracBroj
 * and TipDogadjajaId raise no change notification, so bindings see only the value present when
 * they read it.
 */
using System.Windows;
using System.Windows.Media;            // SolidColorBrush, Brushes
using System.Windows.Media.Imaging;
using DigitalniZapisnik.App.ViewModels;

namespace DigitalniZapisnik.App.ViewModels
{
    public class DogadjajViewModel
        : BaseViewModel
    {
        public Guid Id { get; set; }
        public int? UtakmicaIgracId { get; set; }

        public int IgracBroj { get; set; }         // 0=bez, >0 broj
        public string IgracIme { get; set; } = "";
        public string KlubNaziv { get; set; } = "";
        public string TipDogadjajaId { get; set; } = "";
        public string TipDogadjaja { get; set; } = "";
        private int _actorType;
        private DateTime _createdAt;
        private int _period;
        private int _vremeSekundi;
        private string _vremeTekst = "";

        public bool IsQuarterSeparator { get; set; }
        public int Team { get; set; }
        public int? ActorId { get; set; }
        /// <summary>
        /// Visible only for ActorType 1; any other value collapses the cap image.
        /// </summary>
        public Visibility KapicaVisibility => ActorType == 1
            ? Visibility.Visible : Visibility.Collapsed;

        public int ActorType
        {
            get => _actorType;
            // Also announces KapicaVisibility, because that property is computed from this value.
            set { if (SetProperty(ref _actorType, value)) OnPropertyChanged(nameof(KapicaVisibility)); }
        }

        public DateTime CreatedAt { get => _createdAt; set => SetProperty(ref _createdAt, value); }
        public int Period { get => _period; set => SetProperty(ref _period, value); }
        public int VremeSekundi { get => _vremeSekundi; set => SetProperty(ref _vremeSekundi, value); }
        public string VremeTekst
        {
            get => _vremeTekst;
            set
            {
                // Only a changed string is reparsed, e.g. "12:05" sets VremeSekundi to 725.
                // Setting VremeSekundi directly leaves VremeTekst untouched.
                if (SetProperty(ref _vremeTekst, value))
                    VremeSekundi = ParseMmSsToSeconds(_vremeTekst);
            }
        }
        /// <summary>
        /// A zero number yields empty text, so no player number is shown.
        /// </summary>
        public string IgracBrojTekst => IgracBroj == 0 ? "" : IgracBroj.ToString();
        /// <summary>
        /// Converts "mm:ss" to total seconds. Blank text, a missing or extra colon, non-numeric
        /// parts or seconds outside 0–59 all give 0, so "3:75" gives 0 while "10:00" gives 600.
        /// Minutes have no upper limit.
        /// </summary>
        private static int ParseMmSsToSeconds(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;

            var parts = s.Trim().Split(':');
            if (parts.Length != 2) return 0;
            if (!int.TryParse(parts[0], out int mm)) return 0;
            if (!int.TryParse(parts[1], out int ss)) return 0;
            if (ss < 0 || ss > 59) return 0;
            return mm * 60 + ss;
        }

        private string _trenutniRezultat = "";
        public string TrenutniRezultat
        {
            get => _trenutniRezultat;
            set => SetProperty(ref _trenutniRezultat, value);
        }

        private bool _isCanceled;
        public bool IsCanceled { get => _isCanceled; set => SetProperty(ref _isCanceled, value); }
        private bool _isDomaci;
        private bool _isBela;

        public bool IsDomaci { get => _isDomaci; set { if (SetProperty(ref _isDomaci, value)) OnPropertyChanged(nameof(BojaKapice)); } }
        public bool IsBela { get => _isBela; set { if (SetProperty(ref _isBela, value)) OnPropertyChanged(nameof(BojaKapice)); } }

        /// <summary>
        /// These are shared by all instances and loaded lazily from the application resources on
        /// first use, so each image is looked up once.
        /// </summary>
        private static BitmapImage? _kapicaBela;
        private static BitmapImage? _kapicaPlava;

        private static BitmapImage KapicaBela =>
            _kapicaBela ??= (BitmapImage)Application.Current.FindResource("KapicaBela");
        private static BitmapImage KapicaPlava =>
            _kapicaPlava ??= (BitmapImage)Application.Current.FindResource("KapicaPlava");

        /// <summary>
        /// The result depends on IsBela only; IsDomaci raises a change for this property but does
        /// not alter its value.
        /// </summary>
        public BitmapImage BojaKapice => IsBela ? KapicaBela : KapicaPlava;

        /// <summary>
        /// Picks the row color by type code; any other code, including an empty one, gets white.
        /// </summary>
        public Brush BojaTipa => TipDogadjajaId switch
        {
            "G" => Brushes.LightGreen,
            "P" => Brushes.Yellow,
            "E" => Brushes.OrangeRed,
            _ => Brushes.White
        };

        public string TipDogadjajaStampa
        {
            get
            {
                if (string.IsNullOrEmpty(TipDogadjajaId))
                    return "";

                if (TipDogadjajaId.StartsWith("I", StringComparison.OrdinalIgnoreCase))
                    return TipDogadjajaId[0].ToString().ToUpper();

                return TipDogadjajaId; // "G", "P", "E", "S" ili nešto drugo
            }
        }

        public override string ToString()
        {
            return $"{VremeTekst} | {IgracIme} ({TipDogadjajaId})";
        }
    }
}
