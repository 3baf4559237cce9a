// The start: a console program that is the phone running the app. `--fresh` wipes what the phone keeps first;
// PORTALS_URL points the operators' hosts at a running portals stand-in (else one is started here).
using System;
using System.Linq;
using System.Text;

namespace Phone
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            if (args.Contains("--fresh"))
                PhoneDevice.Reset();
            var phone = new PhoneDevice();
            Console.Write(phone.Start());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                Console.WriteLine("> " + line.Trim());
                Console.Write(phone.Run(line));
                if (line.Trim() == "quit")
                    break;
            }
            Portals.PortalServer.Stop();
        }
    }
}
