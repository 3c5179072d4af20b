/*
 * Tests the knock7 command-line tool end to end: Run starts its built dll through dotnet and
 * returns its standard output, and Listen opens loopback listeners whose ports become knock
 * targets. Each test checks the printed text, then uses Pending to confirm a connection attempt
 * reached each listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace knock7.Tests
{
    // runs the built knock7 as a child process against listeners on 127.0.0.1
    public class KnockTests
    {
        private static string Run(params string[] args)
        {
            ProcessStartInfo si = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            si.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "knock7.dll"));
            foreach (string a in args)
            {
                si.ArgumentList.Add(a);
            }
            using (Process p = Process.Start(si))
            {
                // Standard output is read to the end before waiting, so the child cannot stall on
                // a full pipe while the test waits for it to exit.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private static TcpListener Listen()
        {
            // Port 0 lets the OS pick a free port; nothing calls Accept, so an arriving knock
            // stays queued and shows as Pending.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            return l;
        }

        private static string Port(TcpListener l)
        {
            return ((IPEndPoint)l.LocalEndpoint).Port.ToString();
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            Assert.Contains("Usage: ./knock7.exe [options] <host> <port1> [<port2> .. ]", Run());
        }

        [Fact]
        public void KnockReachesEachPortQuietly()
        {
            TcpListener a = Listen(), b = Listen();
            Assert.Equal("", Run("127.0.0.1", Port(a), Port(b)));
            Assert.True(a.Pending());
            Assert.True(b.Pending());
        }

        [Fact]
        public void VerboseKnockReportsEachPortInOrderPastAClosedOne()
        {
            TcpListener a = Listen(), closed = Listen(), b = Listen();
            string[] ports = { Port(a), Port(closed), Port(b) };
            // Port numbers are read before Stop, so the middle port has no listener during the
            // knock.
            closed.Stop();
            string output = Run("-v", "127.0.0.1", ports[0], ports[1], ports[2]);
            // Each expected line, including the stopped port's, ends in "OK."; empty entries from
            // the trailing newline are dropped.
            Assert.Equal(Array.ConvertAll(ports, p => "Knocking TCP 127.0.0.1:" + p + "...OK."),
                output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.True(a.Pending());
            Assert.True(b.Pending());
        }

        /// <summary>
        /// 500 is inside 100..1000 and prints nothing; 50 is below it and prints the warning, and
        /// both must still knock.
        /// </summary>
        [Theory]
        [InlineData("500", "")]
        [InlineData("50", "Custom timeout should be in 100..1000 ms range.\n")]
        public void CustomTimeoutWarnsOnlyOutsideRangeAndStillKnocks(string cto, string expected)
        {
            TcpListener l = Listen();
            Assert.Equal(expected, Run("-c", cto, "127.0.0.1", Port(l)));
            Assert.True(l.Pending());
        }
    }
}
