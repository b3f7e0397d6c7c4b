using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Enterprise.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- example/scenarios/NAME.json");
                return 1;
            }
            Console.OutputEncoding = Encoding.UTF8;
            try
            {
                return Scenario.Run(args[0], Console.Out);
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is JsonException)
            {
                // A scenario that cannot be read or does not fit its forms: the reason, without a trace.
                Console.Error.WriteLine("error: " + ex.Message);
                return 2;
            }
        }
    }
}
