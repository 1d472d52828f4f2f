/*
 * Identifies a cabinet's note acceptor as a manufacturer and product code pair; the image lookup
 * returns the ITL NV9 identity.
 */
namespace Dalvidex.Core.Devices;

public readonly record struct CabinetNoteAcceptorIdentity(string Manufacturer, string ProductCode);

public static class CabinetNoteAcceptorCatalog
{
    public static CabinetNoteAcceptorIdentity InnovativeTechnologyNv9 { get; } = new("ITL", "NV9");

    public static CabinetNoteAcceptorIdentity ForImage(string imageSha256) =>
        InnovativeTechnologyNv9;
}
