using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using AsyncTypes;

namespace FileDownloader {
  public class FileDownloader {
    /// <summary>
    /// This is static, so all downloads share one throttle window, and one download's post can
    /// suppress another's.
    /// </summary>
    private static DateTime m_LastPost = DateTime.MinValue;
    public static async Task<bool> StartDownload(
      string from_,
      string saveTo_,
      CancellationToken cancelToken_,
      TimeSpan timeout_,
      Action<State, string, long, long> progress_) {
      // Captured before the first await, because ConfigureAwait(false) lets the rest of the method
      // run on pool threads, and every report must reach the caller's context. A caller without
      // one (a console app, a pool thread) gets its reports on pool threads.
      var sc = SynchronizationContext.Current ?? new SynchronizationContext();

      using (var http = new System.Net.Http.HttpClient()) {
        http.Timeout = timeout_;

        // First get the Headers via ResponseHeadersRead
        using var response = await http.SendAsync(
          new System.Net.Http.HttpRequestMessage(
            System.Net.Http.HttpMethod.Get, from_),
          System.Net.Http.HttpCompletionOption.ResponseHeadersRead,
          cancelToken_).ConfigureAwait(false);

        if (response.IsSuccessStatusCode == false) {
          if (progress_ != null) {
            sc.Post(_ => {
              progress_(State.Error, "Failed to make a connection to " + from_, 0, 0);
            }, null);
          }
          return false;
        }

        // See if we have anything to download
        long bytesTotal = response.Content.Headers.ContentLength ?? 0;
        // A missing Content-Length counts as 0, so responses without a length are rejected as
        // empty.
        if (bytesTotal <= 0) {
          if (progress_ != null) {
            sc.Post(_ => {
              progress_(State.Error, "Requested file " + from_ + " is empty", 0, 0);
            }, null);
          }
          return false;
        }

        long bytesReceived = 0;
        // An 81920-byte buffer.
        byte[] bytes = new byte[1024 * 80];
        using Stream contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);

        // Create any missing directories along the way
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(saveTo_)));

        // FileMode.Create overwrites any existing file at saveTo_.
        using (FileStream fs = new FileStream(saveTo_, FileMode.Create, FileAccess.Write)) {
          int bytesRead = 0;

          // Download file in chunks of bytes, report progress, repeat until done or canceled
          while (true) {
            if (cancelToken_.IsCancellationRequested) {
              if (progress_ != null) {
                sc.Post(_ => {
                  progress_(State.Cancelled, "Canceled", bytesTotal, bytesReceived);
                }, null);
              }
              return false;
            }

            bytesRead = await contentStream.ReadAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            if (bytesRead <= 0)
              break; // We are done

            await fs.WriteAsync(bytes, 0, bytesRead).ConfigureAwait(false);
            bytesReceived += bytesRead;
            if (progress_ != null) {
              //Don't post progress too often
              var time = DateTime.Now;
              // Reports at most once per 500 ms. For example, 600 ms since the last post reports,
              // while 400 ms skips.
              if (time - m_LastPost > TimeSpan.FromMilliseconds(1000d / 2)) {
                sc.Post(_ => {
                  // The lambda captures bytesReceived itself, so it reports the count at the time
                  // the callback runs, which may be later than when it was posted.
                  progress_(State.Busy, "", bytesTotal, bytesReceived);
                }, null);
                m_LastPost = time;
              }
            }
          }
        }

        // Report success
        if (progress_ != null) {
          sc.Post(_ => {
            progress_(State.Idle, "Complete", bytesTotal, bytesReceived);
          }, null);
        }

        return true;
      }
    }

  }
}
