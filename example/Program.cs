using System;
using System.Linq;

namespace Example
{
    /// <summary>
    /// dotnet run --project example [--craftfromcontainers] [--zenhoveritem] [--config DIR]
    /// Reads host actions and console lines from standard input until it ends.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int config = Array.IndexOf(args, "--config");
            Host host = Host.Start(args.Contains("--craftfromcontainers"), args.Contains("--zenhoveritem"), config >= 0 && config + 1 < args.Length ? args[config + 1] : null);
            host.Run(Console.In);
        }
    }
}
