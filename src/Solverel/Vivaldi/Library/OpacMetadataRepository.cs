/*
 * Fetches one record from an OPAC search service, rebuilds it as an XML record in the
 * Namespaces.Marc21 namespace, and converts it. GetByUrl turns the caller's URL into a query with
 * the injected IUriTransform. Load requests the record as UNIMARC text lines and sorts each line
 * by its three-digit tag into a leader, control fields and data fields. The XslMetadataTransformer
 * set up with UnimarcSlim2Mods then converts the built record. Null is returned when the transform
 * does not apply or the response holds no record.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;

using System.Xml.Linq;
using System.Xml.XPath;
using Solverel.Mods;
using Solverel.Vivaldi.Library;

namespace Solverel.Vivaldi.Library
{

    public class OpacMetadataRepository : IXmlMetadataRepository
    {

        private const String UserId = "GUEST";
        private const String Session = "vivaldi";

        private readonly Uri SearchUrl;

        private readonly String iddb;
        private readonly IUriTransform queryTransform;

        private XslMetadataTransformer transformer = new XslMetadataTransformer(new[]{typeof(UnimarcSlim2Mods)});

        public OpacMetadataRepository(Uri searchUrl, String iddb, IUriTransform queryTransform)
        {
            SearchUrl = searchUrl;
            this.iddb = iddb;
            this.queryTransform = queryTransform;
        }

        public XElement GetByUrl(Uri url)
        {
            if(!queryTransform.AppliesTo(url))
                return null;
            
            var query = queryTransform.Transform(url);
            
            var xml = Load(query, iddb);

            if (xml == null)
                return null;

            return transformer.Transform(xml);
        }

        private XElement Load(String query, String iddb)
        {
            // The query text goes in query/body, and iddb comes from the constructor. All other
            // parameters are fixed.
            var uriBuilder = new UriBuilder(SearchUrl)
            {
                Query = new NameValueCollection()
                    .WithPair("_service", "STORAGE:opacfindd:FindView")
                    .WithPair("_version", "2.0.0")
                    .WithPair("query/body", query)
                    .WithPair("userId", UserId)
                    .WithPair("session", Session)
                    .WithPair("iddb", iddb)
                    .WithPair("outform", "UNIMARC")
                    .WithPair("length", "1")
                    .ToQueryString()
            };

            // XElement.Load treats the string as a URI and fetches the response synchronously, so
            // network or XML errors propagate to the caller.
            var loaded = XElement.Load(uriBuilder.ToString());
            // Only the first matching UNIMARC element under the response root is used.
            var opacRecord = loaded.XPathSelectElement("result/entry/UNIMARC");

            if (opacRecord == null)
                return null;

            XNamespace ns = Namespaces.Marc21;            

            // Each entry is a tag, one whitespace character and the contents. For example, "200 1
            // $aWar" gives tag 200 and contents "1 $aWar". Entries in any other shape, or with
            // empty contents, are dropped.
            var entryRegex = new Regex("^(?<tag>\\d{3})\\s(?<contents>.*)$");
            var lines = (from entry in opacRecord.Elements("entry")
                        let match = entryRegex.Match(entry.Value)
                        where match.Success
                        where match.Groups["contents"].Length > 0
                        select new
                               {
                                   tag = match.Groups["tag"].Value,
                                   contents = match.Groups["contents"].Value
                               }).ToArray();

            // Single throws unless exactly one 000 line survived the filter, so a record without a
            // usable leader fails here.
            var leader = new XElement(ns + "leader", 
                lines
                .Where(e => e.tag == "000")
                .Single()
                .contents);

            // Tags 001 through 009 become control fields with their contents unchanged.
            var controlFields =
                from line in lines.Where(e => e.tag != "000" && e.tag.StartsWith("00"))
                select new XElement(ns + "controlfield",
                    new XAttribute("tag", line.tag),
                    line.contents);

            // Contents start with two indicator characters, followed by one or more subfields.
            // Each subfield is a $, a one-character code and a lazily matched value ending where
            // the next $code begins. For example, "1 $aWar$bpeace" gives ind1 "1", ind2 " ", and
            // subfields a=War and b=peace. Lines that do not match are dropped.
            var dataFieldRegex = new Regex("^(?<i1>.)(?<i2>.)(?<subfield>\\$(?<code>[\\da-zA-Z])(?<value>.*?))+$");
            var dataFields =
                from e in (from line in lines.Where(e => !e.tag.StartsWith("00"))
                           let match = dataFieldRegex.Match(line.contents)
                           select new { source = line, match }).Where(e => e.match.Success)
                select new XElement(ns + "datafield",
                    new XAttribute("tag", e.source.tag),
                    new XAttribute("ind1", e.match.Groups["i1"].Value),
                    new XAttribute("ind2", e.match.Groups["i2"].Value),
                    GetSubfields(e.match));

            // The XElement constructor enumerates controlFields and dataFields here, so the
            // deferred queries and their regex matches run at this point.
            var metadata = new XElement(ns + "record",
                new XAttribute("type", "Bibliographic"),
                new XAttribute("format", "RUSMARC"),
                leader,
                controlFields,
                dataFields);
            return metadata;
        }

        /// <summary>
        /// Pairs code and value captures by index. Each repetition of the subfield group adds
        /// exactly one code capture and one value capture, so the i-th entries belong together.
        /// </summary>
        private IEnumerable<XElement> GetSubfields(Match match)
        {
            const String subFieldElementName = "subfield";
            for (int i = 0; i < match.Groups["subfield"].Captures.Count; i++)
            {
                yield return new XElement(Namespaces.Marc21 + subFieldElementName,
                    new XAttribute("code", match.Groups["code"].Captures[i]),
                    match.Groups["value"].Captures[i]);
            }
        }
    }
}
