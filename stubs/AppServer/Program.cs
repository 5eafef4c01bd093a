// Stand-in for the application server: starts AppServerHost on the port given as the first argument
// and serves until the process is stopped.
namespace AppServer
{
    using System;
    using System.Threading;

    public static class Program
    {
        // Methods
        public static void Main(string[] args)
        {
            AppServerHost host = new AppServerHost(int.Parse(args[0]));
            host.Start();
            Console.WriteLine("Stand-in application server listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
