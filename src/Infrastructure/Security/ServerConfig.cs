namespace AlwaysAwake.App.Infrastructure.Security;

public static class ServerConfig
{
    /// <summary>
    /// Public key used to verify server-signed license payloads; replacing it rejects every lease
    /// signed with the old key.
    /// </summary>
    public const string Ed25519PublicKeyBase64 =
        "MCowBQYDK2VwAyEAPaJay1v-xhEOrUyw-432tFqSXDAGoQkOxH3tb6wJ3X0";

    public const string ApiBaseUrlEnvironmentVariable = "ALWAYSAWAKE_API_BASE_URL";

    /// <summary>
    /// Licence server address: the environment variable when it is set, otherwise the local
    /// stand-in on this machine.
    /// </summary>
    public static Uri ApiBaseAddress =>
        new(Environment.GetEnvironmentVariable(ApiBaseUrlEnvironmentVariable) is { Length: > 0 } url
            ? url
            : "http://127.0.0.1:5080/");
}
