namespace AlwaysAwake.App.Infrastructure.Security;

public static class ServerConfig
{
    /// <summary>
    /// Public key used to verify server-signed license payloads; replacing it rejects every lease
    /// signed with the old key.
    /// </summary>
    public const string Ed25519PublicKeyBase64 =
        "MCowBQYDK2VwAyEAPaJay1v-xhEOrUyw-432tFqSXDAGoQkOxH3tb6wJ3X0";
}
