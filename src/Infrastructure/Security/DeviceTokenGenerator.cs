using System;
using System.Security.Cryptography;

namespace AlwaysAwake.App.Infrastructure.Security;

/// <summary>
/// Generates secure device tokens for remote authentication.
/// </summary>
public sealed class DeviceTokenGenerator
{
    /// <summary>
    /// Generates a cryptographically secure 32-byte token encoded as a lowercase hex string.
    /// </summary>
    public string GenerateToken()
    {
        // 32 random bytes give a 64-character hex token.
        byte[] tokenBytes = new byte[32];
        RandomNumberGenerator.Fill(tokenBytes);
        return Convert.ToHexString(tokenBytes).ToLowerInvariant();
    }
}
