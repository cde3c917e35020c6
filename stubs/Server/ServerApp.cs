// Stands in for the game server: builds the web app, loads the world and maps every file's routes.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace GameServer;

public static class ServerApp
{
    /// <summary>Folder with world.json, placeholder.gltf and optional i18n/{group}.{lang}.json catalogs.</summary>
    public static readonly string DataDir = FindData();

    /// <summary>
    /// Extra arguments besides ASP.NET Core's own (--urls …): --offer-update VERSION ZIPFILE, --world FILE.
    /// The world is registered as a service: app.Services.GetRequiredService&lt;World&gt;().
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var rest = new List<string>();
        string seed = Path.Combine(DataDir, "world.json");
        Offer offer = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--offer-update" && i + 2 < args.Length)
            {
                var zip = Path.GetFullPath(args[i + 2]);
                using (var s = File.OpenRead(zip))
                    offer = new Offer(args[i + 1], zip, Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(), new FileInfo(zip).Length);
                i += 2;
            }
            else if (args[i] == "--world" && i + 1 < args.Length) seed = args[++i];
            else rest.Add(args[i]);
        }
        var world = World.Load(seed);
        var builder = WebApplication.CreateBuilder(rest.ToArray());
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(world);
        var app = builder.Build();

        // Routes: every file of the stand-in adds its Map call here.
        app.UseWebSockets();
        ApiCore.Map(app, world, offer);
        ApiBase.Map(app, world);
        ApiSocial.Map(app, world);
        MapRoom.Map(app, world);
        ApiWindows.Map(app, world);
        ApiShop.Map(app, world);
        return app;
    }

    static string FindData([CallerFilePath] string source = "")
    {
        var built = Path.Combine(AppContext.BaseDirectory, "Data");
        return File.Exists(Path.Combine(built, "world.json")) ? built : Path.Combine(Path.GetDirectoryName(source), "Data");
    }
}
