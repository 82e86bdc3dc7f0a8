/*
 * Serialized to JSON by member name, such as "LICENSE_KEY", not by number.
 */
using System.Text.Json.Serialization;

namespace AlwaysAwake.App.Infrastructure.Network;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ActivationMethod
{
    EMAIL,
    LICENSE_KEY
}
