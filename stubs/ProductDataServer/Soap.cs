// Stand-in for the product-data SOAP web service: reads the SOAP request, runs the operation on the
// catalog and writes the document/literal wrapped reply the generated client expects
// (<OpResponse><OpResult>...</OpResult></OpResponse> in the service namespace).
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using ProductData;

namespace ProductDataServer;

internal static class Soap
{
    internal const string Ns = "http://productdata.example/services/productdata";
    private static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly ConcurrentDictionary<(Type, string), XmlSerializer> Serializers = new();

    internal static (int Status, XDocument Reply) Dispatch(XDocument envelope, Catalog catalog)
    {
        XElement op = envelope.Root!.Elements().First(e => e.Name.LocalName == "Body").Elements().First();
        var p = new Parameters(op);
        XNamespace ns = Ns;
        XElement response = new(ns + (op.Name.LocalName + "Response"));
        try
        {
            object? result = op.Name.LocalName switch
            {
                "GetBrands" => catalog.GetBrands(p.Enum<ProductTypes>("productType")),
                "GetBrandWithWebpages" => catalog.GetBrandWithWebpages(p.String("brandAcronym"), p.String("productGroup"), p.String("productType")),
                "GetWebPageItem" => catalog.GetWebPageItem(p.String("brandAcronym"), p.String("webpageName"), p.Int("webPageID")),
                "GetWebPages" => catalog.GetWebPages(p.String("brandAcronym"), p.String("productGroup"), p.String("productType"), p.String("series"), p.String("searchText")),
                "GetWebPagesWithFilters" => catalog.GetWebPagesWithFilters(p.String("brandAcronym"), p.Enum<ProductTypes>("productType"), p.String("series"), p.String("searchText"), p.Array<FilterByItem>("filters")),
                "GetWebPageFilters" => catalog.GetWebPageFilters(p.String("brandAcronym"), p.Enum<ProductTypes>("productType")),
                "GetProductImages" => catalog.GetProductImages(p.String("brandAcronym"), p.Array<string>("webPages"), p.Array<int>("webPageIDs"), p.Array<string>("series")),
                "GetOptionValues" => catalog.GetOptionValues(p.String("brandAcronym"), p.String("series"), p.String("webPageName"), p.Int("webPageID")),
                "GetPhotometryList" => catalog.GetPhotometryList(p.String("BrandAcronym"), p.String("Webpage"), p.Int("WebpageID"), p.Array<OptionValue>("optionValues"), p.String("searchText"), p.Int("maxResultCount"), p.Enum<SortOrderTypes>("sortOrder")),
                "GetPhotometryItem" => catalog.GetPhotometryItem(p.Int("photomID")),
                "GetCatalogs" => catalog.GetCatalogs(p.String("search"), p.Enum<SearchTypes>("searchType"), p.Int("maxResults")),
                _ => throw new NotSupportedException($"The stand-in does not answer {op.Name.LocalName}."),
            };
            // A null result leaves the Result element out, which the client reads as null.
            if (result != null)
                response.Add(Serialize(result, op.Name.LocalName + "Result"));
        }
        catch (Exception ex)
        {
            return (500, Envelope(new XElement(Soap12 + "Fault",
                new XElement(Soap12 + "Code", new XElement(Soap12 + "Value", "soap:Receiver")),
                new XElement(Soap12 + "Reason", new XElement(Soap12 + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), ex.Message)))));
        }

        return (200, Envelope(response));
    }

    private static XDocument Envelope(XElement content)
        => new(new XDeclaration("1.0", "utf-8", null),
               new XElement(Soap12 + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap12.NamespaceName),
                   new XElement(Soap12 + "Body", content)));

    private static XmlSerializer SerializerFor(Type type, string elementName)
        => Serializers.GetOrAdd((type, elementName), key => new XmlSerializer(key.Item1, new XmlRootAttribute(key.Item2) { Namespace = Ns }));

    private static XElement Serialize(object value, string elementName)
    {
        // Through text: an XDocument writer takes no base64 data (the IES file blob).
        using StringWriter text = new();
        SerializerFor(value.GetType(), elementName).Serialize(text, value);
        return XElement.Parse(text.ToString());
    }

    /// <summary>The operation's parameters, read by element name.</summary>
    private sealed class Parameters(XElement op)
    {
        private XElement? Find(string name) => op.Elements().FirstOrDefault(e => e.Name.LocalName == name);

        public string String(string name) => Find(name)?.Value ?? string.Empty;

        public int Int(string name) => int.TryParse(Find(name)?.Value, out int v) ? v : 0;

        public T Enum<T>(string name) where T : struct, System.Enum
            => System.Enum.TryParse(Find(name)?.Value, out T v) ? v : default;

        public T[] Array<T>(string name)
        {
            XElement? element = Find(name);
            if (element == null)
                return System.Array.Empty<T>();
            using XmlReader reader = element.CreateReader();
            return (T[])SerializerFor(typeof(T[]), name).Deserialize(reader)!;
        }
    }
}
