// Stand-in for the web folder NASBar's self-update reads (Product.UpdateUrl, overridable by NASBAR_UPDATE_URL):
// it serves latest.json and the NASBar-Setup-x.y.z.exe that latest.json names, as plain files from the folder
// given as its first argument. A path is looked up by its file name in that folder, read at each request,
// so files put there, changed or removed while it runs are served as they are then; a missing file is 404.
public static class UpdateServer
{
    public static async Task Run(int port, string[] args)
    {
        string dir = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls("http://127.0.0.1:" + port);
        var app = b.Build();
        app.MapGet("/{**path}", (string path) =>
        {
            string f = Path.Combine(dir, Path.GetFileName(path ?? ""));
            if (Path.GetFileName(f).Length == 0 || !File.Exists(f)) return Results.NotFound();
            return Results.Bytes(File.ReadAllBytes(f), f.EndsWith(".json") ? "application/json" : "application/octet-stream");
        });
        await app.RunAsync();
    }
}
