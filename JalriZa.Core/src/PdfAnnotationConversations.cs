/*
 * Rebuilds the reply threads of an annotation index. Resolve first checks ids and pages, then
 * turns invalid reply links into broken root notes, then clears every link on a reply cycle. Last,
 * it groups the items into conversations by walking depth-first from each root. The result is a
 * copy of source with repaired Items and a Conversations list, and a conversation is marked broken
 * if any of its members is.
 */
namespace JalriZa.Core;

public static class PdfAnnotationConversations
{
    public static PdfAnnotationIndex Resolve(PdfAnnotationIndex source)
    {
        if (source.Pages < 1 || source.Items.Length > 20_000)
            throw new InvalidDataException("批註清單無效或過大。");
        var position = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < source.Items.Length; i++)
        {
            var item = source.Items[i];
            // Pages are zero-based. The position map sends each Id to its index, and TryAdd
            // rejects duplicate ids.
            if (string.IsNullOrEmpty(item.Id) || item.Page < 0 || item.Page >= source.Pages || !position.TryAdd(item.Id, i))
                throw new InvalidDataException("批註識別碼或頁面無效。");
        }
        var items = source.Items.ToArray();
        // Dangling or self links, unknown relations, and group links whose
        // target is itself a reply or broken become ordinary notes.
        for (var i = 0; i < items.Length; i++)
        {
            var target = items[i].ReplyTo;
            if (target is null) continue;
            var relationship = items[i].Relationship;
            // The lookup reads source.Items, so the group test sees the original ReplyTo values,
            // not links already cleared earlier in this loop.
            var replyTarget = position.TryGetValue(target, out var referencedIndex) ? source.Items[referencedIndex] : null;
            if (replyTarget is null || target == items[i].Id ||
                relationship is not (null or "reply" or "group") ||
                relationship == "group" && (replyTarget.ReplyTo is not null || replyTarget.BrokenReply))
                items[i] = items[i] with { ReplyTo = null, BrokenReply = true };
        }

        // Malformed relations may form a cycle. Every relation on a detected
        // cycle is cleared; DFS active/complete state finds each cycle once.
        var state = new byte[items.Length]; // 0 unseen, 1 active, 2 complete.
        // After the repair pass, every remaining ReplyTo resolves through position, so
        // position[target] below cannot throw.
        for (var start = 0; start < items.Length; start++)
        {
            if (state[start] != 0) continue;
            var path = new List<int>();
            int? current = start;
            // Each item has at most one ReplyTo, so this follows a single chain until it reaches a
            // root or an item already seen.
            while (current is { } node && state[node] == 0)
            {
                state[node] = 1;
                path.Add(node);
                current = items[node].ReplyTo is { } target ? position[target] : null;
            }
            // Reaching an active node means the chain looped back into the current path. For
            // A→B→C→B, the path is [A,B,C] and front is B, so the links of B and C are cleared
            // while A keeps its reply to B. Reaching a complete node means the chain joined
            // earlier work, with no new cycle.
            if (current is { } front && state[front] == 1)
            {
                for (var i = path.IndexOf(front); i < path.Count; i++)
                    items[path[i]] = items[path[i]] with { ReplyTo = null, BrokenReply = true };
            }
            foreach (var node in path) state[node] = 2;
        }

        // Children are added in index order, which keeps the order of source.Items.
        var children = Enumerable.Range(0, items.Length).Select(_ => new List<int>()).ToArray();
        var roots = new List<int>();
        for (var i = 0; i < items.Length; i++)
        {
            if (items[i].ReplyTo is { } target) children[position[target]].Add(i);
            else roots.Add(i);
        }
        var conversations = new List<PdfAnnotationConversation>();
        foreach (var root in roots)
        {
            var stack = new Stack<int>();
            stack.Push(root);
            var order = new List<string>();
            var broken = false;
            while (stack.TryPop(out var node))
            {
                order.Add(items[node].Id);
                broken |= items[node].BrokenReply;
                // Replies arrive in page/PDF order; reverse visiting order while
                // pushing preserves that deterministic document order.
                for (var i = children[node].Count - 1; i >= 0; i--) stack.Push(children[node][i]);
            }
            // Each conversation is named by its root Id and lists its members in pre-order.
            conversations.Add(new(items[root].Id, order.ToArray(), broken));
        }
        return source with { Items = items, Conversations = conversations.ToArray() };
    }
}
