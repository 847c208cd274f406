/*
 * Record for one release entry, the element type of UpdateFeed.Releases.
 */
namespace JalriZa.Core;
public record UpdateRelease(string Platform, long Sequence, string Version, int[] MinimumOS, string[] Architectures, string Notes, UpdateDataSchema DataSchema, UpdatePackage Package);
