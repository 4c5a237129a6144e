/*
 * Wraps one DbSet of a given DbContext in a generic repository for entities derived from Entity.
 * Reads and set-based writes go through AsQueryable, which combines the instance's optional global
 * filter with any caller predicate, while GetAsync applies that filter in memory after a key
 * lookup. Add, update and remove calls only change the context's change tracker and reach the
 * database on SaveChangesAsync. ExecuteDeleteAsync and SetStatusAsDeletedAsync instead run one
 * statement at once. Overloads without a CancellationToken forward to the token-taking ones with
 * CancellationToken.None.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Evvevo.Data.Abstraction;
using LinqKit;


namespace Evvevo.Data.EntityFrameworkCore
{
    public abstract partial class Repository<TEntity, TKey> : IRepository<TEntity, TKey>
        where TEntity : Entity<TKey>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// The set is resolved once here, and Context and DbSet then refer to the same context, so
        /// tracked changes made by any method are saved together.
        /// </summary>
        public Repository(DbContext context)
        {
            Context = context;
            DbSet = context.Set<TEntity>();
        }

        protected DbContext Context { get; set; }
        protected internal DbSet<TEntity> DbSet;

        /// <summary>
        /// Excludes rows whose StatusId is -1, the value SetStatusAsDeletedAsync writes. It is not
        /// applied by itself; a caller can pass it to SetGlobalFilter or to a query method.
        /// </summary>
        public Expression<Func<TEntity, bool>> NonDeletedItemsFilter = x => x.StatusId != -1;
        /// <summary>
        /// Null means no filtering. Once set, it narrows every later query, count, lookup and
        /// set-based write on this instance until it is replaced.
        /// </summary>
        private Expression<Func<TEntity, bool>> GlobalFilter { get; set; }

        public void SetGlobalFilter(Expression<Func<TEntity, bool>> filter)
        {
            GlobalFilter = filter;
        }

        public IQueryable<TEntity> AsQueryable(Expression<Func<TEntity, bool>> predicate = null)
        {
            // The global filter is combined with the predicate, or applies alone when none is given.
            if (GlobalFilter != null)
            {
                predicate = predicate == null ? GlobalFilter : PredicateBuilder.And(GlobalFilter, predicate);
            }

            // With no predicate and no global filter, the whole set is returned.
            if (predicate == null)
            {
                return DbSet.AsQueryable();
            }

            return DbSet.Where(predicate);
        }
        public IQueryable<TEntity> Where(Expression<Func<TEntity, bool>> predicate)
        {
            return AsQueryable(predicate);
        }


        public virtual Task<TEntity> GetAsync(TKey key)
        {
            return GetAsync(key, CancellationToken.None);
        }
        public virtual async Task<TEntity> GetAsync(TKey key, CancellationToken cancellationToken)
        {
            return await GetAsync(new TKey[] { key }, cancellationToken);
        }
        public virtual async Task<TEntity> GetAsync(TKey[] key, CancellationToken cancellationToken)
        {
            // FindAsync returns an entity the context already tracks without querying, and
            // otherwise looks the key up in the database. The keys are boxed to object[] because
            // FindAsync takes key values of any type.
            var entity = await DbSet.FindAsync(key.Cast<object>().ToArray(), cancellationToken);

            // The global filter is checked against the one found entity with LINQ to Objects. For
            // example, with NonDeletedItemsFilter as the global filter, a row whose StatusId is -1
            // is found but null is returned, though the entity stays tracked.
            return (GlobalFilter != null && entity != null)
                ? new[] { entity }.AsQueryable().FirstOrDefault(GlobalFilter)
                : entity;
        }

        public virtual Task<bool> AnyAsync()
        {
            return AnyAsync(CancellationToken.None);
        }
        public virtual Task<bool> AnyAsync(CancellationToken cancellationToken)
        {
            return AsQueryable().AnyAsync(cancellationToken);
        }
        public virtual Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return AnyAsync(predicate, CancellationToken.None);
        }
        public virtual Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken)
        {
            return AsQueryable(predicate).AnyAsync(cancellationToken);
        }

        public virtual Task<long> CountAsync()
        {
            return CountAsync(CancellationToken.None);
        }
        public virtual Task<long> CountAsync(CancellationToken cancellationToken)
        {
            // LongCountAsync lets counts beyond int range fit the long result; the global filter
            // applies.
            return AsQueryable().LongCountAsync(cancellationToken);
        }
        public virtual Task<long> CountAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return CountAsync(predicate, CancellationToken.None);
        }
        public virtual Task<long> CountAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken)
        {
            return AsQueryable(predicate).LongCountAsync(cancellationToken);
        }


        public virtual void Remove(TEntity entity)
        {
            // This only marks the entity Deleted in the tracker, without checking the global
            // filter. The row is removed on SaveChangesAsync.
            DbSet.Remove(entity);
        }

        public virtual void RemoveRange(IEnumerable<TEntity> entities)
        {
            DbSet.RemoveRange(entities);
        }

        public virtual Task<int> ExecuteDeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return ExecuteDeleteAsync(predicate, CancellationToken.None);
        }
        public virtual Task<int> ExecuteDeleteAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken)
        {
            // Runs a DELETE immediately, bypassing the change tracker. Because it goes through
            // AsQueryable, rows hidden by the global filter are not deleted.
            return AsQueryable(predicate).ExecuteDeleteAsync(cancellationToken);
        }

        public virtual Task<int> SetStatusAsDeletedAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return SetStatusAsDeletedAsync(predicate, CancellationToken.None);
        }
        /// <summary>
        /// Sets StatusId to -1 in one set-based UPDATE, like ExecuteDeleteAsync: the global filter
        /// applies, tracked entities are not changed and no SaveChangesAsync is needed.
        /// </summary>
        public virtual Task<int> SetStatusAsDeletedAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken)
        {
            return AsQueryable(predicate).ExecuteUpdateAsync(s => s.SetProperty(x => x.StatusId, -1), cancellationToken);
        }

        public virtual Task<int> SetStatusAsDeletedAsync(TKey id)
        {
            return SetStatusAsDeletedAsync(id, CancellationToken.None);
        }
        public virtual Task<int> SetStatusAsDeletedAsync(TKey id, CancellationToken cancellationToken)
        {
            return SetStatusAsDeletedAsync(new[] { id }, cancellationToken);
        }

        public virtual Task<int> SetStatusAsDeletedAsync(IEnumerable<TKey> idList)
        {
            return SetStatusAsDeletedAsync(idList, CancellationToken.None);
        }
        public virtual Task<int> SetStatusAsDeletedAsync(IEnumerable<TKey> idList, CancellationToken cancellationToken)
        {
            // Contains over the id list is translated into a membership test in the query. An
            // empty list matches nothing, so no rows are updated and 0 is returned.
            return SetStatusAsDeletedAsync(x => idList.Contains(x.Id), cancellationToken);
        }
        public virtual Task<int> SetStatusAsDeletedAsync(IEnumerable<TEntity> entities)
        {
            return SetStatusAsDeletedAsync(entities, CancellationToken.None);
        }
        public virtual Task<int> SetStatusAsDeletedAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken)
        {
            // Only the ids of the passed entities are used; other changes on those instances are
            // not saved, and their StatusId in memory stays as it was.
            return SetStatusAsDeletedAsync(entities.Select(x => x.Id), cancellationToken);
        }


        public virtual Task AddAsync(TEntity entity)
        {
            return AddAsync(entity, CancellationToken.None);
        }
        public virtual Task AddAsync(TEntity entity, CancellationToken cancellationToken)
        {
            return AddRangeAsync(new[] { entity }, cancellationToken);
        }

        public virtual Task AddRangeAsync(IEnumerable<TEntity> entities)
        {
            return AddRangeAsync(entities, CancellationToken.None);
        }
        public virtual async Task AddRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken)
        {
            if (entities == null)
            {
                return;
            }

            // A null collection is a no-op and null items are skipped. The rest are marked Added
            // and inserted on SaveChangesAsync.
            await DbSet.AddRangeAsync(entities.Where(x => x != null), cancellationToken);
        }


        public virtual Task AddOrUpdateAsync(TEntity entity)
        {
            return AddOrUpdateAsync(entity, CancellationToken.None);
        }
        public virtual async Task AddOrUpdateAsync(TEntity entity, CancellationToken cancellationToken)
        {
            if (entity == null)
            {
                return;
            }

            // The lookup goes through GetAsync, so an existing row hidden by the global filter
            // counts as absent and the entity is added rather than updated. A found row is now
            // tracked, which UpdateRangeAsync handles by detaching it.
            var foundItem = await GetAsync(entity.Id, cancellationToken);

            if (foundItem == null)
            {
                await AddAsync(entity, cancellationToken);
            }
            else
            {
                await UpdateAsync(entity, cancellationToken);
            }


        }

        public virtual Task UpdateAsync(TEntity entityToUpdate)
        {
            return UpdateRangeAsync(new[] { entityToUpdate }, CancellationToken.None);
        }
        public virtual Task UpdateAsync(TEntity entityToUpdate, CancellationToken cancellationToken)
        {
            return UpdateRangeAsync(new[] { entityToUpdate }, cancellationToken);
        }

        public virtual Task UpdateRangeAsync(IEnumerable<TEntity> entities)
        {
            return UpdateRangeAsync(entities, CancellationToken.None);
        }
        public virtual async Task UpdateRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken)
        {
            // The loop runs on a thread-pool thread, and the token can only stop it from starting,
            // not midway.
            await Task.Run(() =>
            {
                if (entities == null || !entities.Any())
                {
                    return;
                }

                foreach (var entity in entities)
                {
                    // Scans every tracked TEntity entry and compares keys with Equals, so the cost
                    // grows with the number of tracked entities.
                    var trackedEntry = Context.ChangeTracker.Entries<TEntity>().FirstOrDefault(x => x.Entity.Id.Equals(entity.Id));
                    if (trackedEntry != null)
                    {
                        // Without detaching the instance the context already tracks under the same
                        // key, Update would throw when a second instance with that key is
                        // attached. This happens, for example, after the lookup in
                        // AddOrUpdateAsync.
                        trackedEntry.State = EntityState.Detached;
                    }
                    // Update attaches the passed instance as Modified, or as Added when its key is
                    // unset and store-generated, so SaveChangesAsync writes all of its columns.
                    Context.Update<TEntity>(entity);
                }
            }, cancellationToken);
        }


        public Task<int> SaveChangesAsync()
        {
            return SaveChangesAsync(CancellationToken.None);
        }
        public Task<int> SaveChangesAsync(CancellationToken cancellationToken)
        {
            // Commits every pending change of the shared context, including ones made outside this
            // repository, and returns the number of entries written.
            return Context.SaveChangesAsync(cancellationToken);
        }
    }
}
