// Stand-in for the product-data SOAP web service (ProductData.asmx). It answers, over SOAP 1.2 on
// this machine, the operations that ProductSelection.ProductService calls, from the catalog in
// products.json.
using System.Xml.Linq;

namespace ProductDataServer;

public static class StandInServer
{
    public const string Path = "/services/ProductData.asmx";
    private const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// Builds the server. Arguments: the usual ASP.NET Core ones (--urls) and --data with the catalog
    /// file (default: products.json beside the program).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);

        string dataFile = builder.Configuration["data"] ?? System.IO.Path.Combine(AppContext.BaseDirectory, "products.json");
        Catalog catalog = Catalog.Load(dataFile);

        WebApplication app = builder.Build();
        app.MapPost(Path, async (HttpRequest request) =>
        {
            XDocument envelope = await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted);
            (int status, XDocument reply) = Soap.Dispatch(envelope, catalog);
            return Results.Text(reply.Declaration + reply.ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8", System.Text.Encoding.UTF8, status);
        });
        return app;
    }
}
