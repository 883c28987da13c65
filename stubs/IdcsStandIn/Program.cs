// Start command of the identity server stand-in (see StandIn.cs):
//   dotnet run --project stubs/IdcsStandIn -- http://127.0.0.1:PORT
using System;
using System.IO;
using System.Threading;

namespace IdcsStandIn
{
    public static class Program
    {
        public static void Main(String[] args)
        {
            String url = args.Length > 0 ? args[0] : "http://127.0.0.1:8990";
            StandIn standIn = new StandIn(Path.Combine(AppContext.BaseDirectory, "standin.json"));
            standIn.start(url);
            Console.WriteLine("Identity server stand-in listening on " + standIn.getBaseUrl());
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
