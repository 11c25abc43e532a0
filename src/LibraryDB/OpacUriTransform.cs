/*
 * Accepts every URI and turns it into the query "(IN x)", where x is the first path segment after
 * the root, trailing slash included.
 */
using System;
using Solverel.Vivaldi.Library;

namespace LibraryDB
{
    class OpacUriTransform : IUriTransform
    {
        public bool AppliesTo(Uri uri)
        {
            return true;
        }

        public string Transform(Uri uri)
        {
            return "(IN " + uri.Segments[1] + ")";
        }
    }
}
