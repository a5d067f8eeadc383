using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Model.WireProtocol;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent
{
	/// <summary>
	/// Reads fixed-size blocks from the memory-mapped files in one process folder, oldest name
	/// first, and deletes each file once it is fully read.
	/// </summary>
	public class FileReceiverWorker : LoggingReceiverBase
	{
		public bool Completed;
		private const int IdleSleepMilliseconds = 10;
		private const int BlockSize = 32768;
		private const int DataBlockCount = 2048;
		/// <summary>
		/// 32768 * 2048 = 67,108,864 bytes, the size each backing file is mapped at.
		/// </summary>
		private const int FileSize = (BlockSize * DataBlockCount);
		/// <summary>
		/// The write and read block counters are 32-bit integers stored at these byte offsets in
		/// the mapped file, shared with the writer.
		/// </summary>
		private const int WritePositionOffset = 279;
		private const int ReadPositionOffset = 283;
		private readonly string _processFolder;
		private readonly int _processId;
		private byte[] _readBuffer = new byte[BlockSize];
		private DateTime _lastTouch;
		private bool _running;
		private bool _processEnded;
		private MemoryMappedFile _currentWorkingMap;

		public FileReceiverWorker(int processId, string processFolder, bool rawMode, bool recordMode, string outputFolder, IOutputLogger outputLogger)
			: base(outputFolder, outputLogger, rawMode, recordMode)
		{
			_processId = processId;
			_processFolder = processFolder;
		}

		/// <summary>
		/// Exits as soon as the folder has no files, which sets Completed and lets FileReceiver
		/// remove this worker and try to delete the folder.
		/// </summary>
		public void Execute()
		{
			Completed = false;
			_running = true;

			MemoryMappedViewAccessor currentWorkingView = null;
			string currentWorkingFile = null;

			while (_running)
			{
				// Do we need to find a new file?
				if (_currentWorkingMap == null)
				{
					// Names are sorted ordinally so the first file is processed first; the file
					// name also forms part of the map name.
					var availableFiles = Directory.GetFiles(_processFolder).OrderBy(f => f).ToList();

					if (availableFiles == null || availableFiles.Count == 0)
					{
						// Nothing new to do at the moment
						break;
					}

					Logger?.WriteLine("[{0}] Located {1} candidate files in {2}, selecting {3}", DateTime.Now.ToString("HH:mm:ss.fff"), availableFiles.Count, _processFolder, availableFiles[0]);
					currentWorkingFile = availableFiles[0];
					currentWorkingView = CreateOrOpenMap(currentWorkingFile);
					_lastTouch = DateTime.UtcNow;
				}

				var readData = TryReadNextSegment(currentWorkingView);

				if (readData != null)
				{
					// Got data from the file - reset the idle counter
					if (readData.Payload != null)
					{
						_lastTouch = DateTime.UtcNow;
						HandlePayload(readData.Payload);
					}

					if (readData.IsEndOfFile)
					{
						Logger?.WriteLine("[{0}] Closing {1} as we reached the end of the file", DateTime.Now.ToString("HH:mm:ss.fff"), currentWorkingFile);
						Close(currentWorkingFile, currentWorkingView);
					}
				}
				else
				{
					// If the process has ended, and we've read all the data from the file, we can save CPU time by closing it
					if (_processEnded)
					{
						Logger?.WriteLine("[{0}] Closing {1} due to a null read and the process has ended", DateTime.Now.ToString("HH:mm:ss.fff"), currentWorkingFile);
						Close(currentWorkingFile, currentWorkingView);
					}

					// We haven't got anything from the file - see if the process is still around
					// We don't want to be constantly checking the status, so do it every 10 seconds only
					var elapsedSinceTouch = DateTime.UtcNow - _lastTouch;

					// A process is probed at most once every 10 seconds of inactivity; a
					// successful probe resets the idle clock.
					if (elapsedSinceTouch.TotalSeconds >= 10.0)
					{
						// Process should be there
						try
						{
							// GetProcessById throws ArgumentException when no process has that ID,
							// which is treated as the process having exited.
							Process.GetProcessById(_processId);
							_lastTouch = DateTime.UtcNow;
						}
						catch (ArgumentException)
						{
							// Process has exited, close the file
							_processEnded = true;
							Logger?.WriteLine("[{0}] Closing {1} due to idle timeout, process has ended", DateTime.Now.ToString("HH:mm:ss.fff"), currentWorkingFile);
							Close(currentWorkingFile, currentWorkingView);
						}
					}
				}

				Thread.Sleep(IdleSleepMilliseconds);
			}

			// A file still mapped when Stop ends the loop is released here, but not deleted.
			currentWorkingView?.Dispose();
			_currentWorkingMap?.Dispose();
			Completed = true;
		}

		protected override void OnCommandRecieved(ICommand command)
		{
			// Check for the disconnect heartbeat from the profiler agent
			switch (command.Type)
			{
				case CommandType.ProcessDisconnecting:
					_processEnded = true;
					break;
			}
		}

		/// <summary>
		/// The view and map must be disposed before File.Delete, otherwise the open mapping keeps
		/// the file locked.
		/// </summary>
		private void Close(string currentWorkingFile, MemoryMappedViewAccessor view)
		{
			// Dispose of the current file
			view.Dispose();
			_currentWorkingMap.Dispose();
			_currentWorkingMap = null;

			// Give it a moment - if it's the last file then closing it is quite pointless anyway, it will be removed when the profiled process ends
			Thread.Sleep(IdleSleepMilliseconds);

			// Try to close the file
			try
			{
				File.Delete(currentWorkingFile);
			}
			catch (IOException e)
			{
				Logger?.WriteLine("[{0}] Could not close {1}: {2}", DateTime.Now.ToString("HH:mm:ss.fff"), currentWorkingFile, e.Message);
			}
		}

		/// <summary>
		/// Returns null when no unread block is available, and a result with only IsEndOfFile when
		/// the read counter has passed the last block.
		/// </summary>
		private DataBlockReadResult TryReadNextSegment(MemoryMappedViewAccessor view)
		{
			if (view == null)
			{
				return null;
			}

			var writePosition = view.ReadInt32(WritePositionOffset);
			var readPosition = view.ReadInt32(ReadPositionOffset);

			if (readPosition >= DataBlockCount)
			{
				// Current file is at the end
				return new DataBlockReadResult { IsEndOfFile = true };
			}

			if (readPosition < writePosition)
			{
				var result = new DataBlockReadResult();

				// Data available to read, read it into the full block buffer
				view.ReadArray((readPosition * BlockSize), _readBuffer, 0, BlockSize);
				// The first two bytes of each block hold the payload length, and that length
				// includes those two bytes; a zero length advances past the block without a
				// payload.
				var usedPayloadBytes = BitConverter.ToInt16(_readBuffer, 0);

				// If we've got a payload size, extract that part of the buffer and place it into a new buffer of the correct size
				if (usedPayloadBytes > 0)
				{
					result.Payload = new byte[usedPayloadBytes];
					Array.Copy(_readBuffer, 0, result.Payload, 0, usedPayloadBytes);
					Logger?.WriteLine("[{0}] Read {1} bytes from block {2}", DateTime.Now.ToString("HH:mm:ss.fff"), usedPayloadBytes, readPosition);
				}

				// Advance our read position counter
				readPosition++;
				// The read counter is written back into the shared file so the writer can see
				// which blocks have been consumed.
				view.Write(ReadPositionOffset, readPosition);

				// If this is the very last block, we're also in need of a new file
				if (readPosition == DataBlockCount)
				{
					result.IsEndOfFile = true;
				}

				return result;
			}

			return null;
		}

		/// <summary>
		/// Joins the writer's live map by name when it exists, and otherwise maps the file
		/// directly, for example one left behind by an ended process.
		/// </summary>
		private MemoryMappedViewAccessor CreateOrOpenMap(string filePath)
		{
			// For process 1234 and file "0001.dat" the map name is "1234:0001".
			var mapName = string.Format("{0}:{1}", _processId, Path.GetFileNameWithoutExtension(filePath));

			// We take advantage of the fact that there's only two files to check by using try/catch
			_currentWorkingMap = null;

			try
			{
				_currentWorkingMap = MemoryMappedFile.OpenExisting(mapName, MemoryMappedFileRights.ReadWrite);
				Logger?.WriteLine("[{0}] Opened active memory map {1} backed by {2}", DateTime.Now.ToString("HH:mm:ss.fff"), mapName, filePath);
			}
			catch (FileNotFoundException)
			{
				_currentWorkingMap = MemoryMappedFile.CreateFromFile(new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite), mapName, FileSize, MemoryMappedFileAccess.ReadWrite, null, HandleInheritability.None, false);
				Logger?.WriteLine("[{0}] Opened inactive memory map {1} backed by {2}", DateTime.Now.ToString("HH:mm:ss.fff"), mapName, filePath);
			}

			return _currentWorkingMap?.CreateViewAccessor(0, FileSize, MemoryMappedFileAccess.ReadWrite);
		}

		public void Stop()
		{
			_running = false;
		}
	}

	internal class DataBlockReadResult
	{
		public byte[] Payload { get; set; }
		public bool IsEndOfFile { get; set; }
	}
}
