/*
 * Builds the printed match record with ZapisnikPrintContext.Napravi from a loaded match. The first
 * test checks the header, which team prints as white, player rows, the event log with running
 * score, the per-period table and the officials. The second checks that a log longer than
 * RedovaPoStrani rows continues on a second page.
 */
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Printing.Context;
using DigitalniZapisnik.App.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace DigitalniZapisnik.Tests;

public class ZapisnikTests : SaBazom
{
    [Fact]
    public async Task Zapisnik_GoloviPoPeriodima_DnevnikSaRezultatom_EkipePoKapicama()
    {
        var kraj = new DateTime(2027, 1, 16, 19, 40, 0);
        await UveziSaServeraAsync();
        using (var db = new LocalDbContext())
            await db.Utakmice.ExecuteUpdateAsync(s => s.SetProperty(u => u.KrajUtakmice, kraj));
        await UpisiAsync(1, 1, 1103, "G", 1, 400);
        await UpisiAsync(2, 1, 1202, "G", 1, 100);
        await UpisiAsync(1, 1, 1103, "PP", 2, 300);
        await UpisiAsync(1, 1, 1104, "G", 2, 50);
        await UpisiAsync(2, 1, 1203, "G", 4, 10);
        await UpisiAsync(1, 0, null, LocalDbContext.TimeoutTip, 4, 5);
        // A period-5 goal prints with period "P". It counts in the log's running score and in
        // Penali, but not in Periodi or Ukupno.
        await UpisiAsync(1, 1, 1104, "G", 5, 0);
        var u = await UcitanaUtakmica.UcitajAsync(s => s);

        // With domaciBela false, the home team (Sava) is printed as Plava and the guests as Bela.
        var strana = Assert.Single(ZapisnikPrintContext.Napravi(u, domaciBela: false, "Bez primedbi.", s => s));

        Assert.Equal(("VK Sava – VK Dunav", "7", "16.01.2027", "18:00", "19:40"), (strana.Utakmica, strana.Kolo, strana.Datum, strana.Pocetak, strana.Kraj));
        Assert.Equal(("VK Dunav", "VK Sava"), (strana.Bela.Naziv, strana.Plava.Naziv));
        var ilic = strana.Plava.Igraci.Single(i => i.Broj == "5");
        Assert.Equal(("ILIĆ Luka", "K"), (ilic.PrezimeIme, ilic.Oznaka));
        // Four per-period goal cells; player 1103 scored once in period 1.
        Assert.Equal([1, 0, 0, 0], ilic.Golovi);
        Assert.Equal(["PP", "", ""], ilic.Prekrsaji);
        Assert.Equal("■ □", strana.Plava.Timeouti);

        // Times are seconds as mm:ss (400 gives 06:40). The foul and timeout rows have an empty
        // score, and the timeout row has an empty cap number.
        Assert.Equal(
            ["1 06:40 5 P G 1:0", "1 01:40 2 B G 1:1", "2 05:00 5 P PP ", "2 00:50 9 P G 2:1", "4 00:10 5 B G 2:2", "4 00:05  P TO ", "P 00:00 9 P G 3:2"],
            strana.Dogadjaji.Select(d => $"{d.Period} {d.Vreme} {d.Broj} {(d.Bela ? "B" : "P")} {d.Tip} {d.Rezultat}"));

        var domacin = strana.RezultatPoPeriodima[0];
        // Home goals come in periods 1, 2 and 5: Periodi [1,1,0,0], Penali 1, and Ukupno 1+1 = 2,
        // without the penalty goal.
        Assert.Equal(("VK Sava", 1, 2), (domacin.Tim, domacin.Penali, domacin.Ukupno));
        Assert.Equal([1, 1, 0, 0], domacin.Periodi);
        Assert.Equal(new[] { 1, 0, 0, 1 }, strana.RezultatPoPeriodima[1].Periodi);

        Assert.Equal(("Kostić Zoran", "Pavlović Milan", "Marković Dragan", "Lukić Vesna"), (strana.SudijaA, strana.SudijaB, strana.Delegat, strana.Kontrolor));
        Assert.Equal(new ZapisnikLiceRed("Zapisničar", "Stanić Ana"), Assert.Single(strana.SluzbenaLicaStola));
        Assert.Equal("Bez primedbi.", strana.Primedbe);
    }

    [Fact]
    public async Task DnevnikKojiNeStajeNaStranu_NastavljaSeNaSledecoj()
    {
        await UveziSaServeraAsync();
        int ukupno = ZapisnikPrintContext.RedovaPoStrani + 3;
        for (int i = 0; i < ukupno; i++)
            await UpisiAsync(1, 1, 1103, "G", 1 + i / 10, 480 - i % 10);
        var u = await UcitanaUtakmica.UcitajAsync(s => s);

        var strane = ZapisnikPrintContext.Napravi(u, domaciBela: true, null, s => s);

        Assert.Equal(["1/2", "2/2"], strane.Select(s => s.StranaTekst));
        Assert.Equal(ZapisnikPrintContext.RedovaPoStrani, strane[0].Dogadjaji.Count);
        // With 35 events the second page holds the last three rows, so the asserted 33:0 means 32
        // rows fit on the first page.
        Assert.Equal(["33:0", "34:0", "35:0"], strane[1].Dogadjaji.Select(d => d.Rezultat));
        // Every page repeats the full goal totals for the team, not just the goals listed on that
        // page.
        Assert.All(strane, s => Assert.Equal(ukupno, s.Bela.Igraci.Single(i => i.Broj == "5").Golovi.Sum()));
    }
}
