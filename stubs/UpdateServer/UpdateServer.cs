// Stand-in for the launcher's update server (https://updates.example), which can't be had here.
// It serves the files of one folder under /updates/, exactly as they are, over HTTPS on
// 127.0.0.1:443 with a self-signed certificate for updates.example that it makes at start and
// trusts for the current user until it stops. The host name reaches this machine through a
// hosts-file line "127.0.0.1 updates.example".
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.FileProviders;

public static class UpdateServer
{
    public static void Main(string[] args)
    {
        using var app = Start(args.Length == 1 ? args[0] : throw new ArgumentException("Usage: UpdateServer FOLDER"));
        app.WaitForShutdown();
    }

    public static WebApplication Start(string folder)
    {
        var request = new CertificateRequest("CN=updates.example", ECDsa.Create(), HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("updates.example");
        request.CertificateExtensions.Add(names.Build());
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // The root store takes the public part only; .NET on Linux trusts what it holds.
        var trusted = X509CertificateLoader.LoadCertificate(certificate.RawData);
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite)) store.Add(trusted);

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            RequestPath = "/updates",
            ServeUnknownFileTypes = true,
        });
        app.Lifetime.ApplicationStopped.Register(() =>
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
            store.Remove(trusted);
        });
        app.Start();
        return app;
    }
}
