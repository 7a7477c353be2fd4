/*
 * EF Core context of the local match database. Every caller makes its own instance with
 * new LocalDbContext(); it opens the file through DbConnectionFactory's connection string, which
 * carries the SQLCipher key. Tables are named like the sets. Event types are rows too, seeded
 * with every code the program writes.
 */
using App.Logging;
using DigitalniZapisnik.App.Model;
using Microsoft.EntityFrameworkCore;

namespace DigitalniZapisnik.App.Data
{
    public class LocalDbContext : DbContext
    {
        /// <summary>Šifra tajm-auta ekipe (događaj tima, bez igrača i službenog lica).</summary>
        public const string TimeoutTip = "TO";

        public DbSet<Utakmica> Utakmice { get; set; } = null!;
        public DbSet<UtakmicaIgrac> UtakmicaIgraci { get; set; } = null!;
        public DbSet<UtakmicaSluzbenoLice> UtakmicaSluzbenaLica { get; set; } = null!;
        public DbSet<Dogadjaj> Dogadjaji { get; set; } = null!;

        // Jedan red (Id 1): potpisani paket utakmice sa servera.
        public DbSet<MatchSnapshot> MatchSnapshot { get; set; } = null!;

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(DbConnectionFactory.GetConnectionString());
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Id utakmice i igrača dolazi sa servera.
            modelBuilder.Entity<Utakmica>().Property(u => u.Id).ValueGeneratedNever();
            modelBuilder.Entity<UtakmicaIgrac>().Property(i => i.Id).ValueGeneratedNever();
            modelBuilder.Entity<MatchSnapshot>().Property(s => s.Id).ValueGeneratedNever();

            modelBuilder.Entity<TipDogadjaja>().HasData(
                new TipDogadjaja { Id = "G", Naziv = "Gol" },
                new TipDogadjaja { Id = "PP", Naziv = "Prekršaj - penal" },
                new TipDogadjaja { Id = "I", Naziv = "Isključenje" },
                new TipDogadjaja { Id = "ISPZ", Naziv = "Isključenje sa pravom zamene" },
                new TipDogadjaja { Id = "IBPZ", Naziv = "Isključenje bez prava zamene" },
                new TipDogadjaja { Id = "ZK", Naziv = "Žuti karton" },
                new TipDogadjaja { Id = "CK", Naziv = "Crveni karton" },
                new TipDogadjaja { Id = TimeoutTip, Naziv = "Tajm-aut" });
        }
    }
}
