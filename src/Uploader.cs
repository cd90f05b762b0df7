  /*
   * Uploads one build artifact as a multipart/form-data POST and reports its progress back to an
   * artifacts service. Main checks the arguments, puts the type, comment and access token into
   * form fields and calls HttpUploadFile. HttpUploadFile reads the artifact list from artifactsUrl
   * and takes the first path. It builds the whole request body in memory with CreateMemoryStream
   * and streams that body to the upload url. While it writes, and once the server responds, it
   * posts Progress JSON through ReportProgress. Exit codes are 0 for success, 1 for bad usage or
   * an UploaderException, 3 for a WebException and 2 for anything else.
   */
  using System;
  using System.Collections.Specialized;
  using System.Net;
  using System.IO;
  using Newtonsoft.Json;

  internal class Uploader
  {
    /// <summary>
    /// Writes each form field as its own part, then the file part with the file's bytes, then the
    /// closing delimiter. The full body stays in memory, so the caller can use its Length as the
    /// Content-Length.
    /// </summary>
    private static MemoryStream CreateMemoryStream(string file, string boundary, string paramName,
                                                   string contentType, NameValueCollection nvc)
    {
      MemoryStream mstream = new MemoryStream();
      BinaryWriter writer = new BinaryWriter(mstream);

      byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
      string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
      foreach (string key in nvc.Keys) {
        writer.Write(boundarybytes, 0, boundarybytes.Length);
        string formitem = string.Format(headerTemplate, key, nvc[key]);
        byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
        writer.Write(formitembytes, 0, formitembytes.Length);
      }
      // This delimiter follows the last field, or is the only one when nvc is empty, and opens the
      // file part.
      writer.Write(boundarybytes, 0, boundarybytes.Length);

      string filetemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
      // The filename is the path exactly as it was given, directories included.
      string fileHeader = string.Format(filetemplate, paramName, file, contentType);
      byte[] fileheaderbytes = System.Text.Encoding.UTF8.GetBytes(fileHeader);
      writer.Write(fileheaderbytes, 0, fileheaderbytes.Length);

      FileStream fileStream = null;
      byte[] buffer = new byte[4096];
      int bytesRead = 0;
      try {
        fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
        while ( (bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0 )
        {
          writer.Write(buffer, 0, bytesRead);
        }
      } catch (Exception exception) {
        // Any failure to open or read the file becomes an UploaderException, so Main exits with 1.
        throw new UploaderException("Cannot open and read file " + file, exception);
      } finally {
        if (fileStream != null)
          fileStream.Close();
        fileStream = null;
      }

      // The "--" after the boundary marks the end of the multipart body.
      byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
      writer.Write(trailer, 0, trailer.Length);

      writer.Flush();
      // Rewinds the stream so the read loop in HttpUploadFile starts at the first byte.
      mstream.Position = 0;
      return mstream;
    }

    /// <summary>
    /// Posts the current Progress as JSON to artifactsUrl + "/SetProgress" on the same WebClient
    /// that fetched the artifact list. Any failure becomes an UploaderException.
    /// </summary>
    private static void ReportProgress(WebClient client, Progress progress, string artifactsUrl) {
      try {
        client.UploadString(artifactsUrl + "/SetProgress", JsonConvert.SerializeObject(progress));
      } catch (Exception exception) {
        throw new UploaderException("Cannot ReportProgress to " + artifactsUrl, exception);
      }
    }

    public static void HttpUploadFile(string url, string artifactsUrl, string paramName, string contentType, NameValueCollection nvc)
    {
      WebClient syncClient = new WebClient();
      string file = "";
      string data = "";
      try {
        data = syncClient.DownloadString(artifactsUrl);
        Artifacts artifacts = JsonConvert.DeserializeObject<Artifacts>(data);
        // Only the first path is uploaded. An empty array throws here and is reported as a
        // deserialize failure.
        file = artifacts.paths[0];
      } catch (WebException e) {
        throw new UploaderException("Cannot access " + artifactsUrl, e);
      } catch (Exception exception) {
        throw new UploaderException("Cannot deserialize Artifacts from " + artifactsUrl, exception);
      }

      Progress progress = new Progress();
      // MinValue makes sure the first chunk always triggers a progress report.
      DateTime lastProgressReport = DateTime.MinValue;

      Console.WriteLine(String.Format("Uploading {0} to {1}", file, url));
      // The boundary is 27 dashes plus the current tick count in hex; for example, 255 ticks gives
      // "ff".
      string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
      var content = CreateMemoryStream(file, boundary, paramName, contentType, nvc);

      HttpWebRequest request = null;
      Stream rs;
      try {
        request = WebRequest.Create(url) as HttpWebRequest;
        // Write buffering is off, so this length must equal the bytes written below; it comes from
        // the in-memory body.
        request.ContentLength = content.Length;
        request.AllowWriteStreamBuffering = false;
        request.ContentType = "multipart/form-data; boundary=" + boundary;
        request.Method = "POST";
        request.KeepAlive = true;
        request.Credentials = System.Net.CredentialCache.DefaultCredentials;
        rs = request.GetRequestStream();
      } catch (Exception exception) {
        throw new UploaderException("Cannot access " + url, exception);
      }

      byte[] buffer = new byte[4096];
      int bytesRead = 0;
      int totalBytesRead = 0;
      while ( (bytesRead = content.Read(buffer,0,buffer.Length)) != 0 )
      {
        totalBytesRead += bytesRead;
        // For example, 4096 bytes read out of 10000 gives 0.4096.
        progress.progress = (float)totalBytesRead / content.Length;
        // Reports at most about once per second, and always before the chunk itself is written.
        if (DateTime.Now - lastProgressReport > TimeSpan.FromSeconds(1.0)) {
          ReportProgress(syncClient, progress, artifactsUrl);
          lastProgressReport = DateTime.Now;
        }
        rs.Write(buffer, 0, bytesRead);
      }
      rs.Close();

      WebResponse wresp = null;
      Console.WriteLine("Get Response");
      try
      {
        wresp = request.GetResponse();
        Stream stream2 = wresp.GetResponseStream();
        StreamReader reader2 = new StreamReader(stream2);
        // success is set only when GetResponse returns without throwing, and status holds the
        // server's reply.
        progress.success = true;
        progress.status = reader2.ReadToEnd();
        wresp.Close();
        ReportProgress(syncClient, progress, artifactsUrl);
      }
      // A failure without a response, such as a lost connection, goes to the handler below. Both
      // handlers rethrow after reporting, so Main does not exit 0 for a failed upload.
      catch(WebException exception) when (exception.Response != null)
      {
        Console.WriteLine("Error uploading file" + exception);
        // The error response body becomes the status, while success stays false.
        Stream stream = exception.Response.GetResponseStream();
        StreamReader streamReader = new StreamReader(stream);
        progress.status = streamReader.ReadToEnd();
        ReportProgress(syncClient, progress, artifactsUrl);
        if (wresp != null) {
          wresp.Close();
          wresp = null;
        }
        throw;
      }
      catch(Exception exception)
      {
        Console.WriteLine("Error uploading file" + exception);
        // No server body is available here, so a fixed status is reported instead.
        progress.status = "Upload failed";
        ReportProgress(syncClient, progress, artifactsUrl);
        if (wresp != null) {
          wresp.Close();
          wresp = null;
        }
        throw;
      }
      finally
      {
        request = null;
      }
    }

    public static int Main(string[] args)
    {
      if (args.Length != 4 && args.Length != 5) {
        Console.Error.WriteLine("Usage: Uploader artifacts_url url access_token upload_type comment");
        return 1;
      }

      try {
        string artifactsUrl = args[0];
        string url = args[1];
        string access_token = args[2];
        string uploadType = args[3];
        // The comment is optional and is empty when only four arguments are given.
        string comment = args.Length == 5 ? args[4] : "";
        var nvc = new NameValueCollection();
        nvc.Add("type", uploadType);
        nvc.Add("comment", comment);
        nvc.Add("access_token", access_token);
        HttpUploadFile(url, artifactsUrl, "asset", "application/octet-stream", nvc);
      } catch (UploaderException exception) {
        Console.Error.WriteLine(exception.Message);
        return 1;
      } catch (System.Net.WebException webException) {
        // ResponseUri is read only when a response exists; a failure with no response prints
        // "<null>".
        string uri = webException.Response == null ? "<null>" : webException.Response.ResponseUri.ToString();
        Console.Error.WriteLine("WebException error: " + webException + " ResponseUri = " + uri);
        return 3;
      } catch (System.Exception exception) {
        Console.Error.WriteLine("Unhandled uploader error: " + exception);
        return 2;
      }

      return 0;
    }
  }
