/*
 * Check three support types on their own: SOLNOTECPolling's backoff next to SOLNOTECTimer's single
 * firing, PCQueue's refusal after Stop, and SOLNOTECHttp's record of status and answers against a
 * local HttpListener that serves three requests and then stops.
 */
using SOLNOTEC.Support;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SOLNOTEC.Tests
{
  public class SupportTests
  {
    [Fact]
    public void PollingBacksOffToItsMaximumAndTimerFiresOnce()
    {
      var ticks = new ConcurrentQueue<DateTime>();
      var errors = 0;
      // The first tick throws and is counted once through onException. Every later tick calls
      // Failed, which lengthens the interval up to backoffMaximum.
      var polling = new SOLNOTECPolling { backoffMaximum = 2, onException = (_, __) => errors++ };
      polling.onTimedout = () =>
      {
        ticks.Enqueue(DateTime.UtcNow);
        if (ticks.Count == 1)
          throw new InvalidOperationException();
        polling.Failed();
      };
      var calls = 0;
      var once = new SOLNOTECTimer(() => Interlocked.Increment(ref calls), 1, false, false);
      // A timer disposed before it fires adds nothing, so calls ends at 1, from once alone.
      new SOLNOTECTimer(() => Interlocked.Increment(ref calls), 1, false, false).Dispose();
      polling.Start(1);

      // Intervals of 1, 1, then 2 after the first Failed, then 2 again at the maximum.
      Assert.True(Host.WaitFor(() => ticks.Count >= 4));
      polling.Dispose();
      var t = ticks.ToArray();
      // Comparing ratios rather than fixed times keeps the check loose against scheduling jitter.
      Assert.True((t[2] - t[1]).TotalMilliseconds > 1.5 * (t[1] - t[0]).TotalMilliseconds);
      Assert.True((t[3] - t[2]).TotalMilliseconds < 1.5 * (t[2] - t[1]).TotalMilliseconds);
      Assert.Equal(1, errors);
      Assert.Equal(1, calls);
      once.Dispose();
    }

    [Fact]
    public void QueueRefusesOnceStopped()
    {
      var queue = new PCQueue<int>("queue", ThreadPriority.Normal, 10);
      Assert.True(queue.TryEnqueue(1));
      queue.Stop(false);
      Assert.False(queue.TryEnqueue(2));
    }

    [Fact]
    public async Task HttpRecordsAnswersAndTheLackOfOne()
    {
      // Binding to port 0 asks the system for a free port, which the listener then takes.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      var port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      var listener = new HttpListener();
      listener.Prefixes.Add($"http://127.0.0.1:{port}/");
      listener.Start();
      var server = Task.Run(() =>
      {
        for (var i = 0; i < 3; i++)
        {
          var context = listener.GetContext();
          var body = new StreamReader(context.Request.InputStream).ReadToEnd();
          var path = context.Request.Url.AbsolutePath;
          context.Response.StatusCode = path == "/bot/missing" ? 404 : 200;
          var answer = System.Text.Encoding.UTF8.GetBytes(path == "/bot/post" ? body : "{\"a\":1}");
          context.Response.OutputStream.Write(answer);
          context.Response.Close();
        }
      });

      var http = new SOLNOTECHttp(false, true);
      // Link refuses a relative address.
      Assert.False(http.Link("api/bot", 5, "application/json"));
      Assert.True(http.Link($"http://127.0.0.1:{port}/bot/", 5, "application/json"));
      Assert.Equal(1, http.getJSON<Dictionary<string, int>>("ok", 1)["a"]);
      Assert.True(http.Succeeded);
      Assert.Equal("hi", http.postString("post", "hi", null, "text/plain"));
      // A 404 still counts as answered, but not as succeeded.
      http.getString("missing", 1);
      Assert.True(http.Answered);
      Assert.False(http.Succeeded);
      Assert.Equal(404, http.Status);

      await server;
      listener.Stop();
      // With the listener stopped nothing answers, so the call returns null and NoAnswerReason
      // says why.
      Assert.Null(http.getString("ok", 2));
      Assert.False(http.Answered);
      Assert.NotEmpty(http.NoAnswerReason);
      http.Dispose();
    }
  }
}
