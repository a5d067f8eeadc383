/*
 * Creates, lists, packages, deletes and uploads diagnostic sessions, each named by the local time
 * of its creation in yyyyMMddHHmmss form. CreateNewSession makes the folder and hands it to a
 * LoggingSession. ListSessions rebuilds each session's number and creation time from the folder
 * names alone. ConvertSessionToPackage zips the folder and sets SessionPackage, which
 * UploadSession reads, so a session is packaged before it is uploaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Mindscape.Elrolix.Agent.Common.Agent;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
  /// <summary>
  /// Keeps each diagnostic session in a folder under the agent's log directory, in Diagnostics, named
  /// by its creation time; its package is a zip beside the folder. Packages are uploaded to one
  /// bucket, under the session id.
  /// </summary>
  public class LoggingSessionManager : ILoggingSessionManager
  {
    public const string SessionBucketName = "elrolix-diagnostic-sessions";
    /// <summary>
    /// The fixed-width digits sort as text in time order, which ListSessions relies on for its
    /// numbering.
    /// </summary>
    private const string SessionIdFormat = "yyyyMMddHHmmss";
    private readonly IAgentConfiguration _configuration;
    private readonly AgentConnector _agentConnector;
    private readonly Func<IAmazonS3> _s3ClientFactory;
    private readonly string _sessionsFolder;

    /// <summary>
    /// The S3 client is created only for an upload, since creating one looks for credentials.
    /// </summary>
    public LoggingSessionManager(IAgentConfiguration configuration, AgentConnector agentConnector, Func<IAmazonS3> s3ClientFactory)
    {
      _configuration = configuration;
      _agentConnector = agentConnector;
      _s3ClientFactory = s3ClientFactory;
      _sessionsFolder = Path.Combine(configuration.LogDirectoryPath, "Diagnostics");
    }

    public ILoggingSession CreateNewSession(IOutputLogger informationOutputLogger)
    {
      // Two sessions created in the same second get the same id, and CreateDirectory then returns
      // the existing folder.
      var sessionId = DateTime.Now.ToString(SessionIdFormat);
      var sessionFolder = Directory.CreateDirectory(Path.Combine(_sessionsFolder, sessionId)).FullName;
      return new LoggingSession(sessionId, sessionFolder, _configuration, _agentConnector, informationOutputLogger);
    }

    /// <summary>
    /// Sessions in creation order, numbered from 1.
    /// </summary>
    public IList<SessionDetail> ListSessions()
    {
      if (!Directory.Exists(_sessionsFolder))
      {
        return new List<SessionDetail>();
      }

      // Every folder under Diagnostics must be named in the id format, since ParseExact throws on
      // any other name. Numbers are positions in this order, so deleting an older session
      // renumbers the later ones.
      return Directory.GetDirectories(_sessionsFolder)
        .Select(Path.GetFileName)
        .OrderBy(id => id, StringComparer.Ordinal)
        .Select((id, index) => new SessionDetail
        {
          SessionId = id,
          SessionNumber = index + 1,
          CreatedOn = DateTime.ParseExact(id, SessionIdFormat, CultureInfo.InvariantCulture),
          SessionPackage = File.Exists(GetPackagePath(id)) ? new FileInfo(GetPackagePath(id)) : null
        })
        .ToList();
    }

    public SessionDetail GetSession(string sessionIdOrIndex)
    {
      var sessions = ListSessions();
      int sessionNumber;
      // An exact id wins; otherwise the text is read as a number. For example "2" matches no id
      // and gives the second session, while a 14-digit string that matches no id overflows
      // int.TryParse and yields null.
      return sessions.FirstOrDefault(s => s.SessionId == sessionIdOrIndex)
        ?? (int.TryParse(sessionIdOrIndex, out sessionNumber) ? sessions.FirstOrDefault(s => s.SessionNumber == sessionNumber) : null);
    }

    public void ConvertSessionToPackage(SessionDetail session)
    {
      var packagePath = GetPackagePath(session.SessionId);
      // ZipFile.CreateFromDirectory throws if the target file exists, so an older package is
      // deleted first; the zip lies beside the folder, so it never includes itself.
      File.Delete(packagePath);
      ZipFile.CreateFromDirectory(Path.Combine(_sessionsFolder, session.SessionId), packagePath);
      session.SessionPackage = new FileInfo(packagePath);
    }

    public void DeleteSession(SessionDetail session)
    {
      var sessionFolder = Path.Combine(_sessionsFolder, session.SessionId);
      if (Directory.Exists(sessionFolder))
      {
        Directory.Delete(sessionFolder, true);
      }
      File.Delete(GetPackagePath(session.SessionId));
    }

    public void UploadSession(SessionDetail session)
    {
      UploadSession(session, null);
    }

    public void UploadSession(SessionDetail session, Action<TransferProgressArgs> progressFunc)
    {
      // A new client is created for each upload and is disposed with the transfer utility when
      // Upload returns.
      using (var s3Client = _s3ClientFactory())
      using (var transferUtility = new TransferUtility(s3Client))
      {
        var request = new TransferUtilityUploadRequest
        {
          BucketName = SessionBucketName,
          Key = session.SessionId,
          FilePath = session.SessionPackage.FullName
        };
        if (progressFunc != null)
        {
          request.UploadProgressEvent += (sender, progress) => progressFunc(progress);
        }
        transferUtility.Upload(request);
      }
    }

    private string GetPackagePath(string sessionId)
    {
      return Path.Combine(_sessionsFolder, sessionId + ".zip");
    }
  }
}
