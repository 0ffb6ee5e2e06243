/*
 * Runs one PCIe test from the command line and prints what it reports. Each argument after the
 * first two becomes a device on the static simulated bus before any wrapper call. The program then
 * prints, in order, the configuration text, each progress callback, the pass flag, the results
 * text and every entry in the result list.
 */
using System;
using Diagnostic;
using Torritix.Common.DiagWrapper.Helper;

namespace PcieDiag.Example
{
    // Usage: <testId> <devId> [Name,Mnemonic[,fail]]...
    // Each device argument goes on the stand-in's simulated bus; "fail" marks it not healthy.
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without both a test id and a device id, the program prints the usage line and exits
            // with code 1.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: <testId> <devId> [Name,Mnemonic[,fail]]...");
                return 1;
            }
            for (int i = 2; i < args.Length; i++)
            {
                string[] fields = args[i].Split(',');
                // Only an exact third field "fail" marks a device not healthy: "Name2,MNEM2,fail"
                // gives Healthy false, while "Name1,MNEM1" gives true.
                SimulatedBus.Devices.Add(new SimulatedDevice(fields[0], fields[1], !(fields.Length > 2 && fields[2] == "fail")));
            }
            using (DiagWrapper wrapper = new DiagWrapper())
            {
                Console.Write(wrapper.GetConfiguration());
                bool passed = wrapper.RunTest(int.Parse(args[0]), args[1], data => Console.WriteLine(data.PercentageComplete + "% " + data.TestName));
                Console.WriteLine(passed);
                Console.WriteLine(wrapper.GetResults());
                foreach (Tuple<int, string, string, string, STATUSCODE> entry in wrapper.GetResultList())
                {
                    Console.WriteLine(entry.Item1 + " " + entry.Item2 + " " + entry.Item3 + " " + entry.Item4 + " " + entry.Item5);
                }
            }
            // Exit code 0 comes back whether the test passed or failed.
            return 0;
        }
    }
}
