// Stand-in for the licence server NASBar activates and validates keys at (Product.LsApi, overridable by
// NASBAR_LS_API): POST <base>/activate and <base>/validate with a form field license_key. It ALWAYS refuses:
// every key is unknown, so the answer (HTTP 404, JSON) says activated/valid = false with an error and no
// license_key or meta, the shape the client reads. It grants nothing and keeps no keys.
public static class LicenseServer
{
    public static async Task Run(int port, string[] args)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls("http://127.0.0.1:" + port);
        var app = b.Build();
        app.MapPost("/{**path}", async (HttpRequest req, string path) =>
        {
            string op = (path ?? "").TrimEnd('/').Split('/').Last();
            if (op != "activate" && op != "validate") return Results.NotFound();
            var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
            string key = form?["license_key"].ToString() ?? "";
            string error = key.Length == 0 ? "The license key field is required." : "license_key not found.";
            var answer = new Dictionary<string, object>
            {
                [op == "activate" ? "activated" : "valid"] = false,
                ["error"] = error, ["license_key"] = null, ["instance"] = null, ["meta"] = null,
            };
            return Results.Json(answer, statusCode: key.Length == 0 ? 400 : 404);
        });
        await app.RunAsync();
    }
}
