/*
 * Holds one match official with a function, a name and two card flags, and builds display strings
 * from them. Each setter re-announces the combined strings that read its value, so the name and
 * card text stay current in bindings.
 */
namespace DigitalniZapisnik.App.ViewModels
{
    public class SluzbenoLiceViewModel : BaseViewModel
    {
        public int UtakmicaSluzbenoLiceId
        {
            get => _utakmicaSluzbenoLiceId;
            set => SetProperty(ref _utakmicaSluzbenoLiceId, value);
        }

        public string FunkcijaId
        {
            get => _funkcijaId;
            set => SetProperty(ref _funkcijaId, value);
        }

        public string Funkcija
        {
            get => _funkcija;
            set { if (SetProperty(ref _funkcija, value)) OnPropertyChanged(nameof(PrezimeImeFunkcija)); }
        }

        public string Ime
        {
            get => _ime;
            set
            {
                if (SetProperty(ref _ime, value))
                {
                    OnPropertyChanged(nameof(PrezimeImeFunkcija));
                    OnPropertyChanged(nameof(PrezimeIme));
                    OnPropertyChanged(nameof(PrezimeImeSaKartonom));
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
                    OnPropertyChanged(nameof(PrezimeImeFunkcija));
                    OnPropertyChanged(nameof(PrezimeIme));
                    OnPropertyChanged(nameof(PrezimeImeSaKartonom));
                }
            }
        }


        /// <summary>
        /// Only this form uppercases Prezime, so "ab", "Cd" and function "F" give "AB Cd (F)". An
        /// empty function still leaves "()".
        /// </summary>
        public string PrezimeImeFunkcija => $"{Prezime.ToUpper()} {Ime} ({Funkcija})".Trim();
        public string PrezimeIme => (Prezime + " " + Ime).Trim();
        /// <summary>
        /// The card markers are appended directly, because KartoniZaStampu starts with its own
        /// space.
        /// </summary>
        public string PrezimeImeSaKartonom => PrezimeIme + KartoniZaStampu;

        int _utakmicaSluzbenoLiceId;
        string _funkcijaId = string.Empty;
        string _funkcija = string.Empty;
        string _ime = string.Empty;
        string _prezime = string.Empty;

        bool _zutiKarton;
        bool _crveniKarton;

        /// <summary>
        /// Lists the marker for each set card in a fixed order. Both set gives " (Ж,Ц)", only
        /// CrveniKarton gives " (Ц)", and none gives an empty string.
        /// </summary>
        public string KartoniZaStampu
        {
            get
            {
                var lista = new List<string>();

                if (ZutiKarton) lista.Add("Ж");
                if (CrveniKarton) lista.Add("Ц");

                if (lista.Count == 0)
                    return string.Empty;

                return " (" + string.Join(",", lista) + ")";
            }
        }

        public bool ZutiKarton
        {
            get => _zutiKarton;
            set
            {
                if (SetProperty(ref _zutiKarton, value))
                {
                    OnPropertyChanged(nameof(KartoniZaStampu));
                    OnPropertyChanged(nameof(PrezimeImeSaKartonom));
                }
            }
        }

        public bool CrveniKarton
        {
            get => _crveniKarton;
            set
            {
                if (SetProperty(ref _crveniKarton, value))
                {
                    OnPropertyChanged(nameof(KartoniZaStampu));
                    OnPropertyChanged(nameof(PrezimeImeSaKartonom));
                }
            }
        }
    }
}
