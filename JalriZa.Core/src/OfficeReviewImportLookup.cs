/*
 * Wraps a single office review import result as a lookup record holding it as its copy.
 */
namespace JalriZa.Core;

public record OfficeReviewImportLookup(OfficeReviewImportResult Copy);
