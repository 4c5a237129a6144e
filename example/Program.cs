/*
 * Builds an in-memory SQLite database and turns each command-line argument into a Note, due seven
 * days out and created by the system user. It saves the notes through a repository, soft-deletes
 * the first one, and then prints how many remain and each remaining note as JSON. The global
 * filter is set only after the delete, so the count and the listing leave out the deleted note.
 */
using Evvevo.AspNetCore.Data.Identity.EntityFrameworkCore;
using Evvevo.Data.EntityFrameworkCore;
using Evvevo.Data.EntityFrameworkCore.Relational;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

// An in-memory SQLite database lives only while its connection stays open, so the connection is
// opened here and handed to the context.
using var connection = new SqliteConnection("Data Source=:memory:");
connection.Open();
using var context = new NoteContext(connection);
context.Database.EnsureCreated();
var repository = new NoteRepository(context);

var notes = args.Select(text => new Note
{
    Id = Guid.NewGuid(),
    Text = text,
    Due = DateTime.UtcNow.AddDays(7),
    CreatedById = Defaults.SystemUserId,
    Details = new NoteDetails { Length = text.Length },
}).ToList();
await repository.AddRangeAsync(notes);
await repository.SaveChangesAsync();

// With no arguments the list is empty, and notes[0] would throw.
if (notes.Count > 0)
{
    await repository.SetStatusAsDeletedAsync(notes[0].Id);
}

repository.SetGlobalFilter(repository.NonDeletedItemsFilter);
Console.WriteLine($"{await repository.CountAsync()} left");
foreach (var note in repository.AsQueryable())
{
    Console.WriteLine(JsonConvert.SerializeObject(note));
}

public class NoteDetails
{
    public int Length { get; set; }
}

public class Note : AuditableEntity
{
    public string? Text { get; set; }
    public DateTime Due { get; set; }
    public NoteDetails Details { get; set; } = new();
}

public class NoteContext(SqliteConnection connection) : DbContext
{
    public DbSet<Note> Notes => Set<Note>();

    protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseSqlite(connection);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Stores Details as JSON in a TEXT column instead of as a separate table.
        modelBuilder.Entity<Note>().Property(x => x.Details).HasJsonConversion("TEXT");
        // DateTime values such as Due come back with Kind set to Utc when read.
        modelBuilder.ApplyUtcDateTimeConverter();
    }
}

public class NoteRepository(DbContext context) : Repository<Note, Guid>(context);
