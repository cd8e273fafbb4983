/*
 * Routes trace output to the console and turns Ctrl+C into a flag. That flag goes as a delegate to
 * whichever Controller or NonAdminController procedure the switches select, and the procedure's
 * result becomes the exit code.
 */
using System;
using System.Diagnostics;
using WebCompanionInstaller.Utils;

namespace WebCompanionInstaller
{
    /// <summary>
    /// Picks the procedure from the command line: install by default, /uninstall, /update,
    /// /componentupdate or /enablewp; /nonadmin runs the non-admin procedures. Ctrl+C cancels
    /// between steps. The exit code is the one the procedure returns.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Set by the Ctrl+C handler on another thread and read through the delegates; volatile
        /// makes each read see the latest write.
        /// </summary>
        private static volatile bool canceled;

        private static int Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            Trace.AutoFlush = true;
            Console.CancelKeyPress += (s, e) =>
            {
                // Keeps the process alive so the procedure stops at its next check instead of
                // dying mid-step.
                e.Cancel = true;
                canceled = true;
            };

            var cmdArgs = new CmdLineArgs(args);
            if (cmdArgs.CheckArg("nonadmin"))
            {
                NonAdminController.IsCanceledHandler isCanceled = () => canceled;
                // The first matching switch wins, so /uninstall beats /update; /enablewp has no
                // non-admin form and falls through to installation.
                return cmdArgs.CheckArg("uninstall") ? NonAdminController.RunUninstall(isCanceled, args)
                    : cmdArgs.CheckArg("componentupdate") ? NonAdminController.RunComponentUpdate(isCanceled, args)
                    : cmdArgs.CheckArg("update") ? NonAdminController.RunUpdate(isCanceled, args)
                    : NonAdminController.RunInstallation(isCanceled, args);
            }

            Controller.IsCanceledHandler isAdminCanceled = () => canceled;
            // Same order, with /enablewp checked before the install default; /update /enablewp
            // runs the update.
            return cmdArgs.CheckArg("uninstall") ? Controller.RunUninstall(isAdminCanceled, args)
                : cmdArgs.CheckArg("componentupdate") ? Controller.RunComponentUpdate(isAdminCanceled, args)
                : cmdArgs.CheckArg("update") ? Controller.RunUpdate(isAdminCanceled, args)
                : cmdArgs.CheckArg("enablewp") ? Controller.RunEnableWP(isAdminCanceled, args)
                : Controller.RunInstallation(isAdminCanceled, args);
        }
    }
}
