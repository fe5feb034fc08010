/*
 * Makes a random device identifier: 16 cryptographically random bytes written as 32 lowercase hex
 * characters.
 */
using System.Security.Cryptography;

namespace CreditLock.Agent.Shared.Crypto;

public static class DeviceIdGenerator
{
    public static string Create()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
