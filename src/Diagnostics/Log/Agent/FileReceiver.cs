using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent
{
	/// <summary>
	/// Watches one folder per profiled process under the command stream root and runs one
	/// FileReceiverWorker thread per folder, keyed by the process ID parsed from the folder name.
	/// </summary>
	public class FileReceiver : ILoggingTraceReceiver
	{
		private readonly string _commandStreamFilePath;
		private readonly IOutputLogger _outputLogger;
		private readonly bool _rawMode;
		private readonly bool _recordMode;
		private readonly ConcurrentDictionary<int, FileReceiverWorker> _workers = new ConcurrentDictionary<int, FileReceiverWorker>();
		private bool _running;

		public FileReceiver(string commandStreamFilePath, bool rawMode, bool recordMode, IOutputLogger logger)
		{
			_commandStreamFilePath = commandStreamFilePath;
			_outputLogger = logger;
			_rawMode = rawMode;
			_recordMode = recordMode;
		}

		/// <summary>
		/// Blocks the calling thread and polls every 100 ms until Dispose clears _running.
		/// </summary>
		public void Execute()
		{
			var recordingOutputFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recordings");
			if (_recordMode)
			{
				if (!Directory.Exists(recordingOutputFolder))
				{
					Directory.CreateDirectory(recordingOutputFolder);
				}

				_outputLogger?.WriteLine("Recording output folder:");
				_outputLogger?.WriteLine("    " + recordingOutputFolder);
				_outputLogger?.WriteLine();
			}

			_running = true;

			_outputLogger?.WriteLine("[{0}] Using File IPC, top level folder is {1}", DateTime.Now.ToString("HH:mm:ss.fff"), _commandStreamFilePath);

			if (!Directory.Exists(_commandStreamFilePath))
			{
				Directory.CreateDirectory(_commandStreamFilePath);
			}

			// Continually run each worker until completion, and remove any completed workers
			while (_running)
			{
				// The snapshot via ToList is taken because entries are removed from _workers
				// inside the loop.
				foreach (var completedWorker in _workers.Where(w => w.Value.Completed).ToList())
				{
					_workers.TryRemove(completedWorker.Key, out _);

					_outputLogger?.WriteLine("[{0}] Worker for process {1} has completed", DateTime.Now.ToString("HH:mm:ss.fff"), completedWorker.Key);

					// Try to remove the folder
					try
					{
						// Directory.Delete without recursion fails with IOException while the
						// folder still holds files, so the folder is kept until the worker has
						// deleted them all.
						Directory.Delete(Path.Combine(_commandStreamFilePath, completedWorker.Key.ToString()));
						_outputLogger?.WriteLine("[{0}] Removed process folder for process {1}", DateTime.Now.ToString("HH:mm:ss.fff"), completedWorker.Key);
					}
					catch (IOException e)
					{
						_outputLogger?.WriteLine("[{0}] Unable to remove folder for process {1}: {2}", DateTime.Now.ToString("HH:mm:ss.fff"), completedWorker.Key, e.Message);
					}
				}

				// Check for new folders in the target root folder
				var directories = Directory.GetDirectories(_commandStreamFilePath);

				foreach (var directory in directories)
				{
					// Get the process ID from the directory name
					var processId = 0;
					// Folders whose names do not parse as a number leave processId at 0 and are
					// skipped by the check below.
					int.TryParse(Path.GetFileNameWithoutExtension(directory), out processId);

					// Create a new worker if we don't have one for this process yet
					if (processId > 0 && !_workers.ContainsKey(processId))
					{
						_outputLogger?.WriteLine("[{0}] Monitoring new process folder {1}", DateTime.Now.ToString("HH:mm:ss.fff"), directory);

						var newWorker = new FileReceiverWorker(processId, directory, _rawMode, _recordMode, recordingOutputFolder, _outputLogger);

						// Add it and start it
						_workers.TryAdd(processId, newWorker);
						// The worker's folder is registered before the thread starts, so the next
						// poll cannot create a second worker for the same process.
						new Thread(newWorker.Execute).Start();
					}
				}

				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Only signals the loop and the workers to stop; worker threads finish their current
		/// iteration on their own.
		/// </summary>
		public void Dispose()
		{
			_running = false;

			foreach (var worker in _workers)
			{
				worker.Value.Stop();
			}
		}
	}
}
