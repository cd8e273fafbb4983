/*
 * Entry point of the bootstrapper. It starts file logging, exits early if another instance is
 * already running for the user, starts Sentry, refuses unsupported Windows versions with a message
 * box, and then passes the command-line arguments to AppCenterBootstrapper. Logging starts first
 * so every later step can write, and the log path it returns is kept so an unexpected exception
 * can be reported with the log attached. Sentry and the instance guard are disposed in the finally
 * block however Main ends.
 */
using QuareFen.Logging;
using QuareFen.Windows;
using Mono.Options;
using Sentry;
using Attachment = Sentry.SentryAttachment;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace QuareFen.AppCenter.Bootstrapper
{
    internal class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // A null path means logging could not start; Main still runs, but a later crash report
            // goes out without the log attached.
            string? logFilePath = InitLog();
            MultiInstanceGuard? instanceGuard = null;
            IDisposable? sentry = null;

            try
            {
                instanceGuard = new MultiInstanceGuard("QuareFen.AppCenter.Bootstrapper");
                if (instanceGuard.IsAnotherInstanceAlreadyRunning())
                {
                    Log.WriteRelease(nameof(Program), "Detected an existing instance of the application running for the current user. The current process will now exit to prevent multiple instances.");
                    return;
                }

                // Sentry starts only after the instance check, so a second instance exits without
                // initializing it. The handle is null if initialization failed.
                sentry = InitSentry();

                if (!WindowsVersion.IsCurrentWindowsVersionSupported())
                {
                    string message = "Unsupported Windows version";
                    Log.WriteError(nameof(Program), message);
                    SentrySdk.CaptureMessage(message, SentryLevel.Fatal);
                    _ = MessageBox.Show(
                        $"The current Windows version is not supported by the application. You need to update your Windows version to run this application.\nMin Windows version required {WindowsVersion.MinSupportedVersion.ToString()}",
                        "An Error Has Occurred",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                }

                AppCenterBootstrapper bootstrapper = new();
                bootstrapper.Run(args);
            }
            catch (OptionException ex)
            {
                // Option parsing errors are only logged, not sent to Sentry, unlike the general
                // catch below.
                string errorMessage = $"Error parsing options: {ex.Message}";
                Log.WriteError(nameof(Program), errorMessage);
            }
            catch (Exception ex)
            {
                Log.WriteError(nameof(Program), ex.RecursiveMessageDump());
                // The log is closed before its file is read back, and that read is still retried
                // while it keeps failing with IOException.
                Log.Close();

                if (!String.IsNullOrWhiteSpace(logFilePath) && File.Exists(logFilePath))
                {
                    try
                    {
                        // The whole file is read into memory and attached as log.txt. Any failure
                        // while building the attachment falls back to a report without it.
                        byte[] fileBytes = ReadFileBytesWithRetries(logFilePath);
                        var attachmentContent = new StreamAttachmentContent(new MemoryStream(fileBytes));
                        var attachment = new Attachment(AttachmentType.Default, attachmentContent, "log.txt", "text/plain");
                        SentrySdk.CaptureException(ex, scope =>
                        {
                            scope.AddAttachment(attachment);
                        });
                    }
                    catch
                    {
                        // if file reading fails, capture exception without attachment
                        SentrySdk.CaptureException(ex);
                    }
                }
                else
                {
                    SentrySdk.CaptureException(ex);
                }
            }
            finally
            {
                // Sentry is disposed before the guard; either can be null if Main returned or
                // threw before creating it.
                sentry?.Dispose();
                instanceGuard?.Dispose();
            }
        }

        /// <summary>
        /// Retries File.ReadAllBytes after each IOException and sleeps between tries; other
        /// exceptions escape at once. The counter starts at maxRetries and the first read is not
        /// counted. With the defaults that allows up to 501 reads and about 5 seconds of sleeping
        /// (500 × 10 ms) before the last IOException is rethrown.
        /// </summary>
        private static byte[] ReadFileBytesWithRetries(string logFilePath, int maxRetries = 500, int delayMilliseconds = 10)
        {
            if (maxRetries < 1)
            {
                throw new ArgumentException("Maximum retries must be at least 1.", nameof(maxRetries));
            }

            int attempts = maxRetries;
            while (true)
            {
                try
                {
                    return File.ReadAllBytes(logFilePath);
                }
                catch (IOException)
                {
                    if (attempts > 0)
                    {
                        Thread.Sleep(delayMilliseconds);
                        attempts--;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Starts Sentry with global mode, full trace sampling and an application-name tag, and
        /// returns the SDK handle for Main to dispose. A failed start is logged and yields null
        /// instead of throwing.
        /// </summary>
        private static IDisposable? InitSentry()
        {
            // Enable Sentry error logging
            IDisposable? sentry = null;
            try
            {
                sentry = SentrySdk.Init(o =>
                {
                    o.Dsn = "https://00000000000000000000000000000000@sentry.example/0";
                    o.SendDefaultPii = true;
                    o.TracesSampleRate = 1.0;
                    o.IsGlobalModeEnabled = true;
                    o.Environment = QuareFen.Utils.MsEnvironmentNameProvider.Name;
                    o.DefaultTags.Add("Application-Name", "Installer-Bootstrapper");
                });
                Log.WriteRelease(nameof(Program), "Sentry initialized.");
            }
            catch (Exception ex)
            {
                Log.WriteError(nameof(Program), "Sentry initialization failed.");
                Log.WriteError(nameof(Program), ex.RecursiveMessageDump());
            }

            return sentry;
        }

        /// <summary>
        /// Starts the file log and returns its path. If that throws, the error goes to the Windows
        /// Application event log with event ID 9991, any failure there is ignored, and null is
        /// returned.
        /// </summary>
        private static string? InitLog()
        {
            string appID = "QuareFen.AppCenter.Bootstrapper";

            string? pathLogFile;
            try
            {
                pathLogFile = Log.InitLog(appID);
            }
            catch (Exception ex)
            {
                try
                {
                    using EventLog logEvent = new("Application");
                    logEvent.Source = "Application";
                    string errMessage = $"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name}: {ex.RecursiveMessageDump()}";
                    logEvent.WriteEntry(errMessage, EventLogEntryType.Error, 9991);
                }
                catch
                {
                    //If we can't, let's just drop this Log Entry.
                }

                pathLogFile = null;
            }

            return pathLogFile;
        }
    }
}
