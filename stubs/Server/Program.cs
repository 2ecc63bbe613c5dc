// Stands in for the analytics server: starts the parts on loopback with a self-signed certificate.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Server;

// All parts share this one process and one server certificate and are told apart only by port; the
// real server runs the engine, repository and proxy as separate services.
var options = ServerOptions.Parse(args);
var store = new AppStore(options.DataFolder);
X509Certificate2 certificate = SelfSignedCertificate.Create();
X509Certificate2 clientCertificate = ClientCertificate.LoadOrCreate(options.DataFolder, options.ClientPassword);

var builder = WebApplication.CreateBuilder();
builder.Services.AddSingleton(store);
ManagementService.AddServices(builder.Services, options.DataFolder);
builder.Services.AddSingleton(new TenantStore(options.DataFolder, store, options.ApiKeys, options.TenantUsers));
builder.Services.AddSingleton(new UserStore(options.DataFolder));
builder.Services.AddSingleton(new ReloadTaskStore(options.DataFolder));
builder.Services.AddSingleton(new SignInStore(options.DataFolder));
foreach (string kind in RepositoryItemEndpoints.Kinds)
{
    builder.Services.AddSingleton(new ItemStore(options.DataFolder, kind));
}
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(options.EnginePort, listen => listen.UseHttps(certificate));
    kestrel.ListenLocalhost(options.ManagementPort);
    if (options.UpdatePort != 0)
    {
        kestrel.ListenLocalhost(options.UpdatePort);
    }
    if (options.TenantPort != 0)
    {
        kestrel.ListenLocalhost(options.TenantPort, listen => listen.UseHttps(certificate));
    }
    // The repository and proxy take only the client certificate written into the data folder.
    var clientLogin = new HttpsConnectionAdapterOptions
    {
        ServerCertificate = certificate,
        ClientCertificateMode = ClientCertificateMode.RequireCertificate,
        ClientCertificateValidation = (sent, chain, errors) => sent.Thumbprint == clientCertificate.Thumbprint,
        // A TLS session resumed here on another port confuses the listener that takes no client certificate.
        OnAuthenticate = (connection, ssl) => ssl.AllowTlsResume = false
    };
    kestrel.ListenLocalhost(options.RepositoryPort, listen => listen.UseHttps(clientLogin));
    kestrel.ListenLocalhost(options.ProxyPort, listen => listen.UseHttps(clientLogin));
    if (options.JwtPort != 0)
    {
        kestrel.ListenLocalhost(options.JwtPort, listen => listen.UseHttps(certificate));
    }
    if (options.SignInProxyPort != 0)
    {
        kestrel.ListenLocalhost(options.SignInProxyPort, listen => listen.UseHttps(certificate));
    }
    if (options.SignInPort != 0)
    {
        kestrel.ListenLocalhost(options.SignInPort);
    }
});

var app = builder.Build();
if (options.TenantPort != 0)
{
    TenantEndpoints.UseApiKeys(app, options.TenantPort);
}
VirtualProxy.Use(app, options);
SignInProxy.Use(app, options);
SignInService.Use(app, options);
EngineEndpoints.UsePrefixedPaths(app);
ManagementService.Use(app, options.ManagementPort);
Repository.UseRequestChecks(app, options.RepositoryPort, options.ProxyPort);
app.UseRouting();
EngineEndpoints.Map(app);
RepositoryEndpoints.Map(app);
RepositoryAppEndpoints.Map(app, options.DataFolder);
RepositoryReloadEndpoints.Map(app);
RepositoryItemEndpoints.Map(app);
RepositoryItemWriteEndpoints.Map(app, options.DataFolder);
RepositoryReloadTaskWriteEndpoints.Map(app);
RepositoryObjectEndpoints.Map(app);
ProxyEndpoints.Map(app);
if (options.UpdatePort != 0)
{
    UpdateSource.Map(app, options);
}
if (options.TenantPort != 0)
{
    TenantEndpoints.Map(app, options.TenantPort);
}
Console.WriteLine($"Engine documents on https://localhost:{options.EnginePort}/, repository on {options.RepositoryPort}, proxy on {options.ProxyPort} (client certificate {Path.GetFullPath(Path.Combine(options.DataFolder, ClientCertificate.FileName))}), data in {Path.GetFullPath(options.DataFolder)}");
Console.WriteLine($"Management service on http://localhost:{options.ManagementPort}/QMS/Service");
if (options.JwtPort != 0)
{
    Console.WriteLine($"Virtual proxy with the JWT login on https://localhost:{options.JwtPort}/{options.JwtPrefix}/");
}
if (options.SignInProxyPort != 0 || options.SignInPort != 0)
{
    Console.WriteLine($"Sign-in proxy on https://localhost:{options.SignInProxyPort}/, sign-in service on http://localhost:{options.SignInPort}/");
}
app.Run();
