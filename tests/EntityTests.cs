/*
 * Checks entity-level behaviour against a fresh in-memory database: JSON serialization of audit
 * fields, UTC stamping of DateTime values on read, the JSON-converted Details column, and storing
 * the system user id. Each test writes through Repository and reads back through SavedItemsAsync,
 * which uses a second context so that tracked objects do not hide what was stored.
 */
using Evvevo.AspNetCore.Data.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Xunit;

namespace Evvevo.Data.Tests
{
    public class EntityTests : DatabaseTest
    {
        [Fact]
        public void AuditableEntity_SerializesOnlyTheAuditFieldsThatAreSet()
        {
            // Only two of the six audit fields are set, so both Newtonsoft and System.Text.Json
            // must leave out the other four.
            var item = new Item { CreatedOnUtc = DateTime.UtcNow, CreatedById = "user-1" };

            foreach (var json in new[] { JsonConvert.SerializeObject(item), System.Text.Json.JsonSerializer.Serialize(item) })
            {
                Assert.Contains("\"CreatedOnUtc\":", json);
                Assert.Contains("\"CreatedById\":\"user-1\"", json);
                foreach (var unset in new[] { "CreatedByName", "ModifiedOnUtc", "ModifiedByName", "ModifiedById" })
                {
                    Assert.DoesNotContain(unset, json);
                }
            }
        }

        [Fact]
        public async Task UtcConverter_StampsUtcOnReadUnlessThePropertyOptsOut()
        {
            // This constructor gives Kind Unspecified, so any Utc kind seen after the read comes
            // from the converter and not from the input.
            var at = new DateTime(2026, 1, 2, 3, 4, 5);
            await Repository.AddAsync(new Item { Id = Guid.NewGuid(), Due = at, DoneOn = at, LocalByAttribute = at, LocalByFluent = at });
            await Repository.SaveChangesAsync();

            var saved = (await SavedItemsAsync()).Single();
            Assert.Equal(at, saved.Due);
            Assert.Equal(DateTimeKind.Utc, saved.Due.Kind);
            Assert.Equal(DateTimeKind.Utc, saved.DoneOn!.Value.Kind);
            // [IsUtc(false)] wins over the fluent IsUtc(true) that the context also sets.
            Assert.Equal(DateTimeKind.Unspecified, saved.LocalByAttribute.Kind);
            // LocalByFluent opts out only through the fluent IsUtc(false) call in TestContext.
            Assert.Equal(DateTimeKind.Unspecified, saved.LocalByFluent.Kind);
        }

        [Fact]
        public async Task JsonConversion_StoresReadsSavesInnerChangesAndReadsJsonNullAsEmpty()
        {
            var item = new Item { Id = Guid.NewGuid(), Details = new Details { Name = "first", Tags = { "x" } } };
            await Repository.AddAsync(item);
            await Repository.SaveChangesAsync();

            // Reads the raw column text; EF Core's SqlQuery for a scalar type needs the column to
            // be named Value.
            var stored = await Context.Database.SqlQuery<string>($"SELECT Details AS Value FROM Items").SingleAsync();
            // The stored JSON is expected in camelCase with a space after the colon.
            Assert.Contains("\"name\": \"first\"", stored);
            Assert.Equal(new[] { "x" }, (await SavedItemsAsync()).Single().Details.Tags);

            item.Details.Name = "second";
            // Only a property inside Details changes, not the object itself, and the test still
            // expects one modified row.
            Assert.Equal(1, await Repository.SaveChangesAsync());
            Assert.Equal("second", (await SavedItemsAsync()).Single().Details.Name);

            // The interpolated value becomes a string parameter, so the column holds the JSON text
            // null rather than SQL NULL.
            await Context.Database.ExecuteSqlAsync($"UPDATE Items SET Details = {"null"}");
            var details = (await SavedItemsAsync()).Single().Details;
            // JSON null is expected to read back as an empty Details, not as null.
            Assert.NotNull(details);
            Assert.Null(details.Name);
        }

        [Fact]
        public async Task SystemUserId_FitsAndIsStoredAsCreatorAndModifier()
        {
            var property = Context.Model.FindEntityType(typeof(Item))!.FindProperty(nameof(Item.CreatedById))!;
            // If no max length were configured, GetMaxLength would return null, and the comparison
            // would be false.
            Assert.True(Defaults.SystemUserId.Length <= property.GetMaxLength());

            await Repository.AddAsync(new Item { Id = Guid.NewGuid(), CreatedById = Defaults.SystemUserId, ModifiedById = Defaults.SystemUserId });
            await Repository.SaveChangesAsync();

            var saved = (await SavedItemsAsync()).Single();
            Assert.Equal(Defaults.SystemUserId, saved.CreatedById);
            Assert.Equal(Defaults.SystemUserId, saved.ModifiedById);
        }
    }
}
