/*
 * Holds the header data and running state of one match: clubs, place, date, season, round, goals
 * per side, finish flags and two timeout slots per team. Within this class, timeout arrays are
 * replaced rather than changed in place, so each change passes through a setter and raises a
 * notification. The AktivirajTimeout methods fill the next free slot, and SetTimeoutsByCount
 * rebuilds both arrays from counts.
 */
namespace DigitalniZapisnik.App.ViewModels
{
    public class UtakmicaViewModel : BaseViewModel
    {
        private string _mesto = string.Empty;
        private string _klubDomaci = string.Empty;
        private string _klubGosti = string.Empty;
        private string _sezona = string.Empty;
        private string _kategorija = string.Empty;
        private string _tipTakmicenja = string.Empty;
        private DateTime? _datum;

        private int _id;
        private int _kolo;
        private int _goloviGosti;
        private int _goloviDomaci;
        /// <summary>
        /// Two slots per team; true marks an activated timeout.
        /// </summary>
        private bool[] _timeoutDomaci = new bool[2];
        private bool[] _timeoutGosti = new bool[2];
        private int _redniBroj;
        private bool _isFinished;
        private bool _isFinishedSynced;

        public bool IsFinished { get => _isFinished; set => SetProperty(ref _isFinished, value); }
        public bool IsFinishedSynced { get => _isFinishedSynced; set => SetProperty(ref _isFinishedSynced, value); }

        public int RedniBroj { get => _redniBroj; set => SetProperty(ref _redniBroj, value); }
        public string Sezona { get => _sezona; set => SetProperty(ref _sezona, value); }
        public string Kategorija { get => _kategorija; set => SetProperty(ref _kategorija, value); }
        public string TipTakmicenja { get => _tipTakmicenja; set => SetProperty(ref _tipTakmicenja, value); }

        public bool[] TimeoutDomaci
        {
            get => _timeoutDomaci;
            // A null array becomes two unset slots. Unlike SetProperty, the event is raised on
            // every assignment, even when the same array is assigned again.
            set { _timeoutDomaci = value ?? new bool[2]; OnPropertyChanged(nameof(TimeoutDomaci)); }
        }

        public bool[] TimeoutGosti
        {
            get => _timeoutGosti;
            set { _timeoutGosti = value ?? new bool[2]; OnPropertyChanged(nameof(TimeoutGosti)); }
        }

        public int Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        public int Kolo
        {
            get => _kolo;
            set => SetProperty(ref _kolo, value);
        }

        public DateTime? Datum
        {
            get => _datum;
            set => SetProperty(ref _datum, value);
        }

        public string Mesto
        {
            get => _mesto;
            set => SetProperty(ref _mesto, value);
        }

        public string KlubDomaci
        {
            get => _klubDomaci;
            set => SetProperty(ref _klubDomaci, value);
        }

        public string KlubGosti
        {
            get => _klubGosti;
            set => SetProperty(ref _klubGosti, value);
        }

        public int GoloviGosti
        {
            get => _goloviGosti;
            set => SetProperty(ref _goloviGosti, value);
        }

        public int GoloviDomaci
        {
            get => _goloviDomaci;
            set => SetProperty(ref _goloviDomaci, value);
        }

        public void AktivirajTimeoutDomaci()
        {
            // Works on a copy and assigns it back, because mutating the existing array would raise
            // no change. If every slot is already true, nothing is assigned and no event fires.
            var arr = TimeoutDomaci.ToArray();
            for (int i = 0; i < arr.Length; i++)
            {
                if (!arr[i])
                {
                    arr[i] = true;
                    TimeoutDomaci = arr;
                    break;
                }
            }
        }

        public void AktivirajTimeoutGosti()
        {
            // Works like the home side: copy the array, set the first false slot, and assign it
            // back.
            var arr = TimeoutGosti.ToArray();
            for (int i = 0; i < arr.Length; i++)
            {
                if (!arr[i])
                {
                    arr[i] = true;
                    TimeoutGosti = arr;
                    break;
                }
            }
        }

        public void SetTimeoutsByCount(int domaciCount, int gostiCount)
        {
            // Maps counts to filled slots: 0 or a negative count gives [false,false], 1 gives
            // [true,false], and 2 or more gives [true,true].
            TimeoutDomaci = new[] { domaciCount >= 1, domaciCount >= 2 };
            TimeoutGosti = new[] { gostiCount >= 1, gostiCount >= 2 };
        }
    }
}
