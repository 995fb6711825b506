using System;
using System.Threading;
using System.Threading.Tasks;

using AsyncTypes;

namespace Example {
  public static class Program {
    // Usage: dotnet run --project example -- URL SAVE_PATH
    public static async Task<int> Main(string[] args_) {
      var cancel = new CancellationTokenSource();
      Console.CancelKeyPress += (_, e_) => {
        e_.Cancel = true; // Stay alive, so the download reports that it was cancelled
        cancel.Cancel();
      };

      // Reports are posted to the caller's context, as a UI thread has one
      SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
      var final = new TaskCompletionSource();
      bool ok = await FileDownloader.FileDownloader.StartDownload(
        args_[0], args_[1], cancel.Token, TimeSpan.FromSeconds(30),
        (state_, message_, total_, received_) => {
          Console.WriteLine($"{state_} {message_} {received_}/{total_}");
          if (state_ != State.Busy)
            final.TrySetResult();
        });

      // The final report may run after the call returns
      await final.Task;
      return ok ? 0 : 1;
    }
  }
}
