using Microsoft.AspNetCore.Builder;
using Xunit;

namespace ProductSelection.Tests;

/// <summary>
/// Starts the product-data stand-in on a free port of this machine and points ProductService at it
/// through its setting.
/// </summary>
public sealed class StandInServerFixture : IAsyncLifetime
{
    private WebApplication app;

    public async Task InitializeAsync()
    {
        app = ProductDataServer.StandInServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        Environment.SetEnvironmentVariable("PRODUCTDATA_ENDPOINT", app.Urls.First() + ProductDataServer.StandInServer.Path);
    }

    public async Task DisposeAsync() => await app.DisposeAsync();
}
