/*
 * Shared decoding for trace receivers. HandlePayload takes the bytes of one receive and, in raw
 * mode, prints them first. It splits a batch command into its commands and passes each one, or a
 * single command, to DecodePayload. DecodePayload parses the command, records it to disk in record
 * mode, logs it, and then calls the OnCommandRecieved hook. Receivers call InitializeRecording
 * before they start receiving, so the folder exists and its path is printed once.
 */
using System;
using System.IO;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Model.WireProtocol;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent
{
	public abstract class LoggingReceiverBase
	{
		/// <summary>
		/// Inside a batch payload, the first command starts 13 bytes in, after the batch header.
		/// </summary>
		protected const int BATCH_STARTING_OFFSET = 13;
		/// <summary>
		/// This flag is static, so all receivers in the process share it and the folder banner
		/// prints once. It is reset only when the folder had to be created.
		/// </summary>
		private static bool _recordingOutputFolderInitialized;
		private readonly IOutputLogger _outputLogger;
		private readonly string _recordingOutputFolder;
		private readonly bool _rawMode;
		private readonly bool _recordMode;

		protected LoggingReceiverBase(string recordingOutputFolder, IOutputLogger logger, bool rawMode, bool recordMode)
		{
			_recordingOutputFolder = recordingOutputFolder;
			_outputLogger = logger;
			_rawMode = rawMode;
			_recordMode = recordMode;
		}

		protected IOutputLogger Logger
		{
			get
			{
				return _outputLogger;
			}
		}

		protected void InitializeRecording()
		{
			if (_recordMode)
			{
				if (!Directory.Exists(_recordingOutputFolder))
				{
					Directory.CreateDirectory(_recordingOutputFolder);
					_recordingOutputFolderInitialized = false;
				}

				if (!_recordingOutputFolderInitialized)
				{
					Logger?.WriteLine("Recording output folder:");
					Logger?.WriteLine("    " + _recordingOutputFolder);
					Logger?.WriteLine();
					_recordingOutputFolderInitialized = true;
				}
			}
		}

		protected void HandlePayload(byte[] payload)
		{
			if (_rawMode)
			{
				Logger?.WriteLine("[{0}][{1}b]: {2}", DateTime.Now.ToString("HH:mm:ss.fff"), payload.Length, ReceiverUtils.PrintRawPayload(payload));
			}

			// Byte 2 holds the command type, after the two-byte size. Requiring more than 2 bytes
			// makes sure that index exists.
			if (payload.Length > 2 && payload[2] == (int)CommandType.Batch)
			{
				var batch = new BatchedCommand(payload);
				var offset = BATCH_STARTING_OFFSET;

				Logger?.WriteLine("[{0}]: Batch {1} received with {2} commands, full size including batch command headers: {3} bytes", DateTime.Now.ToString("HH:mm:ss.fff"), batch.Counter, batch.CommandCount, payload.Length);

				// For example, a batch payload of 33 bytes holding two commands of 10 bytes each
				// moves offset from 13 to 23 to 33. That ends exactly at the payload length, so no
				// warning is logged.
				for (var c = 0; c < batch.CommandCount; c++)
				{
					// First 2 bytes are the size of the command
					if (offset + 2 > batch.Payload.Length)
					{
						Logger?.WriteLine("[{0}]: Batch ended before command {1} of {2}", DateTime.Now.ToString("HH:mm:ss.fff"), c + 1, batch.CommandCount);
						break;
					}

					var size = BitConverter.ToInt16(batch.Payload, offset);
					// The size is read as a signed Int16, so values above 32767 come out negative.
					// Those, and sizes below the 2-byte size field or running past the buffer, end
					// the batch.
					if (size < 2 || size > batch.Payload.Length - offset)
					{
						Logger?.WriteLine("[{0}]: Invalid command size {1} in batch at offset {2}", DateTime.Now.ToString("HH:mm:ss.fff"), size, offset);
						break;
					}

					var subPayload = new byte[size];
					Array.Copy(batch.Payload, offset, subPayload, 0, size);
					offset = offset + size;

					var verifiedSize = BitConverter.ToInt16(subPayload, 0);
					if (verifiedSize == subPayload.Length)
					{
						DecodePayload(subPayload);
					}
					else
					{
						Logger?.WriteLine("[{0}]: Invalid packet in batch: {1}", DateTime.Now.ToString("HH:mm:ss.fff"), ByteUtils.GetHexValue(subPayload));
					}
				}

				// The offset falls short when the loop broke early. It also falls short when bytes
				// remain after the stated command count.
				if (offset != batch.Payload.Length)
				{
					Logger?.WriteLine("[{0}]: We missed part of a batch, expected: {1}, actual {2}", DateTime.Now.ToString("HH:mm:ss.fff"), batch.Payload.Length, offset);
				}
			}
			else
			{
				DecodePayload(payload);
			}
		}

		protected void DecodePayload(byte[] payload)
		{
			var command = CommandParser.Parse(payload);
			if (command == null)
			{
				// In raw mode these bytes were already printed by HandlePayload.
				if (!_rawMode)
				{
					Logger?.WriteLine("[{0}][{1}b]: Invalid call, payload was {2}", DateTime.Now.ToString("HH:mm:ss.fff"), payload.Length, ReceiverUtils.PrintRawPayload(payload));
				}
			}
			else
			{
				// The command is recorded before it is logged and before the hook runs, so a
				// subclass reacting to the command sees it already saved.
				RecordActivity(command.ProcessId, payload);

				if (!_rawMode)
				{
					Logger?.WriteLine("[{0}][{1}b]: {2}", DateTime.Now.ToString("HH:mm:ss.fff"), payload.Length, command.ToString());
				}

				OnCommandRecieved(command);
			}
		}

		/// <summary>
		/// FileReceiverWorker overrides this to notice a ProcessDisconnecting command.
		/// </summary>
		protected virtual void OnCommandRecieved(ICommand command)
		{
			// Not all receivers need to do this
		}

		protected void RecordActivity(int processId, byte[] payload)
		{
			if (_recordMode)
			{
				// Get directory
				var folder = Path.Combine(_recordingOutputFolder, processId.ToString());
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}

				// Commands from one process within the same local minute go to one file, named
				// with the yyyy-MM-dd-HH-mm pattern.
				var file = DateTime.Now.ToString("yyyy-MM-dd-HH-mm") + ".command";

				using (var f = File.OpenWrite(Path.Combine(folder, file)))
				{
					// OpenWrite does not truncate an existing file, so seeking to the end appends.
					// Payloads are written back to back, with no separator.
					f.Seek(0, SeekOrigin.End);
					f.Write(payload, 0, payload.Length);
					f.Flush();
					f.Close();
				}
			}
		}
	}
}
