/*
 * A plain HTTP client for one server. Link takes the server's address; getString, postString and
 * getJSON send a request relative to it and record Succeeded (a 2xx answer), Answered (any HTTP
 * answer), Status and, when nothing answered, NoAnswerReason. No exception escapes a request.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SOLNOTEC.Support
{
  public class SOLNOTECHttp : IDisposable
  {
    public Action<string> onConsole;
    public Action<string, Exception> onException;

    public bool Succeeded { get; private set; }
    public bool Answered { get; private set; }
    public int Status { get; private set; }
    public string NoAnswerReason { get; private set; } = string.Empty;

    private readonly bool keepAlive;
    private readonly HttpClient client;
    private Uri server;
    private string contentType;

    public SOLNOTECHttp(bool keepAlive, bool followRedirects)
    {
      this.keepAlive = keepAlive;
      client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = followRedirects });
    }

    /// <summary>
    /// False for anything but an absolute http or https address.
    /// </summary>
    public bool Link(string url, int waitSeconds, string contentType)
    {
      onConsole?.Invoke("Http :: Link");
      if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        return false;
      server = uri;
      client.Timeout = TimeSpan.FromSeconds(waitSeconds);
      this.contentType = contentType;
      return true;
    }

    public string getString(string path, int attempts)
    {
      return send(() => new HttpRequestMessage(HttpMethod.Get, new Uri(server, path)), attempts);
    }

    public string postString(string path, string body, Dictionary<string, string> headers, string contentType)
    {
      return send(() =>
      {
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(server, path));
        request.Content = new StringContent(body ?? string.Empty, Encoding.UTF8);
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? this.contentType);
        foreach (var header in headers ?? new Dictionary<string, string>())
          request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return request;
      }, 1);
    }

    /// <summary>
    /// The answer decoded from JSON; default when the request did not succeed.
    /// </summary>
    public T getJSON<T>(string path, int attempts)
    {
      var text = getString(path, attempts);
      return Succeeded ? JsonConvert.DeserializeObject<T>(text) : default;
    }

    public void Dispose()
    {
      client.Dispose();
    }

    /// <summary>
    /// Tries up to attempts times while nothing answers.
    /// </summary>
    private string send(Func<HttpRequestMessage> make, int attempts)
    {
      Succeeded = false;
      Answered = false;
      Status = 0;
      NoAnswerReason = string.Empty;
      for (var i = 0; i < Math.Max(1, attempts) && !Answered; i++)
      {
        try
        {
          var request = make();
          request.Headers.ConnectionClose = !keepAlive;
          if (!string.IsNullOrEmpty(contentType))
            request.Headers.TryAddWithoutValidation("Accept", contentType);
          using var response = client.Send(request);
          Answered = true;
          Status = (int)response.StatusCode;
          Succeeded = response.IsSuccessStatusCode;
          return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch (Exception err)
        {
          NoAnswerReason = err.Message;
          onConsole?.Invoke("Http :: " + err.Message);
        }
      }
      return null;
    }
  }
}
