namespace ShalePlugin.Core;

/// <summary>
/// Keeps a display style between runs.
/// </summary>
public interface IShaleStyleStore<TStyle>
{
    TStyle Load();

    void Save(TStyle style);
}
