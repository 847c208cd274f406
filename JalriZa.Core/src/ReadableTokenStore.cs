/*
 * Assigns readable tokens to requested identities within one scope and keeps them in a ledger
 * stored per scope. It refuses to return a token that already appears verbatim in any of the
 * supplied source texts.
 */
using System.Text;

namespace JalriZa.Core;

public sealed class ReadableTokenStore(LocalStore store)
{
    private readonly LocalStore store = store;
    /// <summary>
    /// Wraps one request in ResolveMany and picks its entry out of the returned map by id.
    /// </summary>
    public ReadableIdentity Resolve(string scope, string id, string kind, string original, IEnumerable<string> sourceTexts, bool retainLast = true)
        => ResolveMany(scope, [new(id, kind, original)], sourceTexts, retainLast)[id];

    public Dictionary<string, ReadableIdentity> ResolveMany(string scope, IEnumerable<ReadableRequest> requests, IEnumerable<string> sourceTexts, bool retainLast = true)
    {
        // The key is the SHA-256 hex digest of the UTF-8 scope, so a scope string of any length
        // maps to a fixed-length store name.
        var key = "readable-" + Recovery.Hash(Encoding.UTF8.GetBytes(scope));
        var requested = requests.ToArray();
        var sources = sourceTexts.ToArray();
        store.Catalog<ReadableLedger, Dictionary<string, ReadableIdentity>>(key, c =>
        {
            c.Book ??= new() { Scope = scope };
            // Rejects a stored ledger whose recorded scope differs from the one asked for.
            if (c.Book.Scope != scope) throw new InvalidDataException("對照表與案件不符。");
            c.Book.AssignAll(requested, sources, retainLast);
            var requestedIds = requested.Select(r => r.Id).ToHashSet();
            // Only entries for the ids requested now are checked. A token already present in the
            // source text could not be told apart from an inserted one, so the call fails.
            foreach (var entry in c.Book.Entries.Where(e => requestedIds.Contains(e.Id)))
                if (sources.Any(s => s.Contains(entry.Token, StringComparison.Ordinal)))
                    throw new InvalidDataException("原文已存在此代號，請核對來源；未重新編號或匯出。");
            return c.Book.Entries.ToDictionary(e => e.Id);
        }, out var result, false, false);
        return result;
    }
}
