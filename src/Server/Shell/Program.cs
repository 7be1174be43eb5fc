/*
 * Main installs the cipher settings, builds configuration, sets up file logging and JSON console
 * output, and then runs the web host. On Windows without an interactive session it runs as a
 * service. Otherwise it runs in the foreground until SIGINT or SIGTERM arrives. WebHostController
 * owns the service provider, web host and startup service controller, which Initialize creates
 * once. Stop tears these down in order (stop the host, dispose it, stop the startup services, stop
 * profiling), so each step runs even if an earlier one fails.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			// The key and IV are set before anything else, because TripleDesCipher throws if
			// either one is missing when it is used.
			CipherSettingsLoader.ApplyKey();
			CipherSettingsLoader.ApplyIv();

			// Command-line arguments are added after the JSON file, so they override matching keys
			// from appsettings.json.
			var configuration = new ConfigurationBuilder()
				.SetBasePath(Path.GetDirectoryName(MainAssembly.Current.Location)!)
				.AddJsonFile("appsettings.json", optional: true)
				.AddCommandLine(args)
				.Build();
			var appSettings = new GlobalAppSettings(configuration);
			var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
			ApplicationLog.Writer = fileLoggerWriter;
			ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
			// startTime is captured once, and the lambda passed on reports elapsed time measured
			// from this point.
			var startTime = DateTime.UtcNow;
			var webHostController = new WebHostController(appSettings, fileLoggerWriter, () => DateTime.UtcNow - startTime);

			// In this case ServiceBase.Run blocks until the service stops, and the signal handling
			// below is skipped.
			if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
			{
				ServiceBase.Run(new WebHostService(webHostController));
				return 0;
			}

			using var stopRequested = new ManualResetEventSlim();
			void OnSignal(PosixSignalContext context)
			{
				// Setting Cancel stops the runtime from ending the process right away, so control
				// returns to Main for an orderly Stop and Shutdown.
				context.Cancel = true;
				stopRequested.Set();
			}
			using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
			using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

			// If Start fails, the returned url is null, and the line below prints nothing after
			// the prefix.
			var url = webHostController.Initialize<Startup>(new ServerStartupArguments(args), [], start: true);
			Console.WriteLine("Listening on: " + url);
			// The main thread blocks here until either signal handler sets the event.
			stopRequested.Wait();

			webHostController.Stop("Stop signal received");
			webHostController.Shutdown();
			return 0;
		}
	}

	public class WebHostController
	{
		private readonly GlobalAppSettings _appSettings;
		private readonly FileLoggerWriter _fileLoggerWriter;
		private readonly Func<TimeSpan> _getAppTime;

		/// <summary>
		/// These stay null until Initialize assigns them, and Stop checks for null so it also works
		/// before or after a failed startup.
		/// </summary>
		private IServiceProvider? _serviceProvider;
		private IWebHost? _webHost;
		private StartupServiceController? _startupServiceController;

		public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime)
		{
			_appSettings = appSettings;
			_fileLoggerWriter = fileLoggerWriter;
			_getAppTime = getAppTime;
		}

		public void Stop(string reason)
		{
			try
			{
				using (Profiler.NewTask("WebHostController.Stop", null))
				{
					// Each teardown step runs in its own ExecuteAndLogError, so a failure in one
					// step is logged and the next step still runs.
					ExecuteAndLogError(() =>
					{
						if (_webHost != null)
						{
							_webHost.Stop(reason);
						}
						else
						{
							ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
						}
					});
					ExecuteAndLogError(() =>
					{
						// Only a host that implements IDisposable is disposed and cleared.
						// Otherwise _webHost keeps its reference.
						if (_webHost is IDisposable disposableWebHost)
						{
							disposableWebHost.Dispose();
							_webHost = null;
						}
					});
					ExecuteAndLogError(() =>
					{
						var cancellationTokenSource = new CancellationTokenSource();
						// The services get one minute to stop, while this token ends the wait
						// after three minutes. When that happens, Wait throws
						// OperationCanceledException, which is logged.
						cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(3));
						// The null-conditional operator skips the whole call chain when Initialize
						// never created the controller.
						_startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
					});
				}
				ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
			}
			finally
			{
				// The stopped message is printed even if profiling or logging throws past
				// ExecuteAndLogError.
				ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.", ConsoleLineEnding.Write);
			}
		}

		/// <summary>
		/// Swallows every exception after logging it, so teardown callers never see a failure.
		/// </summary>
		private void ExecuteAndLogError(Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}

		public string? Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start) where TStartup : class
		{
			// If the container build below throws, _serviceProvider stays null and a later call
			// can try again. Once it is set, any further call throws.
			if (_serviceProvider != null)
			{
				throw new InvalidOperationException("Already initialized.");
			}

			// Relative paths used later resolve against the folder that holds the main assembly.
			Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location)!);

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				WindowsServiceHelper.Initialize(_appSettings);
			}

			FileServer.Initialize(_appSettings);

			var currentSettings = _appSettings.GetSnapshot();

			// The data and log directories are created before the container is built and the
			// services start.
			EnsureDirectoryExists(currentSettings.DataDir());
			EnsureDirectoryExists(currentSettings.LogsDir());

			try
			{
				Console.WriteLine("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");
				// These defaults are assigned before the container is configured.
				StorageConfigurationStartupService.DefaultProviderName = "SQLite";
				ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

				_serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments).Configure();

				_startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
				_webHost = _serviceProvider.GetRequiredService<IWebHost>();
				_webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);

				// Returns Url only when start is true and Start reports success. Otherwise it
				// returns null, and the host may be initialized but not running.
				return start && _webHost.Start() ? _webHost.Url : null;
			}
			finally
			{
				// These diagnostics are logged whether startup succeeded or threw.
				ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
				ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);
				var minActivityDate = currentSettings.MinActivityDate();
				if (minActivityDate != null)
				{
					ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
				}
			}
		}

		public void Shutdown()
		{
			ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
		}

		/// <summary>
		/// Creates the directory only when it is missing, and announces that on the console.
		/// </summary>
		private static void EnsureDirectoryExists(string path)
		{
			if (!Directory.Exists(path))
			{
				Console.WriteLine("Creating directory: {0}", path);
				Directory.CreateDirectory(path);
			}
		}
	}

	/// <summary>
	/// Windows service wrapper that drives the same WebHostController that console mode uses.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public class WebHostService : ServiceBase
	{
		private readonly WebHostController _webHostController;
		private readonly CancellationTokenSource _cancellationTokenSource = new();

		public WebHostService(WebHostController webHostController)
		{
			_webHostController = webHostController;
			ServiceName = WindowsServiceHelper.ServiceName;
		}

		protected override void OnStart(string[] args)
		{
			// Initialization runs on a background task, so OnStart returns without waiting for the
			// host to start. Failures are only logged and do not stop the service.
			_ = Task.Run(() =>
			{
				try
				{
					_webHostController.Initialize<Startup>(new ServerStartupArguments(args), [], true);
				}
				catch (Exception ex)
				{
					LogError(ex);
				}
			});
		}

		protected override void OnStop()
		{
			try
			{
				_cancellationTokenSource.Cancel();
				_webHostController.Stop("Windows service stop command received");
			}
			catch (Exception ex)
			{
				LogError(ex);
			}
		}

		/// <summary>
		/// Errors raised while logging are ignored, so no exception leaves the service callbacks.
		/// </summary>
		private void LogError(Exception ex)
		{
			try
			{
				ApplicationLog.WriteError(ex);
			}
			catch (Exception)
			{
				// ignore
			}
		}
	}
}
