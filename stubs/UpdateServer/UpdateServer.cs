// Stand-in for WelriVio's game update server, which cannot be had here: it serves a release folder
// (manifest.json, status.json, news.json, packs and files) over HTTP with ASP.NET Core's static files,
// which answer Range requests with 206. Usage: UpdateServer [folder, default ../release from its project folder] [address].
using Microsoft.Extensions.FileProviders;

namespace WelriVio.Stubs;

public static class UpdateServer
{
    public static void Main(string[] args)
    {
        using var app = Start(args.Length > 0 ? args[0] : "../release",
            args.Length > 1 ? args[1] : "http://127.0.0.1:5080");
        app.WaitForShutdown();
    }

    public static WebApplication Start(string folder, string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true
        });
        app.Start();
        return app;
    }
}
