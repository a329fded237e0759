using System.Xml.Linq;

namespace Hi.Common.XmlUtils
{
    public interface IMakeXmlSource
    {
        XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly);
    }

    public interface IToXElement
    {
        XElement ToXElement();
    }

    /// <summary>Builds an object from its XML element.</summary>
    public delegate object XGenerator(XElement src, string baseDirectory, string relFile, IProgress<object> progress, params object[] res);

    /// <summary>The generators of objects from XML, keyed by element name.</summary>
    public class XFactory
    {
        public static XFactory Default { get; } = new();

        public Dictionary<string, XGenerator> Generators { get; } = new();
    }
}
