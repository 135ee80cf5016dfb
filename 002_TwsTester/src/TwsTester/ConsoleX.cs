using System;

namespace TwsTester
{
    internal static class ConsoleX
    {
        public static void WriteLine(string line)
        {
            Console.WriteLine(line);
        }
    }
}
