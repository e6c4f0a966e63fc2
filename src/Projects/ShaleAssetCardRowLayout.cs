using System;

namespace ShalePlugin.Projects;

/// <summary>
/// Paging state for a row of asset cards: which page is shown and how many
/// cards fit on it.
/// </summary>
public class ShaleAssetCardRowLayout
{
    public const int DefaultCardsPerPage = 2;

    public int PageIndex { get; private set; }

    public int CardsPerPage { get; private set; } = DefaultCardsPerPage;

    /// <summary>Keeps the first visible card on screen when the page size changes.</summary>
    public void SetCardsPerPage(int cardsPerPage)
    {
        // Example: page 2 at 3 per page starts at card 6. Switching to 4 per page gives page 6 / 4
        // = 1, which shows cards 4–7.
        var firstIndex = PageIndex * CardsPerPage;
        // Clamped to at least 1, so the division below and the paging never see zero.
        CardsPerPage = Math.Max(1, cardsPerPage);
        PageIndex = firstIndex / CardsPerPage;
    }

    /// <summary>
    /// Only the page is reset. The page size carries over to the new list.
    /// </summary>
    public void ResetForNewAssetList()
    {
        PageIndex = 0;
    }

    public bool CanGoPrev() => PageIndex > 0;

    /// <summary>
    /// Example: with 5 assets at 2 per page there are pages 0, 1 and 2, and Next stops at page 2.
    /// </summary>
    public bool CanGoNext(int assetCount) => (PageIndex + 1) * CardsPerPage < assetCount;

    public void GoPrev()
    {
        if (CanGoPrev())
            PageIndex--;
    }

    public void GoNext(int assetCount)
    {
        if (CanGoNext(assetCount))
            PageIndex++;
    }

    public (int Start, int End) GetVisibleRange(int assetCount)
    {
        var start = PageIndex * CardsPerPage;
        // End is exclusive and is capped at the asset count on the last page.
        var end = Math.Min(start + CardsPerPage, assetCount);
        return (start, end);
    }

    public bool IsPagerVisible(int assetCount) => CardsPerPage < assetCount;

    public string GetReadoutText(int assetCount)
    {
        if (assetCount == 0)
            return string.Empty;

        // One-based and inclusive. Page 1 at 2 per page with 5 assets reads "SHOWING 3–4 OF 5".
        var first = PageIndex * CardsPerPage + 1;
        var last = Math.Min((PageIndex + 1) * CardsPerPage, assetCount);
        return $"SHOWING {first}–{last} OF {assetCount}";
    }
}
