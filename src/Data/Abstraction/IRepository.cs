/*
 * Data-access contract for one entity type with an equatable key. It covers filtered queries,
 * counts, hard and soft deletes, and staged writes committed by SaveChangesAsync. The tests
 * exercise the implementation, and each method comment below reports what those tests expect.
 */
using System.Linq.Expressions;

namespace Evvevo.Data.Abstraction
{
    public interface IRepository<TEntity, TKey>
        where TEntity : IEntity<TKey>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// The tests expect this filter to apply to later Get, Any, Count, Where and AsQueryable
        /// calls. A new filter replaces the old one, and null clears it.
        /// </summary>
        void SetGlobalFilter(Expression<Func<TEntity, bool>> filter);
        IQueryable<TEntity> AsQueryable(Expression<Func<TEntity, bool>> predicate = null);
        IQueryable<TEntity> Where(Expression<Func<TEntity, bool>> predicate);

        Task<TEntity> GetAsync(TKey key);
        Task<TEntity> GetAsync(TKey key, CancellationToken cancellationToken);
        Task<TEntity> GetAsync(TKey[] key, CancellationToken cancellationToken);

        Task<bool> AnyAsync();
        Task<bool> AnyAsync(CancellationToken cancellationToken);
        Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate);
        Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken);

        Task<long> CountAsync();
        Task<long> CountAsync(CancellationToken cancellationToken);
        Task<long> CountAsync(Expression<Func<TEntity, bool>> predicate);
        Task<long> CountAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken);

        /// <summary>
        /// Remove and RemoveRange only stage deletions, and SaveChangesAsync writes them;
        /// ExecuteDeleteAsync deletes at once and returns the rows removed.
        /// </summary>
        void Remove(TEntity entity);
        void RemoveRange(IEnumerable<TEntity> entities);
        Task<int> ExecuteDeleteAsync(Expression<Func<TEntity, bool>> predicate);
        Task<int> ExecuteDeleteAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken);

        /// <summary>
        /// Soft delete: the tests see StatusId set to -1 and the changed-row count returned, with
        /// no SaveChangesAsync call. An empty id list returns 0.
        /// </summary>
        Task<int> SetStatusAsDeletedAsync(Expression<Func<TEntity, bool>> predicate);
        Task<int> SetStatusAsDeletedAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken);
        Task<int> SetStatusAsDeletedAsync(TKey id);
        Task<int> SetStatusAsDeletedAsync(TKey id, CancellationToken cancellationToken);
        Task<int> SetStatusAsDeletedAsync(IEnumerable<TKey> idList);
        Task<int> SetStatusAsDeletedAsync(IEnumerable<TKey> idList, CancellationToken cancellationToken);
        Task<int> SetStatusAsDeletedAsync(IEnumerable<TEntity> entities);
        Task<int> SetStatusAsDeletedAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken);

        /// <summary>
        /// Added entities are not written until SaveChangesAsync runs.
        /// </summary>
        Task AddAsync(TEntity entity);
        Task AddAsync(TEntity entity, CancellationToken cancellationToken);
        /// <summary>
        /// The tests expect a null collection and null items to be skipped.
        /// </summary>
        Task AddRangeAsync(IEnumerable<TEntity> entities);
        Task AddRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken);
        /// <summary>
        /// Adds the entity when its key is not stored yet, and otherwise updates the stored row.
        /// </summary>
        Task AddOrUpdateAsync(TEntity entity);
        Task AddOrUpdateAsync(TEntity entity, CancellationToken cancellationToken);
        /// <summary>
        /// The tests pass a new instance whose key matches an entity the context already tracks,
        /// and expect the update to succeed.
        /// </summary>
        Task UpdateAsync(TEntity entityToUpdate);
        Task UpdateAsync(TEntity entityToUpdate, CancellationToken cancellationToken);
        Task UpdateRangeAsync(IEnumerable<TEntity> entities);
        Task UpdateRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken);

        /// <summary>
        /// Returns the number of rows written.
        /// </summary>
        Task<int> SaveChangesAsync();
        Task<int> SaveChangesAsync(CancellationToken cancellationToken);
    }
}
