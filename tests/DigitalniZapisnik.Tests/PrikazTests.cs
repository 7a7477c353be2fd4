/*
 * Tests two parts of the display: the order of events in the list, and script switching in the
 * record's text provider. Events are sorted by period ascending, then by remaining time text
 * descending, with creation time breaking ties. The text provider follows
 * LocalizationService.UseCyrillic and raises one indexer change when the script flips.
 */
using System.Globalization;
using DigitalniZapisnik.App.Localization;
using DigitalniZapisnik.App.ViewModels;
using DigitalniZapisnik.App.ViewModels.Game;

namespace DigitalniZapisnik.Tests;

public class PrikazTests
{
    [Fact]
    public void DogadjajiComparer_PeriodPaVremeOdozgoPaRedosledUnosa()
    {
        // The minute argument sets CreatedAt, the only field that tells apart the two events at
        // period 2 and time 05:00.
        DogadjajViewModel D(int period, string vreme, int minut) =>
            new() { Period = period, VremeTekst = vreme, CreatedAt = new DateTime(2027, 1, 16, 18, minut, 0) };
        var prviUnet = D(2, "05:00", 1);
        var drugiUnet = D(2, "05:00", 2);
        // drugiUnet comes before prviUnet in the input, so the expected order can only come from
        // CreatedAt and not from the input order.
        var dogadjaji = new[] { D(3, "07:59", 3), drugiUnet, D(2, "01:10", 4), prviUnet, D(1, "00:05", 5), D(2, "07:30", 6) };

        // Array.Sort is not stable, so equal keys would otherwise have no fixed order.
        Array.Sort(dogadjaji, new DogadjajiComparer());

        Assert.Equal(["1 00:05", "2 07:30", "2 05:00", "2 05:00", "2 01:10", "3 07:59"], dogadjaji.Select(d => $"{d.Period} {d.VremeTekst}"));
        Assert.Same(prviUnet, dogadjaji[2]);
        Assert.Same(drugiUnet, dogadjaji[3]);
    }

    [Fact]
    public void ZapisnikText_LatinicaIzResursa_CirilicaDokJeUkljucena()
    {
        var loc = new LocalizationService();
        loc.SetCulture(CultureInfo.GetCultureInfo("sr-Cyrl-RS"));
        var tekst = new ZapisnikTextProvider(loc);
        var promene = new List<string?>();
        tekst.PropertyChanged += (_, e) => promene.Add(e.PropertyName);

        Assert.True(loc.UseCyrillic);
        Assert.Equal("Записничар", tekst["res_Zapisnicar"]);

        loc.UseCyrillic = false;

        Assert.Equal("Zapisničar", tekst["res_Zapisnicar"]);
        // A single "Item[]" notification is the indexer change name that makes bindings re-read
        // every indexed lookup.
        Assert.Equal(["Item[]"], promene);

        // Setting a Latin culture turns Cyrillic off again.
        loc.SetCulture(CultureInfo.GetCultureInfo("sr-Latn-RS"));
        Assert.False(loc.UseCyrillic);
    }
}
