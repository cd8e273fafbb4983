using System;
using System.Linq;

namespace WebCompanionInstaller.Utils
{
    /// <summary>
    /// Switches of the form /name or /name=value; names match without regard to case.
    /// </summary>
    internal class CmdLineArgs
    {
        private readonly string[] args;

        public CmdLineArgs(string[] args)
        {
            this.args = args ?? new string[0];
        }

        public bool CheckArg(string name) => this.Find(name) != null;

        /// <summary>
        /// The text after the first '=', or an empty string for a bare or missing switch.
        /// </summary>
        public string GetArgValue(string name)
        {
            var arg = this.Find(name);
            var separator = arg?.IndexOf('=') ?? -1;
            return separator < 0 ? string.Empty : arg.Substring(separator + 1);
        }

        private string Find(string name) => this.args.FirstOrDefault(a =>
            a.StartsWith("/") && string.Equals(a.Substring(1).Split('=')[0], name, StringComparison.OrdinalIgnoreCase));
    }
}
