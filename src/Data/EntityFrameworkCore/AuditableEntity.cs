/*
 * Adds audit columns on top of the keyed Entity base: creation and modification timestamps, user
 * names and user ids. All of them are nullable, so a row can leave them unset. Each audit property
 * carries attributes for both Newtonsoft.Json and System.Text.Json that skip null or default
 * values when writing, so unset audit data is left out of JSON output. Column orders 201 to 204
 * place these columns after Id (order 0) and StatusId (order 99) from Entity. The non-generic
 * AuditableEntity fixes the key type to Guid.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Evvevo.Data.Abstraction;

namespace Evvevo.Data.EntityFrameworkCore
{
    public abstract class AuditableEntity<TKey> : Entity<TKey>, IAuditableEntity where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// This JsonProperty sets only DefaultValueHandling, but null is the default of a nullable
        /// DateTime, so an unset value is still left out of the JSON.
        /// </summary>
        [Column(Order = 201)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault
        )]
        public virtual DateTime? CreatedOnUtc { get; set; }

        /// <summary>
        /// StringLength gives the column a maximum length of 255 in the EF Core model.
        /// </summary>
        [Column(Order = 202)]
        [StringLength(255)]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault
        )]
        public virtual string? CreatedByName { get; set; }

        /// <summary>
        /// This id column has no Column Order, so EF Core's default placement decides its position.
        /// </summary>
        [StringLength(64)]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault
        )]
        public virtual string? CreatedById { get; set; } 

        [Column(Order = 203)]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault
        )]
        public virtual DateTime? ModifiedOnUtc { get; set; }

        [Column(Order = 204)]
        [StringLength(255)]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault
        )]
        public virtual string? ModifiedByName { get; set; }

        [StringLength(64)]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault
        )]
        public virtual string? ModifiedById { get; set; }
    }

    /// <summary>
    /// Fixes the key type to Guid; the constructor adds nothing beyond the base one.
    /// </summary>
    public class AuditableEntity : AuditableEntity<Guid>
    {
        public AuditableEntity() : base()
        {

        }
    }
}
