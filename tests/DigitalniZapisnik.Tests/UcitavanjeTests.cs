/*
 * Loads an imported match into the view models through UcitanaUtakmica.UcitajAsync, which takes a
 * text converter: LatinicaCirilica.UCirilicu for Cyrillic output, or s => s to keep Latin. The
 * tests check the order of players and officials, how player, official and timeout events are
 * resolved, and how cancelled events are loaded but left out of timeouts, the printed record and
 * running scores. They also check that an empty database yields a match with Id 0.
 */
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Model;
using DigitalniZapisnik.App.Printing.Context;
using DigitalniZapisnik.App.ViewModels;
using Shared.Helper;

namespace DigitalniZapisnik.Tests;

public class UcitavanjeTests : SaBazom
{
    [Fact]
    public async Task UvezenaUtakmica_SeUcitavaUModelePrikaza()
    {
        await UveziSaServeraAsync();
        await UpisiAsync(1, 1, 1103, "G", 1, 425);
        await UpisiAsync(1, 1, 1103, "I", 2, 200);
        await UpisiAsync(2, 2, 922, "ZK", 2, 60);
        // A timeout has actor type 0 and no actor; it is credited to team 2, the guests.
        await UpisiAsync(2, 0, null, LocalDbContext.TimeoutTip, 3, 120);

        var u = await UcitanaUtakmica.UcitajAsync(LatinicaCirilica.UCirilicu);

        // Home players are ordered by cap number.
        Assert.Equal([1, 2, 5, 9], u.Domaci.Select(i => i.Broj));
        Assert.All(u.Domaci, i => Assert.True(i.IsDomaci));
        Assert.Equal([1201, 1202, 1203, 1204], u.Gosti.Select(i => i.UtakmicaIgracId));
        // PrezimeIme is the surname in capitals followed by the first name, both converted to
        // Cyrillic here.
        Assert.Equal("ИЛИЋ Лука", u.Domaci[2].PrezimeIme);
        Assert.Equal([911, 912], u.DomaciSluzbenaLica.Select(s => s.UtakmicaSluzbenoLiceId));
        Assert.Equal([921, 922], u.GostiSluzbenaLica.Select(s => s.UtakmicaSluzbenoLiceId));
        Assert.Equal(["SUD", "SUD", "DES", "KON", "ZAP"], u.UtakmicaSluzbenaLica.Select(s => s.FunkcijaId));

        var gol = u.Dogadjaji.Single(d => d.TipDogadjajaId == "G");
        // 425 seconds shows as "07:05"; a home player's goal gets the home club name and IsDomaci
        // true.
        Assert.Equal((1103, 5, "ИЛИЋ Лука", "ВК Сава", "Гол", "07:05", 425, true),
            (gol.UtakmicaIgracId, gol.IgracBroj, gol.IgracIme, gol.KlubNaziv, gol.TipDogadjaja, gol.VremeTekst, gol.VremeSekundi, gol.IsDomaci));
        var karton = u.Dogadjaji.Single(d => d.TipDogadjajaId == "ZK");
        // An official's event (actor type 2, Id 922) has no player Id and number 0, and the name
        // is not capitalized.
        Assert.Equal((null, 0, "Перић Сава", "ВК Дунав", false), (karton.UtakmicaIgracId, karton.IgracBroj, karton.IgracIme, karton.KlubNaziv, karton.IsDomaci));
        Assert.Equal((0, 1), (u.TimeoutiDomaci, u.TimeoutiGosti));
        // Three penalty slots; the exclusion "I" fills the first, and the goal adds nothing.
        Assert.Equal(["I", "", ""], u.Domaci[2].KazneZaStampu);

        var utakmica = new UtakmicaViewModel();
        u.PrenesiU(utakmica);
        Assert.Equal((5101, 7, "ВК Сава", "ВК Дунав", "Београд", new DateTime(2027, 1, 16, 18, 0, 0)),
            (utakmica.Id, utakmica.Kolo, utakmica.KlubDomaci, utakmica.KlubGosti, utakmica.Mesto, utakmica.Datum!.Value));
    }

    [Fact]
    public async Task PonistenDogadjaj_SeUcitava_AliNeUlaziURezultatNiZapisnik()
    {
        await UveziSaServeraAsync();
        await UpisiAsync(1, 1, 1103, "G", 1, 400);
        await UpisiAsync(2, 1, 1202, "G", 1, 300);
        await UpisiAsync(2, 0, null, LocalDbContext.TimeoutTip, 1, 200);
        var repo = new DogadjajRepository();
        // Both team-2 events, the goal and the timeout, are cancelled.
        foreach (var d in (await UcitanaUtakmica.UcitajAsync(s => s)).Dogadjaji.Where(d => d.Team == 2))
            await repo.UpdateDogadjajAsync(new Dogadjaj { Id = d.Id, IsCanceled = true });

        var u = await UcitanaUtakmica.UcitajAsync(s => s);

        // Cancelled events are still loaded and keep their flag.
        Assert.Equal([false, true, true], u.Dogadjaji.OrderBy(d => d.CreatedAt).Select(d => d.IsCanceled));
        Assert.Equal(0, u.TimeoutiGosti);
        var strana = Assert.Single(ZapisnikPrintContext.Napravi(u, domaciBela: true, null, s => s));
        // Only the home goal reaches the printed log, so its score is 1:0.
        Assert.Equal(["1 06:40 G 1:0"], strana.Dogadjaji.Select(d => $"{d.Period} {d.Vreme} {d.Tip} {d.Rezultat}"));
        MainWindowViewModel.RekalkulisiRezultate(u.Dogadjaji);
        // After recalculation the cancelled goal carries no running score.
        Assert.Null(u.Dogadjaji.Single(d => d.TipDogadjajaId == "G" && d.Team == 2).TrenutniRezultat);
    }

    [Fact]
    public async Task PraznaBaza_DajeUtakmicuBezId()
    {
        // The database exists but holds no match.
        await DatabaseHelper.EnsureDatabaseExistsAsync();

        var u = await UcitanaUtakmica.UcitajAsync(s => s);

        Assert.Equal(0, u.Model.Id);
        Assert.Empty(u.Domaci);
        Assert.Empty(u.Dogadjaji);
    }
}
