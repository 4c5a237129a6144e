/*
 * Stores a class-typed property as a JSON text column, using System.Text.Json with camelCase
 * names, indented output, trailing commas allowed and case-insensitive property matching on reads.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Text.Json;

namespace Evvevo.Data.EntityFrameworkCore.Relational
{
    public static class Extensions
    {
        public static PropertyBuilder<T> HasJsonConversion<T>(this PropertyBuilder<T> propertyBuilder,string columnDataType = "nvarchar(max)") where T : class, new()
        {
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true,
                AllowTrailingCommas = true,
                PropertyNameCaseInsensitive = true,
            };

            // A stored JSON null deserializes to null, which is replaced by new T(), so reads
            // never yield null for this property.
            var converter = new ValueConverter<T, string>(
                v => JsonSerializer.Serialize(v, options),
                v => JsonSerializer.Deserialize<T>(v, options) ?? new T()
            );

            // Equality and hash code both use the serialized JSON, so change tracking sees edits
            // made inside the object. The snapshot is a deep copy made by a serialize and
            // deserialize round trip.
            var comparer = new ValueComparer<T>(
               (left, right) => JsonSerializer.Serialize(left, options) == JsonSerializer.Serialize(right, options),
               v => v == null ? 0 : JsonSerializer.Serialize(v, options).GetHashCode(),
               v => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, options), options)
            );

            propertyBuilder.HasConversion(converter);
            propertyBuilder.Metadata.SetValueConverter(converter);
            propertyBuilder.Metadata.SetValueComparer(comparer);
            // The default nvarchar(max) is a SQL Server type; other providers need a matching
            // columnDataType.
            propertyBuilder.HasColumnType(columnDataType);

            return propertyBuilder;
        }
    }
}
