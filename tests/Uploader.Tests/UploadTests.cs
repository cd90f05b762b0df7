using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using UploadService;
using Xunit;

public class UploadTests : IDisposable
{
  private readonly string folder = Directory.CreateTempSubdirectory().FullName;
  private readonly List<string> reports = new List<string>();
  private WebApplication stub;

  private string Received => Path.Combine(folder, "received");

  /// <summary>Starts the stand-in on a free loopback port and returns its URL.</summary>
  private string StartStub(params string[] files)
  {
    stub = UploadServiceApp.Create("http://127.0.0.1:0", Received, files, reports);
    stub.Start();
    return stub.Urls.First();
  }

  private string WriteFile(string name, int length)
  {
    var bytes = new byte[length];
    new Random(length).NextBytes(bytes);
    string path = Path.Combine(folder, name);
    File.WriteAllBytes(path, bytes);
    return path;
  }

  private Progress LastReport() => JsonConvert.DeserializeObject<Progress>(reports.Last());

  public void Dispose()
  {
    stub?.StopAsync().Wait();
    Directory.Delete(folder, true);
  }

  [Fact]
  public void UploadsFirstListedFileAndReportsProgress()
  {
    string first = WriteFile("first.bin", 10000);
    string second = WriteFile("second.bin", 10);
    string url = StartStub(first, second);

    int code = Uploader.Main(new[] { url + "/artifacts", url + "/upload", "token", "nightly", "built today" });

    Assert.Equal(0, code);
    string saved = Path.Combine(Received, "first.bin");
    Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(saved));
    Assert.False(File.Exists(Path.Combine(Received, "second.bin")));
    var firstReport = JsonConvert.DeserializeObject<Progress>(reports.First());
    Assert.False(firstReport.success);
    Assert.InRange(firstReport.progress, float.Epsilon, 1.0f);
    var last = LastReport();
    Assert.True(last.success);
    Assert.Equal(1.0f, last.progress);
    Assert.Equal("Stored 10000 bytes of type nightly with comment \"built today\" at " + saved, last.status);
  }
}
