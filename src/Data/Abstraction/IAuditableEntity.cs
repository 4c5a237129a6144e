/*
 * Audit fields for who created and who last modified an entity, and when; each one can stay null
 * when unset.
 */
namespace Evvevo.Data.Abstraction
{
    public interface IAuditableEntity
    {
        DateTime? CreatedOnUtc { get; set; }
        string? CreatedByName { get; set; }
        string? CreatedById { get; set; }
        DateTime? ModifiedOnUtc { get; set; }
        string? ModifiedByName { get; set; }
        string? ModifiedById { get; set; }
    }
}
