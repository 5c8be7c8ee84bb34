using System;

namespace Cobalt.Logging
{
    /// <summary>
    /// Engine log output; it goes to the console.
    /// </summary>
    public static class Log
    {
        public static void Write(string message)
        {
            Console.WriteLine(message);
        }
    }
}
