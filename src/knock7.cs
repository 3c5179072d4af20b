/*
 * Sends a TCP port-knocking sequence: it reads options, a host and a list of ports from the
 * command line, then tries to connect to each port in turn. Main takes the first plain argument as
 * the host and each later integer argument as a port, and reads the argument after -c/--cto as the
 * wait per port. Knock opens a new socket for each port, starts an asynchronous connect and waits
 * on the shared ccDone event for up to cto milliseconds. ConnectCallback signals that event and
 * ends the connect.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

namespace knock7
{
    class Program
    {
        // timeout
        public static int cto = 250;
        // verbose
        public static bool verbose = false;
        // protocol: TCP
        public static ProtocolType protocol = ProtocolType.Tcp;


        // Synchronization
        public static ManualResetEvent ccDone = new ManualResetEvent(false);

        // port connection callback
        public static void ConnectCallback(IAsyncResult r)
        {
            // The event is set before EndConnect, so Knock moves on whether the connect succeeded
            // or was refused; errors from EndConnect are ignored because only the attempt matters.
            ccDone.Set();
            Socket s = (Socket)r.AsyncState;
            try
            {
                s.EndConnect(r);
            }
            catch (Exception)
            {
            }
        }

     
        // knock a target host <host> on ports array - runs in sequence
        private static void Knock(string host, Array ports)
        {
            Socket s;

            foreach(int p in ports) { 
            if (verbose)
            { 
                Console.Write("Knocking TCP "+host+":"+p+"...");
            }
                try
                {                
                    s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, Program.protocol);
                    // Clears any signal left by the previous port's callback, so that signal does
                    // not end this wait at once.
                    ccDone.Reset();
                    s.BeginConnect(host, p, new AsyncCallback(ConnectCallback), s);
                    s.ReceiveTimeout = 300;
                    // The return value is ignored, so the next port is knocked after the callback
                    // or after cto ms, whichever comes first, e.g. at most 250 ms per unanswered
                    // port by default.
                    ccDone.WaitOne(cto);
                }                
                catch (Exception) 
                { 
                    Console.WriteLine("System error."); 
                    continue; 
                }
                finally
                {
                    // A finally block also runs after the catch, so in verbose mode "OK." is
                    // printed even after "System error."
                    if (verbose)
                    {
                        Console.WriteLine("OK.");
                    }
                }             
            }
        }

        private static void Help()
        {            
            Console.WriteLine();
            Console.WriteLine("knock7 : port knocking tool for Windows 7 and Vista (.NET)");
            Console.WriteLine("----------------------------------------------------------");
            Console.WriteLine("Usage: ./knock7.exe [options] <host> <port1> [<port2> .. ]");            
            Console.WriteLine("Options:");            
            Console.WriteLine(" -c, --cto       Custom timeout [ms] (default 250)");
            Console.WriteLine(" -h, --help      This help");           
            Console.WriteLine(" -v, --verbose   Be verbose");
            Console.WriteLine("");
        }
        
        // entry point
        static void Main(string[] args)
        {            
            String host = ""; 
            ArrayList sequence = new ArrayList(); 
            bool cgo = false;

            // With fewer than two arguments there cannot be both a host and a port.
            if (args.Length < 2)
            {
                Help();
                return;
            }

            foreach (String a in args)
            {
                switch (a)
                {
                    case "-h":                        
                    case "--help":
                        // Help flags are skipped; if a host and ports are also given, the knock
                        // still runs.
                        continue;

                    case "-c":
                    case "--cto":
                        // Marks the next argument as the timeout value; an option flag given in
                        // that place is still handled by the switch first.
                        cgo = true;
                        continue;

                    case "-v":
                    case "--verbose":
                        verbose = true;
                        continue;                   
                }
                // custom timeout
                if (cgo)
                {
                    cgo = false;
                    int cgov;
                    if (Int32.TryParse(a, out cgov))
                    {
                        // Accepts 100..1000 inclusive; e.g. "50" prints the range message and
                        // keeps the current timeout.
                        if ((cgov > 99) && (cgov < 1001))
                        {
                            cto = cgov;
                            continue;
                        }
                        else
                        {
                            Console.WriteLine("Custom timeout should be in 100..1000 ms range.");
                            continue;
                        }
                    }
                    // A non-numeric value after -c is dropped silently and is not taken as the
                    // host or a port.
                    continue;
                }

                // construct ports sequence
                if (host.Length < 1)
                {
                    host = a;
                }
                else if (host.Length > 0)
                {
                    int k;
                    // Non-integer arguments are ignored, and values are not range-checked here.
                    if (Int32.TryParse(a, out k))
                    {
                        sequence.Add(k);
                    }
                }
            }
          
            if (sequence.Count > 0 )
            {
                Knock(host, sequence.ToArray());
            }
            else
            {
                // No valid port was given, so usage is shown instead.
                Help();
            }
        }           
    }
}
