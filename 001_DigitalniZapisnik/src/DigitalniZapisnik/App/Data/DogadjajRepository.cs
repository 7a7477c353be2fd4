/*
 * Reads and writes match events in the local database, opening a fresh LocalDbContext for each
 * call and disposing it on return. Inserts stamp the identity, flags and timestamps. Updates and
 * cancels keep the row and only change flags; DeleteAllByUtakmicaAsync is the only method that
 * removes rows physically. Changed fires after each successful insert, update or cancel so the UI
 * can reload.
 */
using DigitalniZapisnik.App.Model;
using Microsoft.EntityFrameworkCore;

namespace DigitalniZapisnik.App.Data
{
    public class DogadjajRepository
    {
        // Obaveštava UI da su lokalni podaci promenjeni.
        public event Action? Changed;

        private void RaiseChanged() => Changed?.Invoke();

        // Upis novog događaja
        public async Task InsertDogadjajAsync(Dogadjaj novi)
        {
            // Overwrites whatever the caller set: a new Guid, not canceled, not synced, created
            // now in UTC, and never updated.
            novi.Id = Guid.NewGuid();
            novi.IsCanceled = false;
            novi.IsSynced = false;
            novi.CreatedAt = DateTime.UtcNow;
            novi.UpdatedAt = null;

            using var db = new LocalDbContext();
            await db.Dogadjaji.AddAsync(novi);
            await db.SaveChangesAsync();
            RaiseChanged();
        }

        public async Task UpdateDogadjajAsync(Dogadjaj dogadjaj)
        {
            using var db = new LocalDbContext();
            // Only IsCanceled is copied from the argument; the other fields of dogadjaj are
            // ignored. An unknown Id returns without saving or raising Changed.
            var pronadjen = await db.Dogadjaji.FirstOrDefaultAsync(x => x.Id == dogadjaj.Id);
            if (pronadjen == null) return;

            pronadjen.IsCanceled = dogadjaj.IsCanceled;
            pronadjen.IsSynced = false;       // resetuj sync flag — promena treba da ide na server
            pronadjen.UpdatedAt = DateTime.UtcNow;

            await db.SaveChangesAsync();
            RaiseChanged();
        }

        // Učitavanje svih nestorniranih događaja za jednu utakmicu
        public async Task<List<Dogadjaj>> GetDogadjajiByUtakmicaAsync(int utakmicaId)
        {
            using var db = new LocalDbContext();
            // Canceled events are left out, and the list is ordered newest first by creation time.
            return await db.Dogadjaji
                .Where(d => d.UtakmicaId == utakmicaId && !d.IsCanceled)
                .OrderByDescending(d => d.CreatedAt)
                .ToListAsync();
        }

        // Poništavanje zapisa (samo je flagovan kao canceled, fizički ostaje u bazi)
        public async Task FlagAsCanceledAsync(Guid id)
        {
            using var db = new LocalDbContext();
            var item = await db.Dogadjaji.FirstOrDefaultAsync(x => x.Id == id);
            // An unknown id does nothing.
            if (item != null)
            {
                item.IsCanceled = true;
                item.IsSynced = false;       // poništavanje treba da ide na server
                item.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
                RaiseChanged();
            }
        }

        // Brisanje svih događaja jedne utakmice
        public async Task DeleteAllByUtakmicaAsync(int utakmicaId)
        {
            using var db = new LocalDbContext();
            // Canceled events are removed as well; if there are no rows, the save changes nothing.
            var events = await db.Dogadjaji.Where(x => x.UtakmicaId == utakmicaId).ToListAsync();
            db.Dogadjaji.RemoveRange(events);
            await db.SaveChangesAsync();
        }

        // JEDAN lagani count upit umesto učitavanja hiljada događaja.
        public async Task<int> GetDogadjajCountAsync()
        {
            using var db = new LocalDbContext();
            // Counts every row, including canceled ones.
            return await db.Dogadjaji.CountAsync();
        }

        public async Task<(int Count, DateTime LastChange)> GetDogadjajSummaryAsync()
        {
            using var db = new LocalDbContext();

            var count = await db.Dogadjaji.CountAsync();
            // The last change is the latest UpdatedAt, or CreatedAt for rows never updated: a row
            // created at 10:00 and updated at 10:05 beats one created at 10:03, giving 10:05. An
            // empty table yields default(DateTime).
            var last = await db.Dogadjaji
                .Select(d => d.UpdatedAt ?? d.CreatedAt)
                .OrderByDescending(dt => dt)
                .FirstOrDefaultAsync();

            return (count, last);
        }
    }
}
