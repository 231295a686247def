// Stand-in for the product-data SOAP web service (ProductData.asmx): see StandInServer.
// Start: dotnet run --project stubs/ProductDataServer [--urls http://127.0.0.1:5080] [--data products.json]
// then point the client at it: PRODUCTDATA_ENDPOINT=http://127.0.0.1:5080/services/ProductData.asmx
await ProductDataServer.StandInServer.Create(args).RunAsync();
