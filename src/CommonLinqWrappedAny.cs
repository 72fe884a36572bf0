using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using System.Collections.Generic;
using System.Text.Json;

namespace BuildingBlocks.CommonLinq.Contracts;

public partial class CommonLinqWrappedAny
{
    /// <summary>
    /// Packs a value into a wrapper: a list of wrappers as one <see cref="CommonLinqWrappedAnyList"/>, a
    /// protobuf message as itself, and any other value, null included, as its JSON text in a packed
    /// <see cref="StringValue"/> with <see cref="IsJson"/> set.
    /// </summary>
    public static CommonLinqWrappedAny Pack(object? value) => value switch
    {
        IEnumerable<CommonLinqWrappedAny> items => Pack(new CommonLinqWrappedAnyList { Items = { items } }),
        IMessage message => new CommonLinqWrappedAny { Value = Any.Pack(message) },
        _ => new CommonLinqWrappedAny { Value = Any.Pack(new StringValue { Value = JsonSerializer.Serialize(value) }), IsJson = true },
    };
}
