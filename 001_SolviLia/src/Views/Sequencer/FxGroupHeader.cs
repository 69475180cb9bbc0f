namespace SolviLia.Views.Sequencer
{
    /// <summary>
    /// Group header item carrying a category name.
    /// </summary>
    public sealed record FxGroupHeader(string Category);
}
