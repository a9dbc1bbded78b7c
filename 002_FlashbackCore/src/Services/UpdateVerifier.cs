/*
 * Separate types let a caller handle these two cases apart from other CryptographicException
 * failures, while a catch of CryptographicException still receives them.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Flashback.Core.Models;

namespace Flashback.Core.Services;

public sealed class UpdateClockException : CryptographicException
{
    public UpdateClockException(string message)
        : base(message)
    {
    }
}

public sealed class UpdateRevocationUnavailableException : CryptographicException
{
    public UpdateRevocationUnavailableException(string message)
        : base(message)
    {
    }
}
