/*
 * Contract for keyed entities: an equatable Id plus a StatusId that soft deletion changes.
 */
namespace Evvevo.Data.Abstraction
{
    public interface IEntity<TKey> where TKey : IEquatable<TKey>
    {
        TKey Id { get; set; }
        int StatusId { get; set; }
    }
}
