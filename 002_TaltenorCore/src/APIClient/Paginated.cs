/*
 * One page of items, with an optional cursor toward the next page.
 */
namespace Taltenor.Core.APIClient;

public sealed record Paginated<TItem>
{
    public required ValueList<TItem> Items { get; init; }
    public string? NextCursor { get; init; }
}
