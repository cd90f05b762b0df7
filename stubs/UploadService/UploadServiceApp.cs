// Stand-in for the two outside servers that the uploader talks to, the artifacts service and the
// upload server, which can't be had here: a small working replacement for runs and tests only.

namespace UploadService;

public static class UploadServiceApp
{
  public static int Main(string[] args)
  {
    if (args.Length < 2) {
      Console.Error.WriteLine("Usage: UploadService listen_url received_folder [file ...]");
      return 1;
    }
    var app = Create(args[0], args[1], args.Skip(2), new List<string>());
    app.Start();
    Console.WriteLine("UploadService listening on " + string.Join(", ", app.Urls));
    app.WaitForShutdown();
    return 0;
  }

  /// <summary>
  /// GET /artifacts lists the full paths of files, POST /artifacts/SetProgress adds each report to
  /// reports as it comes, POST /upload saves the asset file in receivedFolder.
  /// </summary>
  public static WebApplication Create(string url, string receivedFolder, IEnumerable<string> files, List<string> reports)
  {
    var builder = WebApplication.CreateBuilder();
    builder.Logging.SetMinimumLevel(LogLevel.Warning);
    builder.WebHost.UseUrls(url);
    var app = builder.Build();
    string[] paths = files.Select(Path.GetFullPath).ToArray();
    string received = Path.GetFullPath(receivedFolder);

    app.MapGet("/artifacts", () => Results.Json(new { paths }));
    app.MapPost("/artifacts/SetProgress", async (HttpRequest request) => {
      string report = await new StreamReader(request.Body).ReadToEndAsync();
      Console.WriteLine("SetProgress " + report.ReplaceLineEndings(" "));
      lock (reports)
        reports.Add(report);
    });
    app.MapPost("/upload", async (HttpRequest request) => {
      var form = await request.ReadFormAsync();
      if (string.IsNullOrEmpty(form["access_token"]))
        return Results.Text("Empty access_token", statusCode: 401);
      var asset = form.Files["asset"];
      Directory.CreateDirectory(received);
      string saved = Path.Combine(received, Path.GetFileName(asset.FileName));
      using (var stream = File.Create(saved))
        await asset.CopyToAsync(stream);
      return Results.Text($"Stored {asset.Length} bytes of type {form["type"]} with comment \"{form["comment"]}\" at {saved}");
    });
    return app;
  }
}
