namespace Solverel.Mods
{
    /// <summary>
    /// Names the stylesheet UnimarcSlim2Mods.xslt, embedded beside it, for XslMetadataTransformer.
    /// </summary>
    public class UnimarcSlim2Mods
    {
    }
}
