/*
 * Starts the program by running one Core session to completion.
 */
using System;
using System.Threading.Tasks;

namespace PicoRCON
{
    class Program
    {
        static async Task Main()
        {
            await new Core().Run();
        }
    }
}
