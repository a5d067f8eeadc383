/*
 * Manages stored diagnostic sessions: creating, listing, finding by id or number, packaging,
 * deleting and uploading. An upload can take an optional callback that receives S3 transfer
 * progress.
 */
using System;
using System.Collections.Generic;
using Amazon.S3.Model;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
  public interface ILoggingSessionManager
  {
    ILoggingSession CreateNewSession(IOutputLogger informationOutputLogger);

    IList<SessionDetail> ListSessions();

    SessionDetail GetSession(string sessionIdOrIndex);

    void ConvertSessionToPackage(SessionDetail session);

    void DeleteSession(SessionDetail session);

    void UploadSession(SessionDetail session);

    void UploadSession(SessionDetail session, Action<TransferProgressArgs> progressFunc);
  }
}
