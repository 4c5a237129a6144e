/*
 * Base for stored entities: a primary key of generic type at column order 0, and an integer
 * StatusId at order 99 that Repository sets to -1 for soft deletion.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Evvevo.Data.Abstraction;

namespace Evvevo.Data.EntityFrameworkCore
{
    public abstract class Entity<TKey> : IEntity<TKey> where TKey : IEquatable<TKey>
    {
        [Key]
        [Column(Order = 0)]
        public virtual TKey Id { get; set; }
        [Column(Order = 99)]
        public virtual int StatusId { get; set; }
    }
}
