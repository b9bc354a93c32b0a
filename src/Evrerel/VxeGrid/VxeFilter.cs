using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evrerel.VxeGrid
{
    /// <summary>
    /// Conditions on the fields of a row, all of which must hold, as JSON:
    /// [{"field": "Code", "operator": "contains", "value": "mail"}]. Operators: eq, ne, gt, gte,
    /// lt, lte and contains.
    /// </summary>
    public class VxeFilter : List<VxeFilterCondition>
    {
    }

    public class VxeFilterCondition
    {
        [JsonPropertyName("field")]
        public string Field { get; set; }

        [JsonPropertyName("operator")]
        public string Operator { get; set; }

        [JsonPropertyName("value")]
        public JsonElement Value { get; set; }
    }

    public static class VxeFilterExtensions
    {
        /// <summary>
        /// Keeps the rows that meet every condition of the filter. The values go to the database
        /// as parameters.
        /// </summary>
        public static IQueryable<T> Where<T>(this IQueryable<T> source, VxeFilter filter)
        {
            if (filter == null || filter.Count == 0)
            {
                return source;
            }
            var row = Expression.Parameter(typeof(T), "row");
            Expression body = null;
            foreach (var condition in filter)
            {
                var property = typeof(T).GetProperty(condition.Field ?? "", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                    ?? throw new ArgumentException($"Unknown filter field '{condition.Field}'");
                var field = Expression.Property(row, property);
                var holder = Activator.CreateInstance(typeof(ValueHolder<>).MakeGenericType(property.PropertyType), condition.Value.Deserialize(property.PropertyType));
                var value = Expression.Property(Expression.Constant(holder), "Value");
                Expression test = condition.Operator?.ToLowerInvariant() switch
                {
                    "eq" => Expression.Equal(field, value),
                    "ne" => Expression.NotEqual(field, value),
                    "gt" => Expression.GreaterThan(field, value),
                    "gte" => Expression.GreaterThanOrEqual(field, value),
                    "lt" => Expression.LessThan(field, value),
                    "lte" => Expression.LessThanOrEqual(field, value),
                    "contains" => Expression.Call(field, typeof(string).GetMethod(nameof(string.Contains), [typeof(string)])!, value),
                    _ => throw new ArgumentException($"Unknown filter operator '{condition.Operator}'"),
                };
                body = body == null ? test : Expression.AndAlso(body, test);
            }
            return source.Where(Expression.Lambda<Func<T, bool>>(body, row));
        }

        // A value read through a member of an object, so that EF Core sends it as a parameter.
        private sealed class ValueHolder<TValue>(TValue value)
        {
            public TValue Value { get; } = value;
        }
    }
}
