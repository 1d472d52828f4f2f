/*
 * Direction of an ATA transfer: read or write.
 */
namespace Dalvidex.Core.Devices;

public enum AtaTransferDirection
{
    Read,
    Write
}
