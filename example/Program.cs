/*
 * Takes a folder and a role from the command line and prints the results of Guard.VerifyRuntime
 * and Guard.Authorize; a wrong argument count exits with code 2.
 */
using System;

namespace NKAuto
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FOLDER ROLE");
                return 2;
            }

            Console.WriteLine("VerifyRuntime: " + Guard.VerifyRuntime(args[0]));
            Console.WriteLine("Authorize: " + Guard.Authorize(args[0], args[1]));
            return 0;
        }
    }
}
