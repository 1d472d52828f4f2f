/*
 * Reports, as a FormatException carrying a message and optionally an underlying cause, input
 * rejected as not being a valid Motorola S-record file.
 */
namespace Dalvidex.Core.Memory;

/// <summary>
/// Thrown when a file presented as a Motorola S-record is not one. The firmware is
/// distributed in this format, so a malformed file must fail loudly rather than loading
/// as silent zeros.
/// </summary>
public sealed class S19FormatException : FormatException
{
    public S19FormatException(string message) : base(message)
    {
    }

    public S19FormatException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
