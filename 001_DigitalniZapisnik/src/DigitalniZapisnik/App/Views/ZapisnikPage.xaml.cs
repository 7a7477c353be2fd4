/*
 * One landscape A4 scoresheet page (1122.52 × 793.7). Its DataContext is a ZapisnikPrintContext;
 * the labels come from the "ZapisnikText" application resource.
 */
using System.Windows.Controls;

namespace DigitalniZapisnik.App.Views
{
    public partial class ZapisnikPage : UserControl
    {
        public ZapisnikPage()
        {
            InitializeComponent();
        }
    }
}
