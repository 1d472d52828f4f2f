/*
 * Finds the master feature pointer for a program image. Recorded feature data for the image takes
 * priority; otherwise a built-in constant applies to one known program, and null means no pointer
 * is known.
 */
using System;
using Dalvidex.Core.Programs;

namespace Dalvidex.Core.Devices;

public static class CabinetFeatureCatalog
{
    private const uint DoubleDeckerMasterFeaturePointer = 0x6010_9B30;

    /// <summary>
    /// Uses the shared default record store.
    /// </summary>
    public static uint? MasterFeaturePointer(string? imageSha256) =>
        MasterFeaturePointer(imageSha256, ProgramRecordStore.Default);

    public static uint? MasterFeaturePointer(string? imageSha256, ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // When there is no record, or the record has no Features, the code drops to the built-in
        // lookup instead of returning null.
        if (store.TryGet(imageSha256, out var record) &&
            record?.Features is { } recordedFeatures)
        {
            return ProgramRecordCatalogAdapter.MasterFeaturePointer(recordedFeatures);
        }

        return BuiltInMasterFeaturePointer(imageSha256);
    }

    internal static uint? BuiltInMasterFeaturePointer(string? imageSha256) =>
        CabinetPrograms.Is(imageSha256, CabinetPrograms.DoubleDeckerMaster)
            ? DoubleDeckerMasterFeaturePointer
            : null;
}
