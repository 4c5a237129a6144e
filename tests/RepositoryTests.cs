/*
 * Exercises the repository's read, filter, write and delete calls against a fresh in-memory
 * database per test. Setup goes through SaveItemsAsync, and results are checked through
 * SavedItemsAsync on a second context, so only rows actually written are seen.
 */
using Xunit;

namespace Evvevo.Data.Tests
{
    public class RepositoryTests : DatabaseTest
    {
        [Fact]
        public async Task Reads_GetAnyCountAndWhere()
        {
            var items = await SaveItemsAsync("a", "b");

            // Assert.Same shows that GetAsync returns the instance already tracked, not a new
            // copy.
            Assert.Same(items[0], await Repository.GetAsync(items[0].Id));
            // An unknown key yields null rather than throwing.
            Assert.Null(await Repository.GetAsync(Guid.NewGuid()));
            Assert.True(await Repository.AnyAsync(x => x.Text == "b"));
            Assert.False(await Repository.AnyAsync(x => x.Text == "c"));
            Assert.Equal(2, await Repository.CountAsync());
            Assert.Equal(items[1].Id, Repository.Where(x => x.Text == "b").Single().Id);
        }

        [Fact]
        public async Task GlobalFilter_AppliesToGetAndToCallsWithOrWithoutAPredicate()
        {
            var items = await SaveItemsAsync("kept", "deleted");
            // Soft-deletes by hand: the tests treat a StatusId of -1 as deleted.
            items[1].StatusId = -1;
            await Repository.SaveChangesAsync();

            Repository.SetGlobalFilter(Repository.NonDeletedItemsFilter);
            Assert.Null(await Repository.GetAsync(items[1].Id));
            Assert.Same(items[0], await Repository.GetAsync(items[0].Id));
            // The filter still applies when the caller passes its own predicate: of 2 rows, 1 is
            // marked -1, so the count is 1.
            Assert.Equal(1, await Repository.CountAsync(x => true));
            Assert.False(await Repository.AnyAsync(x => x.Text == "deleted"));
            Assert.Equal(1, await Repository.CountAsync());
            Assert.Equal(1, Repository.AsQueryable().Count());
            // Filters replace each other and do not combine: no row has the text "none", so Any is
            // false.
            Repository.SetGlobalFilter(x => x.Text == "none");
            Assert.False(await Repository.AnyAsync());

            // Clearing the filter brings the soft-deleted row back, so the count returns to 2.
            Repository.SetGlobalFilter(null!);
            Assert.Equal(2, await Repository.CountAsync(x => true));
        }

        [Fact]
        public async Task Writes_AddSaveAndUpdateReplacingTheTrackedInstance()
        {
            var item = new Item { Id = Guid.NewGuid(), Text = "old" };
            await Repository.AddAsync(item);
            // Nothing has been saved yet, so the second context sees no rows.
            Assert.Empty(await SavedItemsAsync());
            Assert.Equal(1, await Repository.SaveChangesAsync());

            // The original item is still tracked, so this checks that updating with a second
            // instance of the same key succeeds.
            await Repository.UpdateAsync(new Item { Id = item.Id, Text = "new" });
            Assert.Equal(1, await Repository.SaveChangesAsync());
            Assert.Equal("new", (await SavedItemsAsync()).Single().Text);
        }

        [Fact]
        public async Task AddRangeAsync_SkipsNullItemsAndANullCollection()
        {
            // Of the five possible inputs, only the one non-null Item is staged, so exactly one
            // row is saved.
            await Repository.AddRangeAsync(null!);
            await Repository.AddRangeAsync(new[] { null!, new Item { Id = Guid.NewGuid() }, null! });
            Assert.Equal(1, await Repository.SaveChangesAsync());
        }

        [Fact]
        public async Task AddOrUpdateAsync_AddsAMissingItemThenUpdatesIt()
        {
            var id = Guid.NewGuid();
            await Repository.AddOrUpdateAsync(new Item { Id = id, Text = "first" });
            await Repository.SaveChangesAsync();
            await Repository.AddOrUpdateAsync(new Item { Id = id, Text = "second" });
            await Repository.SaveChangesAsync();

            Assert.Equal("second", (await SavedItemsAsync()).Single().Text);
        }

        [Fact]
        public async Task Deletes_RemoveRemoveRangeAndExecuteDelete()
        {
            var items = await SaveItemsAsync("a", "b", "c", "d");
            Repository.Remove(items[0]);
            // The range 1..3 covers indexes 1 and 2 (b and c); with a, three deletions are staged.
            Repository.RemoveRange(items[1..3]);
            Assert.Equal(3, await Repository.SaveChangesAsync());

            // Runs straight away without SaveChangesAsync; only d remains, so it returns 1.
            Assert.Equal(1, await Repository.ExecuteDeleteAsync(x => x.Text == "d"));
            Assert.Empty(await SavedItemsAsync());
        }

        [Fact]
        public async Task SetStatusAsDeletedAsync_MarksTheListedRowsDeleted()
        {
            var items = await SaveItemsAsync("a", "b", "c");

            // No SaveChangesAsync call follows, yet the second context already reads -1, -1 and
            // the default 0 for the third item.
            Assert.Equal(2, await Repository.SetStatusAsDeletedAsync(items.Take(2).Select(x => x.Id)));
            var saved = await SavedItemsAsync();
            Assert.Equal(new[] { -1, -1, 0 }, items.Select(item => saved.Single(x => x.Id == item.Id).StatusId));

            Repository.SetGlobalFilter(Repository.NonDeletedItemsFilter);
            // With the two soft-deleted rows filtered out, one is left.
            Assert.Equal(1, await Repository.CountAsync(x => true));
            // An empty id list changes nothing and returns 0.
            Assert.Equal(0, await Repository.SetStatusAsDeletedAsync(Array.Empty<Guid>()));
        }
    }
}
