/*
 * Checks StartDownload end to end against an HttpListener on the loopback address. Serve picks a
 * free port and answers each request with a test handler on its own pool task. Download sets or
 * clears the current SynchronizationContext, cancels at the first Busy report when given a token
 * source, and returns the result with the first non-Busy report. The tests cover completion into
 * missing folders, cancellation mid-transfer, and refused, empty or late responses.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AsyncTypes;
using Xunit;

namespace DownloadTests {
  public class DownloadTests {
    // Serves each request with handle_ from 127.0.0.1 at a free port.
    static HttpListener Serve(Func<HttpListenerContext, Task> handle_, out string url_) {
      // Port 0 makes the OS assign a free port; the probe is stopped so HttpListener can bind that
      // port.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      url_ = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
      probe.Stop();
      var listener = new HttpListener();
      listener.Prefixes.Add(url_);
      listener.Start();
      // Accepts forever; each request runs on its own task, so a slow handler never holds up the
      // next request.
      _ = Task.Run(async () => {
        while (true) {
          var ctx = await listener.GetContextAsync();
          _ = Task.Run(async () => {
            // Closing the response ends the body; exceptions, such as a client leaving mid-write,
            // are ignored.
            try { await handle_(ctx); ctx.Response.Close(); } catch (Exception) { }
          });
        }
      });
      return listener;
    }

    // Calls StartDownload as a UI thread would (as a console app, without context_), and waits for
    // its final (non-Busy) report.
    static async Task<(bool, (State, string, long, long))> Download(
      string from_, string saveTo_, CancellationTokenSource cancel_ = null, double timeoutSeconds_ = 10,
      bool context_ = true) {
      var final = new TaskCompletionSource<(State, string, long, long)>();
      SynchronizationContext.SetSynchronizationContext(context_ ? new SynchronizationContext() : null);
      bool ok = await FileDownloader.FileDownloader.StartDownload(from_, saveTo_,
        cancel_?.Token ?? CancellationToken.None, TimeSpan.FromSeconds(timeoutSeconds_),
        (state_, message_, total_, received_) => {
          // Cancelling at the first Busy report makes cancellation land during the transfer;
          // without a source this does nothing.
          if (state_ == State.Busy) cancel_?.Cancel();
          else final.TrySetResult((state_, message_, total_, received_));
        });
      // WaitAsync throws TimeoutException if no final report arrives within 10 s.
      return (ok, await final.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// The fresh GUID folder means neither parent directory exists yet.
    /// </summary>
    static string NewPath() =>
      Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "new", "file.bin");

    [Fact]
    public async Task DownloadsIntoNewFolders() {
      // Seed 1 gives the same 300 KiB (307,200 bytes) on every run.
      var data = new byte[300 * 1024];
      new Random(1).NextBytes(data);
      using var server = Serve(async ctx_ => {
        ctx_.Response.ContentLength64 = data.Length;
        await ctx_.Response.OutputStream.WriteAsync(data);
      }, out var url);
      var saveTo = NewPath();

      var (ok, last) = await Download(url + "file.bin", saveTo);

      Assert.True(ok);
      Assert.Equal((State.Idle, "Complete", (long)data.Length, (long)data.Length), last);
      Assert.Equal(data, File.ReadAllBytes(saveTo));
      // A console app or a pool thread has no SynchronizationContext: the reports still arrive.
      Assert.Equal((true, last), await Download(url + "file.bin", NewPath(), context_: false));
    }

    [Fact]
    public async Task CancelsDuringTransfer() {
      // Trickles until the client goes, for at most 10 s.
      using var server = Serve(async ctx_ => {
        // Promises 1 MiB but sends at most 400 × 64 = 25,600 bytes over about 10 s, so the
        // transfer is still running when it is cancelled.
        ctx_.Response.ContentLength64 = 1 << 20;
        for (int i = 0; i < 400; i++) {
          await ctx_.Response.OutputStream.WriteAsync(new byte[64]);
          await Task.Delay(25);
        }
      }, out var url);

      var (ok, last) = await Download(url + "slow.bin", NewPath(), new CancellationTokenSource());

      Assert.False(ok);
      Assert.Equal((State.Cancelled, "Canceled"), (last.Item1, last.Item2));
    }

    [Fact]
    public async Task ReportsRefusals() {
      using var server = Serve(async ctx_ => {
        // Only /missing gets 404; /empty gets a 200 with an empty body.
        if (ctx_.Request.Url.AbsolutePath == "/missing") ctx_.Response.StatusCode = 404;
        if (ctx_.Request.Url.AbsolutePath == "/late") await Task.Delay(3000);
        ctx_.Response.ContentLength64 = 0;
      }, out var url);

      Assert.Equal((false, (State.Error, "Failed to make a connection to " + url + "missing", 0L, 0L)),
        await Download(url + "missing", NewPath()));
      Assert.Equal((false, (State.Error, "Requested file " + url + "empty is empty", 0L, 0L)),
        await Download(url + "empty", NewPath()));
      // The 3 s delay exceeds the 0.3 s timeout, so the call is expected to throw rather than
      // report.
      await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Download(url + "late", NewPath(), null, 0.3));
    }
  }
}
