/*
 * Holds one read-only batch of items together with the cursor for fetching the next batch. The
 * non-generic Create lets the type arguments be inferred from its arguments.
 */
using System.Collections.Generic;

namespace Campaign.Management;

#pragma warning disable SA1649

public class ScrollingCollection<TItem, TCursor>
{
    public ScrollingCollection(IReadOnlyList<TItem> items, TCursor forwardCursor)
    {
        Items = items;
        ForwardCursor = forwardCursor;
    }

    public IReadOnlyList<TItem> Items { get; }

    public TCursor ForwardCursor { get; }
}

public class ScrollingCollection
{
    public static ScrollingCollection<TItem, TCursor> Create<TItem, TCursor>(IReadOnlyList<TItem> items, TCursor forwardCursor)
    {
        return new ScrollingCollection<TItem, TCursor>(items, forwardCursor);
    }
}
