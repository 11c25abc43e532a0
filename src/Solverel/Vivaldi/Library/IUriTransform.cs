using System;

namespace Solverel.Vivaldi.Library
{
    /// <summary>
    /// Turns a catalogue link into a search service query.
    /// </summary>
    public interface IUriTransform
    {
        bool AppliesTo(Uri uri);

        string Transform(Uri uri);
    }
}
