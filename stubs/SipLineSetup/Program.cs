// Stand-in for the SipLine installer that the update server hands out:
// a managed program (so that Mono starts it) that installs nothing and exits 0.
using System;

namespace SipLineSetup
{
    static class Program
    {
        static int Main()
        {
            Console.WriteLine("SipLine installer stand-in: nothing installed.");
            return 0;
        }
    }
}
