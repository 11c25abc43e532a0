using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace Solverel.Vivaldi.Library
{
    /// <summary>
    /// Runs a record through each stylesheet in turn; a stylesheet is the resource named after its
    /// type, with the extension ".xslt".
    /// </summary>
    public class XslMetadataTransformer
    {
        private readonly XslCompiledTransform[] transforms;

        public XslMetadataTransformer(Type[] stylesheets)
        {
            transforms = stylesheets.Select(type =>
            {
                var transform = new XslCompiledTransform();
                using (var reader = XmlReader.Create(type.Assembly.GetManifestResourceStream(type, type.Name + ".xslt")))
                    transform.Load(reader);
                return transform;
            }).ToArray();
        }

        public XElement Transform(XElement source)
        {
            foreach (var transform in transforms)
            {
                var result = new XDocument();
                using (var writer = result.CreateWriter())
                    transform.Transform(source.CreateReader(), writer);
                source = result.Root;
            }
            return source;
        }
    }
}
