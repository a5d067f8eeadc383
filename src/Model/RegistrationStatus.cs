/*
 * Outcome of registering with the agent. The connector reports ConnectionError when the socket
 * fails.
 */
namespace Mindscape.Elrolix.Agent.Common.Model
{
  public enum RegistrationStatus
  {
    Unknown = 0,
    Registered = 1,
    Deregistered = 2,
    ConnectionError = 3,
    ServerError = 4,
    ServerErrorNotFound = 5,
    ServerErrorDenied = 6,
    ServerErrorInvalidApiKey = 7,
    ServerErrorMismatchedRegistrationHash = 8,
  }
}
