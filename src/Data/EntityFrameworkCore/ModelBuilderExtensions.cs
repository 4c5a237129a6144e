/*
 * Makes EF Core mark DateTime values read from the database with DateTimeKind.Utc. Each property's
 * setting comes first from an IsUtcAttribute on its CLR property, then from an annotation set
 * through the IsUtc builder extension, and is true when neither exists. ApplyUtcDateTimeConverter
 * walks the entity types and properties present at the time of the call. Properties or annotations
 * configured later are therefore missed, which is why it must run last.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Evvevo.Data.EntityFrameworkCore
{
    public static class UtcDateAnnotation
    {
        private const string IsUtcAnnotation = "IsUtc";
        /// <summary>
        /// On writes the value passes through unchanged, and on reads only Kind is relabelled as
        /// Utc without shifting the clock time. A Local value is therefore stored as its local wall
        /// time and read back labelled UTC.
        /// </summary>
        private static readonly ValueConverter<DateTime, DateTime> UtcConverter =
            new ValueConverter<DateTime, DateTime>(
                v => v,
                v => DateTime.SpecifyKind(v, DateTimeKind.Utc)
            );

        public static PropertyBuilder<TProperty> IsUtc<TProperty>(this PropertyBuilder<TProperty> builder, bool isUtc = true) =>
              builder.HasAnnotation(IsUtcAnnotation, isUtc);

        /// <summary>
        /// A shadow property has no PropertyInfo, so it skips the attribute step. Example: a
        /// property with [IsUtc(false)] and an IsUtc annotation of true yields false, because the
        /// attribute is checked first.
        /// </summary>
        public static bool IsUtc(this IMutableProperty property) =>
            property?.PropertyInfo?.GetCustomAttribute<IsUtcAttribute>()?.IsUtc
              ?? (bool?)property?.FindAnnotation(IsUtcAnnotation)?.Value
              ?? true;

        /// <summary>
        /// Make sure this is called after configuring all your entities.
        /// </summary>
        public static void ApplyUtcDateTimeConverter(this ModelBuilder builder)
        {

            foreach (var entityType in builder.Model.GetEntityTypes())
            {
                foreach (var property in entityType.GetProperties())
                {
                    if (!property.IsUtc()) continue;

                    if (property.ClrType == typeof(DateTime) || property.ClrType == typeof(DateTime?))
                    {
                        property.SetValueConverter(UtcConverter);
                    }
                }
            }

        }


    }

    /// <summary>
    /// Use this attribute to mark <see cref="DateTime"/> properties that are not in UTC Kind.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IsUtcAttribute(bool isUtc = true) : Attribute
    {
        public bool IsUtc { get; } = isUtc;
    }
}
