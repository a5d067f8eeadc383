/*
 * Runs rgc's diagnostic session commands against a local S3 endpoint, then checks the folders left
 * under Diagnostics and the objects uploaded. The constructor writes an agent.log for sessions to
 * collect, prepares the environment rgc runs with, and makes sure the session bucket exists.
 * CreateSession and AssertUploaded are shared by the tests that need an existing session or a
 * finished upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Amazon.Runtime;
using Amazon.S3;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Xunit;

namespace Mindscape.Elrolix.Agent.Common.Tests
{
  /// <summary>
  /// The session commands run in rgc against the S3 stand-in (moto's server on 127.0.0.1:5000, which
  /// the test command starts) and record the agent stream from the multicast group.
  /// </summary>
  public class DiagnosticSessionTests : IDisposable
  {
    private const string S3Endpoint = "http://127.0.0.1:5000";
    private readonly TemporaryFolder _folder = new TemporaryFolder();
    private readonly Dictionary<string, string> _settings;
    /// <summary>
    /// Path-style addressing with fixed credentials points the client at the local endpoint rather
    /// than at a bucket host name. The AWS_ entries below give rgc the same endpoint and
    /// credentials.
    /// </summary>
    private readonly AmazonS3Client _s3Client = new AmazonS3Client(new BasicAWSCredentials("test", "test"), new AmazonS3Config { ServiceURL = S3Endpoint, ForcePathStyle = true });

    public DiagnosticSessionTests()
    {
      // Sessions copy this file, and the first test checks the copy's content.
      File.WriteAllText(_folder.Combine("agent.log"), "agent log line");
      _settings = new Dictionary<string, string>
      {
        { "Elrolix_LogDirectoryPath", _folder.Path },
        // No agent listens here, which the sessions put up with.
        { "Elrolix_AgentManagementListeningPort", "2711" },
        { "AWS_ACCESS_KEY_ID", "test" },
        { "AWS_SECRET_ACCESS_KEY", "test" },
        { "AWS_REGION", "us-east-1" },
        { "AWS_ENDPOINT_URL_S3", S3Endpoint },
        { "AWS_EC2_METADATA_DISABLED", "true" }
      };
      // xUnit builds a new instance for each test, so the bucket is only created if no earlier
      // test has made it already.
      if (_s3Client.ListBuckets().Buckets.All(b => b.BucketName != LoggingSessionManager.SessionBucketName))
      {
        _s3Client.PutBucket(LoggingSessionManager.SessionBucketName);
      }
    }

    public void Dispose()
    {
      _s3Client.Dispose();
      _folder.Dispose();
    }

    private string SessionsFolder => _folder.Combine("Diagnostics");

    /// <summary>
    /// Runs a one-second session and gives its id.
    /// </summary>
    private string CreateSession()
    {
      var result = RgcProcess.Run(_settings, "-start-diagnostic", "1");
      Assert.Equal(0, result.Item1);
      // The id is the run of 14 digits rgc prints after "Session".
      return Regex.Match(result.Item2, @"Session (\d{14}) is recording").Groups[1].Value;
    }

    private void AssertUploaded(string sessionId)
    {
      // The object key is the session id, and the local Diagnostics folder must be empty once the
      // upload is done.
      Assert.True(_s3Client.GetObjectMetadata(LoggingSessionManager.SessionBucketName, sessionId).ContentLength > 0);
      Assert.Empty(Directory.GetFileSystemEntries(SessionsFolder));
    }

    [Fact]
    public void StartDiagnosticRecordsTheAgentStreamIntoItsSession()
    {
      using (var rgc = new RgcProcess(_settings, "-start-diagnostic", "2"))
      {
        // The multicast command is handed to WaitForOutput, and its process id 555 is what the
        // session's agent-stream.log must contain.
        rgc.WaitForOutput("ended.", () => Multicast.Send(Multicast.Command(1, 555)));
        Assert.Equal(0, rgc.WaitForExit());
      }

      // Exactly one session folder may exist: the one this run created.
      var session = Assert.Single(Directory.GetDirectories(SessionsFolder));
      Assert.Contains("ProcessDisconnecting from process 555", File.ReadAllText(Path.Combine(session, "agent-stream.log")));
      Assert.Equal("agent log line", File.ReadAllText(Path.Combine(session, "agent.log")));
    }

    [Fact]
    public void ListDiagnosticsShowsTheSessionAsNumberOne()
    {
      var sessionId = CreateSession();

      var result = RgcProcess.Run(_settings, "-list-diagnostics");

      Assert.Contains("Found 1 session(s):", result.Item2);
      // Sessions are numbered from 1 in tab-separated columns, which is what lets
      // -upload-diagnostic 1 in the next test refer to the session just made.
      Assert.Contains("[1]\t" + sessionId + "\t", result.Item2);
    }

    [Fact]
    public void UploadDiagnosticByNumberPackagesUploadsAndDeletesTheSession()
    {
      var sessionId = CreateSession();

      // Here 1 is the session's list number, not its id.
      var result = RgcProcess.Run(_settings, "-upload-diagnostic", "1");

      Assert.Equal(0, result.Item1);
      Assert.Contains("Creating session package for " + sessionId + ".", result.Item2);
      Assert.Contains("Session uploaded successfully.", result.Item2);
      AssertUploaded(sessionId);
    }

    [Fact]
    public void DeleteDiagnosticByIdRemovesTheSession()
    {
      var sessionId = CreateSession();

      // Unlike the upload test, this passes the 14-digit id itself.
      var result = RgcProcess.Run(_settings, "-delete-diagnostic", sessionId);

      Assert.Contains("Deleted session " + sessionId + ".", result.Item2);
      Assert.Empty(Directory.GetFileSystemEntries(SessionsFolder));
    }

    [Fact]
    public void AutoDiagnosticEndsWithItsSessionUploadedAndGone()
    {
      // One command records, packages, uploads and removes the session, so the id has to be taken
      // from its own output.
      var result = RgcProcess.Run(_settings, "-auto-diagnostic", "1");

      Assert.Equal(0, result.Item1);
      AssertUploaded(Regex.Match(result.Item2, @"Session (\d{14}) is recording").Groups[1].Value);
    }

    [Fact]
    public void UnknownSessionIsNotFound()
    {
      // A well-formed 14-digit id that matches no session folder.
      var result = RgcProcess.Run(_settings, "-upload-diagnostic", "19990101000000");

      Assert.Contains("Session not found.", result.Item2);
    }
  }
}
