using Microsoft.EntityFrameworkCore;
using Shared.Contracts;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json;
using System.Net.Http.Json;
using DigitalniZapisnik.App.Services;
using DigitalniZapisnik.App.Model;

namespace DigitalniZapisnik.App.Views;

public enum ImportResult
{
    Started,        // import pokrenut (UI se zatvara odmah)
    Success,        // separate window kasnije
    NoData,         // separate window kasnije
    InvalidCode,    // ovde odmah
    UserCancelled,  // ovde odmah (No u MessageBox)
    GameLocked,     // separate window kasnije
    Error           // separate window kasnije
}

public partial class ImportGame : Window
{
    private readonly ApiClientService _api;

    public event EventHandler<ImportFinishedEventArgs>? ImportFinished;
    
    public ImportGame(ApiClientService api)
    {
        InitializeComponent();
        _api = api;
    }

    private void RaiseImportFinished(ImportResult result, string? message = null)
    {
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        ImportFinished?.Invoke(this, new ImportFinishedEventArgs(result, message))
        ));
    }

    private async Task<UtakmicaDto?> GetUtakmicaFromApiAsync(string code)
    {
        using var req = _api.CreateRequest(HttpMethod.Get, $"api/utakmica/{code}", token: null);
        using var response = await _api.SendAsync(req, 15);

        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;

        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync();
            throw new Exception($"Greška sa servera ({(int)response.StatusCode}): {err}");
        }

        return await response.Content.ReadFromJsonAsync<UtakmicaDto>();
    }

    private void BtnImportuj_Click(object? sender, RoutedEventArgs e)
    {
        var code = txtCode.Text.Trim().ToUpper();

        if (code.Length != 6)
        {
            
            MessageBox.Show("Kod utakmice mora imati tačno 6 karaktera.", "Greška",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
            RaiseImportFinished(ImportResult.InvalidCode);
            return;
        }

        var ok = Common.Dialogs.Show(
            "Svi podaci prethodne utakmice biće obrisani.\n\nDa li želite da nastavite?",
            "Upozorenje",
            MessageBoxButton.YesNo);

        if (ok != MessageBoxResult.Yes)
        {
            RaiseImportFinished(ImportResult.UserCancelled);
            return;
        }

        // 1) javi Shell-u da počinješ import
        RaiseImportFinished(ImportResult.Started);

        // 2) zatvori ekran odmah
        DialogResult = true;
        Close();

        // 3) nastavi import u pozadini
        _ = ImportAsync(code);
    }

    private void BtnOtkazi_Click(object sender, RoutedEventArgs e)
    {
        RaiseImportFinished(ImportResult.UserCancelled);
        DialogResult = false;
        Close();
    }
    private async Task InsertUtakmicaAsync(UtakmicaDto dto)
    {
        using var db = new Data.LocalDbContext();

        // --- 1) Canonical snapshot ---
        var canonicalPayload = Shared.Canonical.CanonicalBuilder.From(dto);
        var canonicalJson = Shared.Canonical.CanonicalJson.Serialize(canonicalPayload);

        var bytes = System.Text.Encoding.UTF8.GetBytes(canonicalJson);
        var hashBytes = System.Security.Cryptography.SHA256.HashData(bytes);
        var canonicalSha256 = Convert.ToBase64String(hashBytes);

        // --- 2) Upsert MatchSnapshot (1 per match) ---
        db.MatchSnapshot.RemoveRange(db.MatchSnapshot);
        db.MatchSnapshot.Add(new MatchSnapshot
        {
            UtakmicaId = dto.Id,
            MatchToken = dto.MatchToken,
            Signature = dto.Signature,
            IssuedAtUtc = DateTime.SpecifyKind(dto.IssuedAtUtc, DateTimeKind.Utc),
            KeyId = dto.KeyId,

            SavedAtUtc = DateTime.UtcNow,
            CanonicalJson = canonicalJson,
            CanonicalSha256 = canonicalSha256
        });

        // --- 3) Create Utakmica ---
        var utakmica = new Utakmica
        {
            Id = dto.Id,
            RedniBroj = dto.RedniBroj,
            Sezona = dto.Sezona,
            Kategorija = dto.Kategorija,
            TipTakmicenja = dto.TipTakmicenja,
            Kolo = dto.Kolo,
            Datum = dto.Datum,
            Mesto = dto.Mesto,

            DomacinKlubId = dto.DomacinKlub.Id,
            DomacinKlubNaziv = dto.DomacinKlub.Naziv,

            GostKlubId = dto.GostKlub.Id,
            GostKlubNaziv = dto.GostKlub.Naziv,

            Igraci = dto.Igraci.Select(i => new UtakmicaIgrac
            {
                Id = i.Id,
                UtakmicaKlubId = i.UtakmicaKlubId,
                Broj = i.Broj,
                Ime = i.Ime,
                Prezime = i.Prezime,
                Kapiten = i.Kapiten,
                Golman = i.Golman
            }).ToList(),

            SluzbenaLica = dto.SluzbenaLica.Select(s => new UtakmicaSluzbenoLice
            {
                Id = s.Id,
                UtakmicaKlubId = s.UtakmicaKlubId,
                Ime = s.Ime,
                Prezime = s.Prezime,
                Funkcija = s.Funkcija,
                FunkcijaId = s.FunkcijaId
            }).ToList()
        };
        db.Utakmice.Add(utakmica);

        await db.SaveChangesAsync();
    }

    private async Task ImportAsync(string code)
    {
        try
        {
            var dto = await GetUtakmicaFromApiAsync(code);

            if (dto == null)
            {
                RaiseImportFinished(ImportResult.NoData, "Nema podataka za ovaj kod.");
                return;
            }

            if (dto.LockStatus > 0)
            {
                RaiseImportFinished(ImportResult.GameLocked,
                    "Utakmica je završena i podaci su već ranije snimmljeni na server.\n\nZABRANJEN IMPORT\n\nKontaktirajte administratora!");
                return;
            }

            await Data.DatabaseHelper.ResetDatabaseAsync();
            await InsertUtakmicaAsync(dto);

            RaiseImportFinished(ImportResult.Success);
        }
        catch (Exception ex)
        {
            
            RaiseImportFinished(ImportResult.Error, ex.Message);
        }
    }
}
