// Stand-in for the RLUS server (HL7/OMG Retrieve, Locate and Update Service), which can't be had here.
// It hosts the library's IRLUSRuntime and IRLUSAdministrative contracts over SOAP (SoapCore) at
// {RLUS_URL}RLUSRuntime.svc and {RLUS_URL}RLUSAdministrative.svc, both on one in-memory RlusStore.
// Start it with RLUS_URL set to a loopback address, e.g.
//   RLUS_URL=http://127.0.0.1:8730/ dotnet run --project stubs/RlusServer
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using RLUS.Proxy;
using SoapCore;

namespace RlusServer
{
    public static class RlusHost
    {
        public static void Main()
        {
            Build(Environment.GetEnvironmentVariable("RLUS_URL"), new RlusStore()).Run();
        }

        /// <summary>The server, listening on url and keeping its entries in store; not started.</summary>
        public static WebApplication Build(string url, RlusStore store)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Services.AddSoapCore();
            builder.Services.AddSingleton<IRLUSRuntime>(store);
            builder.Services.AddSingleton<IRLUSAdministrative>(store);

            WebApplication app = builder.Build();
            app.Urls.Add(url);
            ((IEndpointRouteBuilder)app).UseSoapEndpoint<IRLUSRuntime>("/RLUSRuntime.svc", new SoapEncoderOptions(), SoapSerializer.DataContractSerializer);
            ((IEndpointRouteBuilder)app).UseSoapEndpoint<IRLUSAdministrative>("/RLUSAdministrative.svc", new SoapEncoderOptions(), SoapSerializer.DataContractSerializer);
            return app;
        }
    }
}
