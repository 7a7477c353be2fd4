/*
 * Keeps one shared static instance holding the Primedbe string, which starts empty and is set
 * through the base view model's SetProperty.
 */
using DigitalniZapisnik.App.ViewModels;

namespace DigitalniZapisnik.App.Services
{
    public sealed class PrintSessionMemory : BaseViewModel
    {
        private static readonly PrintSessionMemory _instance = new PrintSessionMemory();
        public static PrintSessionMemory Instance => _instance;

        private string _primedbe = "";
        public string Primedbe
        {
            get => _primedbe;
            set => SetProperty(ref _primedbe, value);
        }
    }
}
