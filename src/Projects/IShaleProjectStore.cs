namespace ShalePlugin.Projects
{
    /// <summary>
    /// Keeps the chosen workspace, project and asset between runs.
    /// </summary>
    public interface IShaleProjectStore
    {
        ShaleProjectSelection Load();

        void Save(ShaleProjectSelection selection);

        void Clear();
    }
}
