// Stands in for the analytics server: starts the parts on loopback with a self-signed certificate.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Server;

var options = ServerOptions.Parse(args);
var store = new AppStore(options.DataFolder);
X509Certificate2 certificate = SelfSignedCertificate.Create();

var builder = WebApplication.CreateBuilder();
builder.Services.AddSingleton(store);
ManagementService.AddServices(builder.Services, options.DataFolder);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(options.EnginePort, listen => listen.UseHttps(certificate));
    kestrel.ListenLocalhost(options.ManagementPort);
    if (options.UpdatePort != 0)
    {
        kestrel.ListenLocalhost(options.UpdatePort);
    }
});

var app = builder.Build();
EngineEndpoints.UsePrefixedPaths(app);
ManagementService.Use(app, options.ManagementPort);
app.UseRouting();
EngineEndpoints.Map(app);
if (options.UpdatePort != 0)
{
    UpdateSource.Map(app, options);
}
Console.WriteLine($"Engine documents on https://localhost:{options.EnginePort}/, data in {Path.GetFullPath(options.DataFolder)}");
Console.WriteLine($"Management service on http://localhost:{options.ManagementPort}/QMS/Service");
app.Run();
