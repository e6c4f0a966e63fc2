using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace ShalePlugin.Auth
{
    /// <summary>One page of a paginated response.</summary>
    public sealed class ShalePage
    {
        /// <summary>The page's entries, taken from the response's <c>items</c> array.</summary>
        public IReadOnlyList<JsonElement> Items { get; }

        /// <summary>The cursor of the next page, or null on the last page.</summary>
        public string? Next { get; }

        public ShalePage(IReadOnlyList<JsonElement> items, string? next)
        {
            Items = items;
            Next = next;
        }
    }

    /// <summary>
    /// The pagination protocol paginated Shale endpoints share. Every one of them answers
    /// <c>{"items": [...], "next": "..."}</c>. The plugin requests 100-row pages and follows
    /// <c>next</c> to the end.
    /// </summary>
    public static class ShalePages
    {
        /// <summary>The rows requested per page.</summary>
        public const int PageSize = 100;

        /// <summary>The endpoint with its page query: <c>?limit=100</c>, plus <c>&amp;after=</c> from the second page on.</summary>
        public static string PageEndpoint(string endpoint, string? after)
        {
            // Example: "items?kind=a" with cursor "x y" gives
            // "items?kind=a&limit=100&after=x%20y". An endpoint without a query starts the query
            // with '?'.
            var separator = endpoint.Contains("?") ? "&" : "?";
            var cursor = after is null ? string.Empty : "&after=" + Uri.EscapeDataString(after);
            return $"{endpoint}{separator}limit={PageSize}{cursor}";
        }

        /// <summary>Reads one page response: its items (cloned, so they outlive the document) and the cursor of the next page.</summary>
        public static ShalePage ParsePage(string json)
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var items = new List<JsonElement>();
            // GetProperty throws when items is missing, and EnumerateArray throws when items is
            // not an array. GetAllAsync catches both as a page that does not parse.
            foreach (var item in root.GetProperty("items").EnumerateArray())
            {
                items.Add(item.Clone());
            }
            // A missing, null or non-string next marks the last page.
            string? next = root.TryGetProperty("next", out var cursor) && cursor.ValueKind == JsonValueKind.String
                ? cursor.GetString()
                : null;
            return new ShalePage(items, next);
        }

        /// <summary>
        /// Pages through <paramref name="endpoint"/> until the server has no next page and returns
        /// the concatenated <c>items</c>; on the first failed request it returns that status and no
        /// items, and -1 with no items once a page does not parse.
        /// </summary>
        public static async Task<(bool ok, int status, IReadOnlyList<JsonElement> items)> GetAllAsync(
            Func<string, Task<(bool ok, int status, string body)>> get, string endpoint)
        {
            var items = new List<JsonElement>();
            string? after = null;
            do
            {
                // The first request carries no cursor. Each later request uses the cursor from the
                // page before it.
                var (ok, status, body) = await get(PageEndpoint(endpoint, after));
                if (!ok)
                {
                    // Items gathered from earlier pages are dropped, so callers get all items or
                    // none.
                    return (false, status, Array.Empty<JsonElement>());
                }
                ShalePage page;
                try
                {
                    page = ParsePage(body);
                }
                catch (Exception)
                {
                    return (false, -1, Array.Empty<JsonElement>());
                }
                items.AddRange(page.Items);
                after = page.Next;
            }
            while (after is not null);
            // Success reports 200 whatever 2xx status the pages actually returned.
            return (true, 200, items);
        }
    }
}
