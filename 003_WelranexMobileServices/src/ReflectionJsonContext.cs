using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Welranex.Mobile.Services;

/// <summary>
/// Base of the JSON contexts: web defaults (camelCase, case-insensitive reading), resolved by
/// reflection so that members a payload leaves out keep their initializers (the source generator
/// drops them for init-only properties).
/// </summary>
public abstract class ReflectionJsonContext
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    protected static JsonTypeInfo<T> Info<T>() => (JsonTypeInfo<T>)Options.GetTypeInfo(typeof(T));
}
