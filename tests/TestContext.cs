/*
 * Sets up the test model and a base class that gives each test its own in-memory SQLite database.
 * Item combines every converter case the tests check: a JSON column, plain and nullable DateTime
 * values, and two DateTime values that opt out of UTC in different ways. DatabaseTest opens the
 * connection, creates the schema, and builds the repository in its constructor; it disposes the
 * context before the connection.
 */
using Evvevo.Data.EntityFrameworkCore;
using Evvevo.Data.EntityFrameworkCore.Relational;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Evvevo.Data.Tests
{
    public class Details
    {
        public string? Name { get; set; }
        public List<string> Tags { get; set; } = new();
    }

    public class Item : AuditableEntity
    {
        public string? Text { get; set; }
        public DateTime Due { get; set; }
        public DateTime? DoneOn { get; set; }
        /// <summary>
        /// Conflicts on purpose with the fluent IsUtc(true) in OnModelCreating; the tests expect
        /// this attribute to win.
        /// </summary>
        [IsUtc(false)]
        public DateTime LocalByAttribute { get; set; }
        public DateTime LocalByFluent { get; set; }
        public Details Details { get; set; } = new();
    }

    public class TestContext(SqliteConnection connection) : DbContext
    {
        public DbSet<Item> Items => Set<Item>();

        protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseSqlite(connection);

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Item>().Property(x => x.Details).HasJsonConversion("TEXT");
            modelBuilder.Entity<Item>().Property(x => x.LocalByAttribute).IsUtc(true);
            // Opts out with the fluent call only, and no attribute.
            modelBuilder.Entity<Item>().Property(x => x.LocalByFluent).IsUtc(false);
            // The tests expect Due and DoneOn, which have no IsUtc setting, to read back with Kind
            // Utc.
            modelBuilder.ApplyUtcDateTimeConverter();
        }
    }

    public class ItemRepository(DbContext context) : Repository<Item, Guid>(context);

    /// <summary>
    /// An open in-memory SQLite database with the schema created, a repository on it, and a
    /// second context on the same database for reading back what was saved.
    /// </summary>
    public abstract class DatabaseTest : IDisposable
    {
        /// <summary>
        /// This connection keeps the in-memory database alive and is shared by every context the
        /// test creates.
        /// </summary>
        private readonly SqliteConnection connection = new("Data Source=:memory:");
        protected readonly TestContext Context;
        protected readonly ItemRepository Repository;

        protected DatabaseTest()
        {
            connection.Open();
            Context = new TestContext(connection);
            // Builds the tables from the model; nothing works on the empty database without this
            // step.
            Context.Database.EnsureCreated();
            Repository = new ItemRepository(Context);
        }

        protected async Task<List<Item>> SavedItemsAsync()
        {
            // A fresh context tracks nothing, so it returns the rows as stored rather than the
            // objects the repository holds.
            using var reader = new TestContext(connection);
            return await reader.Items.ToListAsync();
        }

        protected async Task<Item[]> SaveItemsAsync(params string[] texts)
        {
            // Each item gets a new Id and keeps the default StatusId of 0.
            var items = texts.Select(text => new Item { Id = Guid.NewGuid(), Text = text }).ToArray();
            await Repository.AddRangeAsync(items);
            await Repository.SaveChangesAsync();
            return items;
        }

        public void Dispose()
        {
            // The context is disposed before the connection it uses; closing the connection also
            // drops the in-memory database.
            Context.Dispose();
            connection.Dispose();
        }
    }
}
