/*
 * Extracts tables from an ODT after freezing its fields and expanding repeated cells, passing
 * along a hash of the unprepared bytes.
 */
namespace JalriZa.Engine;

/// <summary>Engine-independent table extraction for editable ODT.</summary>
public static class OdtTableExtraction
{
	public static Core.ExtractedTable[] Extract(byte[] bytes, CancellationToken token = default)
	{
		token.ThrowIfCancellationRequested();
		return new OdtTextPackage(OdtSavedFields.Prepare(bytes), true).ExtractTables(Core.Recovery.Hash(bytes), token);
	}
}
