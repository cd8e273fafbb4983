// Stand-in for the programs inside the package (the Web Companion application, its services
// and the VPN driver tool): copied under their names, it records how it was started, its file
// name and arguments, in $STANDIN_LOG or in started.log beside it, and exits with 0.
using System;
using System.IO;
using System.Reflection;

internal static class Program
{
    private static int Main(string[] args)
    {
        var self = Assembly.GetExecutingAssembly().Location;
        var log = Environment.GetEnvironmentVariable("STANDIN_LOG") ?? Path.Combine(Path.GetDirectoryName(self), "started.log");
        File.AppendAllText(log, Path.GetFileName(self) + " " + string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
