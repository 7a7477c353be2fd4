/*
 * Gates the application start behind a fixed sequence of checks and opens the main window only if
 * every step passes. The sequence is a 100% display scale check, Serbian Cyrillic culture and
 * localization setup, SQLite initialization, a check that the database protection component is
 * present, database preparation, and an integrity guard check. Any exception thrown during the
 * sequence is shown to the user, after which the application shuts down. On exit, the database
 * connection is closed and SQLite connection pools are cleared.
 */
using App.Logging;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Localization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;



namespace DigitalniZapisnik.App;
public partial class App : Application
{
    /// <summary>
    /// Kept as a field so the guard instance outlives the startup method.
    /// </summary>
    private IntegrityGuard? _guard;

    /// <summary>
    /// Native call that returns the system DPI, where 96 corresponds to 100% scaling.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetDpiForSystem();
    public LocalizationService Loc { get; private set; } = null!;
    /// <summary>
    /// Because the handler is async void, it returns to WPF at the first await, and the window
    /// appears only after all awaited steps finish.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (!CheckDisplayScale())
        {
            Shutdown();
            return;
        }

        // 🔹 Lokalizacija
        try
        {

            var serbianCulture = CultureInfo.GetCultureInfo("sr-Cyrl-RS");

            // Setting both the current thread and the defaults means new threads also format and
            // localize as sr-Cyrl-RS.
            Thread.CurrentThread.CurrentCulture = serbianCulture;
            Thread.CurrentThread.CurrentUICulture = serbianCulture;

            CultureInfo.DefaultThreadCurrentCulture = serbianCulture;
            CultureInfo.DefaultThreadCurrentUICulture = serbianCulture;

            Loc = new LocalizationService();
            Loc.SetCulture(serbianCulture);

            var ztp = new ZapisnikTextProvider(Loc);

            // Registered as application resources so markup can resolve them by these keys.
            Resources["Loc"] = Loc;
            Resources["ZapisnikText"] = ztp;

            // 🔥 1. Inicijalizacija SQLite (OBAVEZNO PRVI)
            SqliteBootstrap.InitializeSqlite();

            // 🔥 2. Provera zaštite lokalne baze
            var cipherVersion = await SqliteBootstrap.GetCipherVersionAsync();
            // A null cipher version means the protection component is missing, so startup stops
            // before the database is touched.
            if (cipherVersion == null)
            {
                MessageBox.Show(
        SqliteBootstrap.DatabaseIntegrityMessage,
        "Startup",
        MessageBoxButton.OK,
        MessageBoxImage.Error
    );
                Shutdown();
                return;
            }

            // 🔥 3. Inicijalizacija baze
            var dbWarning = await DatabaseHelper.EnsureDatabaseExistsAsync();

            // 🔥 4. UI upozorenje ako je DB pokvarena
            if (dbWarning != null)
            {
                MessageBox.Show(
                    dbWarning,
                    "Lokalna baza",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }

            // 🔥 5. Integrity guard (NE diraj logiku)
            _guard = new IntegrityGuard();

            // The guard check is cancelled after 20 seconds, and the token source is disposed when
            // the method ends.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var permissionGranted = await _guard.CheckAsync(cts.Token);

            // When the check returns false, no main window is created here.
            if (!permissionGranted)
                return;

            var main = new MainWindow();
            // Assigned before Show so WPF treats this window as the application's main window.
            MainWindow = main;
            main.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Greška pri pokretanju aplikacije:\n" + ex.Message, "Startup", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // A fresh context exposes the underlying connection so it can be closed if it is open.
            using var db = new LocalDbContext();
            var conn = db.Database.GetDbConnection();

            if (conn.State != System.Data.ConnectionState.Closed)
                conn.Close();

            // Clearing the pools releases pooled SQLite connections that would otherwise keep the
            // database file open.
            SqliteConnection.ClearAllPools();
        }
        catch (Exception)
        {
        }

        // Errors during cleanup are ignored so the base exit handling always runs.
        base.OnExit(e);
    }

    /// <summary>
    /// Proverava da li je Windows Ekran/Display Scale podešen na 100%
    /// Ako nije, ispisuje poruku i vraća false.
    /// </summary>
    private bool CheckDisplayScale()
    {
        int dpi = GetDpiForSystem();

        // Converts DPI to a percentage: 96 gives 100, 120 gives 125, and 144 gives 150.
        int scalePercent = (int)Math.Round(dpi * 100.0 / 96.0);

        if (scalePercent != 100)
        {
            MessageBox.Show(
                $"Windows prikaz (Display Scale) je trenutno podešen na {scalePercent}%.\n\n" +
                "Za pravilan rad aplikacije potrebno je da bude 100%.\n\n" +
                "Kako da promenite:\n" +
                "1. Desni klik na Desktop\n" +
                "2. Display settings\n" +
                "3. Scale = 100%\n\n" +
                "Nakon toga ponovo pokrenite aplikaciju.",
                "Podešavanje ekrana",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );

            return false;
        }

        return true;
    }



}
