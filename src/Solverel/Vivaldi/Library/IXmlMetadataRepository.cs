/*
 * Declares lookup of one XML metadata record by its URL.
 */
using System;
using System.Xml.Linq;

namespace Solverel.Vivaldi.Library
{
    public interface IXmlMetadataRepository
    {
        XElement GetByUrl(Uri url);
    }
}
