// Stand-in for Login with Amazon (POST /auth/o2/token) and the two Selling Partner API operations
// that clsSellingPartner calls: searchCatalogItems (Catalog Items 2022-04-01) and getItemOffersBatch
// (Product Pricing v0). It is not Amazon's service. It accepts the credentials named by the
// environment variables SPAPI_CLIENT_ID, SPAPI_CLIENT_SECRET, SPAPI_ACCESS_KEY, SPAPI_SECRET_KEY and
// SPAPI_REFRESH_TOKEN, checks each SP-API call's access token and AWS Signature Version 4, and
// computes every answer from data/catalog.json, data/offers.json and the request.
// Start: dotnet run --project stubs/SpApiStub -- --urls http://127.0.0.1:5080
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SpApiStub;
using System;
using System.Threading.Tasks;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
WebApplication app = builder.Build();

clsStubServer server = new clsStubServer();
app.MapPost("/auth/o2/token", (Func<HttpContext, Task<IResult>>)server.Token);
app.MapGet("/catalog/2022-04-01/items", (Func<HttpContext, Task<IResult>>)server.SearchCatalogItems);
app.MapPost("/batches/products/pricing/v0/itemOffers", (Func<HttpContext, Task<IResult>>)server.GetItemOffersBatch);
app.Run();
