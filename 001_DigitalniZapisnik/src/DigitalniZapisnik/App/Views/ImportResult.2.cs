using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DigitalniZapisnik.App.DataModel;

namespace DigitalniZapisnik.App.Views
{
    public enum ImportResult
    {
        None,
        Started,
        Success,
        GameLocked,
        NoData,
        InvalidCode,
        UserCancelled,
        Error
    }
}
