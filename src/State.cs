/*
 * Lists the states a download report can carry; success ends Idle.
 */
namespace AsyncTypes {
  public enum State {
    Idle,
    Busy,
    Error,
    Cancelled
  }
}
