using DigitalniZapisnik.App.Model;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DigitalniZapisnik.App.Data
{
    public class DogadjajRepository
    {
        // global signal when something changed
        public event Action? Changed;
        private void RaiseChanged() => Changed?.Invoke();

        /// <summary>
        /// Inserts a new Dogadjaj, setting Id, CreatedAt, IsCanceled=false, IsSynced=false and UpdatedAt=null.
        /// </summary>
        public async Task InsertDogadjajAsync(Dogadjaj novi)
        {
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

        /// <summary>
        /// Copies the canceled flag onto an existing event, sets UpdatedAt and flags unsynced.
        /// </summary>
        public async Task UpdateDogadjajAsync(Dogadjaj dogadjaj)
        {
            using var db = new LocalDbContext();
            var extjaj = await db.Dogadjaji
                                   .FirstOrDefaultAsync(x => x.Id == dogadjaj.Id);
            if (extjaj == null)
                return;

            extjaj.IsCanceled = dogadjaj.IsCanceled;
            extjaj.IsSynced = false;
            extjaj.UpdatedAt = DateTime.UtcNow;

            await db.SaveChangesAsync();
            RaiseChanged();
        }

        /// <summary>
        /// Retrieves all active (non-canceled) events for a given match, newest first.
        /// </summary>
        public async Task<List<Dogadjaj>> GetDogadjajiByUtakmicaAsync(int utakmicaId)
        {
            using var db = new LocalDbContext();
            return await db.Dogadjaji
                             .Where(d => d.UtakmicaId == utakmicaId && !d.IsCanceled)
                             .OrderByDescending(d => d.CreatedAt)
                             .ToListAsync();
        }

        /// <summary>
        /// Soft-delete (flag as canceled) by Guid Id.
        /// </summary>
        public async Task FlagAsCanceledAsync(Guid id)
        {
            using var db = new LocalDbContext();
            var dogadjaj = await db.Dogadjaji
                                   .FirstOrDefaultAsync(x => x.Id == id);
            if (dogadjaj != null)
            {
                dogadjaj.IsCanceled = true;
                dogadjaj.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
                RaiseChanged();
            }

        }

        public async Task DeleteAllByUtakmicaAsync(int utakmicaId)
        {
            using var db = new LocalDbContext();
            var list = await db.Dogadjaji
                                 .Where(x => x.UtakmicaId == utakmicaId)
                                 .ToListAsync();
            db.Dogadjaji.RemoveRange(list);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Ukupan broj lokalnih događaja u bazi.
        /// </summary>
        public async Task<int> GetDogadjajCountAsync()
        {
            using var db = new LocalDbContext();
            return await db.Dogadjaji.CountAsync();
        }

        /// <summary>
        /// Vraća i ukupan broj događaja i „najnoviji“ timestamp (UpdatedAt ?? CreatedAt).
        /// </summary>
        public async Task<(int Count, DateTime Latest)> GetDogadjajSummaryAsync()
        {
            using var db = new LocalDbContext();

            // total rows (identical to GetDogadjajCountAsync)
            var count = await db.Dogadjaji.CountAsync();

            // newest timestamp (first row desc)
            var latest = await db.Dogadjaji
                .Select(d => d.UpdatedAt ?? d.CreatedAt)
                .OrderByDescending(dt => dt)
                .FirstOrDefaultAsync();

            return (count, latest);
        }

    }
}
