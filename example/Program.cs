using System;

namespace Enterprise.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- example/scenarios/NAME.json");
            return 1;
        }
    }
}
