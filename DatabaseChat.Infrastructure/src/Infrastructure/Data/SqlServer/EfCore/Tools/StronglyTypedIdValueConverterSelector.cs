/*
 * Extends EF Core's converter lookup so that strongly typed id types are stored as their inner
 * value. Select first yields every converter the base selector offers, then adds one more when the
 * model type qualifies. That extra converter is an IdConverter created by reflection for the id
 * and value types. Its two expression trees read Value when writing to the store and call the
 * one-argument constructor when reading back.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Tools
{
    /// <summary>
    /// EF's converter selector, plus a converter for strongly typed ids: a type named ...Id with a
    /// Value property and a constructor taking that value is stored as the value.
    /// </summary>
    public class StronglyTypedIdValueConverterSelector : ValueConverterSelector
    {
        public StronglyTypedIdValueConverterSelector(ValueConverterSelectorDependencies dependencies)
            : base(dependencies)
        {
        }

        public override IEnumerable<ValueConverterInfo> Select(Type modelClrType, Type? providerClrType = null)
        {
            foreach (var converter in base.Select(modelClrType, providerClrType))
            {
                yield return converter;
            }

            var valueType = modelClrType.GetProperty("Value")?.PropertyType;
            // Example: a CustomerId type with an int Value and a CustomerId(int) constructor
            // qualifies when no provider type is asked for or int is asked for. A name not ending
            // in Id, a missing constructor, or a requested string provider type adds nothing.
            if (!modelClrType.Name.EndsWith("Id") || valueType is null || modelClrType.GetConstructor([valueType]) is null
                || (providerClrType is not null && providerClrType != valueType))
            {
                yield break;
            }

            yield return new ValueConverterInfo(
                modelClrType,
                valueType,
                _ => (ValueConverter)Activator.CreateInstance(typeof(IdConverter<,>).MakeGenericType(modelClrType, valueType))!);
        }

        private sealed class IdConverter<TId, TValue> : ValueConverter<TId, TValue>
        {
            public IdConverter()
                : base(ToValue(), FromValue())
            {
            }

            private static Expression<Func<TId, TValue>> ToValue()
            {
                var id = Expression.Parameter(typeof(TId));
                return Expression.Lambda<Func<TId, TValue>>(Expression.Property(id, "Value"), id);
            }

            private static Expression<Func<TValue, TId>> FromValue()
            {
                var value = Expression.Parameter(typeof(TValue));
                return Expression.Lambda<Func<TValue, TId>>(
                    Expression.New(typeof(TId).GetConstructor([typeof(TValue)])!, value), value);
            }
        }
    }
}
