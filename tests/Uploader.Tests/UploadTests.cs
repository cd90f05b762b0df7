/*
 * Runs Uploader.Main end to end against UploadServiceApp, which is hosted in-process on a free
 * loopback port for each test. That server lists artifact paths, appends each SetProgress body to
 * the shared reports list, and saves uploaded assets under the temp folder's received subfolder.
 * xUnit builds a fresh instance per test and calls Dispose afterwards, so every test gets its own
 * folder and report list. The tests check exit codes (0 for success, 1 for bad arguments or
 * failure before upload, 3 for a refused or dropped upload), the saved bytes, and the first and
 * last JSON progress reports.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
    // Urls shows the OS-chosen port only after Start has bound it, so this read must come after
    // Start.
    return stub.Urls.First();
  }

  private string WriteFile(string name, int length)
  {
    var bytes = new byte[length];
    // Seeding with the length makes the content repeatable, and files of different sizes get
    // different bytes.
    new Random(length).NextBytes(bytes);
    string path = Path.Combine(folder, name);
    File.WriteAllBytes(path, bytes);
    return path;
  }

  /// <summary>
  /// Last throws on an empty list, so this is called only after Main has run.
  /// </summary>
  private Progress LastReport() => JsonConvert.DeserializeObject<Progress>(reports.Last());

  public void Dispose()
  {
    // stub stays null if the test never started the server, and the null check then skips stopping
    // it.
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
    // Only the first listed path is uploaded, even though two are listed.
    Assert.False(File.Exists(Path.Combine(Received, "second.bin")));
    var firstReport = JsonConvert.DeserializeObject<Progress>(reports.First());
    Assert.False(firstReport.success);
    // The first report is not yet a success but already has a progress above zero.
    Assert.InRange(firstReport.progress, float.Epsilon, 1.0f);
    var last = LastReport();
    Assert.True(last.success);
    Assert.Equal(1.0f, last.progress);
    // The status echoes the server's reply text, with type and comment taken from Main's fourth
    // and fifth arguments.
    Assert.Equal("Stored 10000 bytes of type nightly with comment \"built today\" at " + saved, last.status);
  }

  [Fact]
  public void WrongArgumentCountReturnsOne()
  {
    Assert.Equal(1, Uploader.Main(new[] { "http://127.0.0.1:1/artifacts", "http://127.0.0.1:1/upload", "token" }));
  }

  [Theory]
  [InlineData("unreachable")]
  [InlineData("empty paths")]
  [InlineData("missing file")]
  public void FailureBeforeUploadReturnsOneAndUploadsNothing(string failure)
  {
    string url = failure == "empty paths" ? StartStub() : StartStub(Path.Combine(folder, "missing.bin"));
    string artifactsUrl = url + "/artifacts";
    if (failure == "unreachable") {
      // Binding port 0 and then stopping leaves a port that had no listener, so the artifacts
      // request cannot connect.
      var closed = new TcpListener(IPAddress.Loopback, 0);
      closed.Start();
      artifactsUrl = "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/artifacts";
      closed.Stop();
    }

    Assert.Equal(1, Uploader.Main(new[] { artifactsUrl, url + "/upload", "token", "nightly" }));
    // Only the /upload handler creates Received, so its absence shows that no upload arrived.
    Assert.False(Directory.Exists(Received));
    Assert.Empty(reports);
  }

  [Fact]
  public void RefusedUploadReportsTheErrorBody()
  {
    string url = StartStub(WriteFile("first.bin", 100));

    // An empty token makes the server answer 401 with "Empty access_token", and Main returns 3.
    Assert.Equal(3, Uploader.Main(new[] { url + "/artifacts", url + "/upload", "", "nightly" }));
    Assert.False(Directory.Exists(Received));
    Assert.False(LastReport().success);
    Assert.Equal("Empty access_token", LastReport().status);
  }

  [Fact]
  public async Task ConnectionClosedWithoutAnswerReportsUploadFailed()
  {
    string url = StartStub(WriteFile("first.bin", 100));
    var server = new TcpListener(IPAddress.Loopback, 0);
    server.Start();
    var dropper = Task.Run(() => {
      // Reads the whole request, then closes the connection without an answer.
      using var client = server.AcceptTcpClient();
      var stream = client.GetStream();
      var request = new List<byte>();
      string head;
      // Reads byte by byte until the blank line that ends the HTTP headers.
      while ((head = Encoding.ASCII.GetString(request.ToArray())).IndexOf("\r\n\r\n") < 0)
        request.Add((byte)stream.ReadByte());
      var length = head.Split("\r\n").First(line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
      // Consumes the whole body so the close happens only after the uploader has sent everything.
      stream.ReadExactly(new byte[int.Parse(length.Split(':')[1])]);
    });
    string uploadUrl = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/upload";

    Assert.Equal(3, Uploader.Main(new[] { url + "/artifacts", uploadUrl, "token", "nightly" }));
    await dropper;
    server.Stop();
    Assert.False(LastReport().success);
    Assert.Equal("Upload failed", LastReport().status);
  }
}
