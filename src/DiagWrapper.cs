/*
 * Wraps one native PCIe diagnostic test object and exposes it to managed callers. The constructor
 * allocates and constructs the native object, and each native call on it runs under one mutex.
 * RunTest validates its arguments, reports start progress to an optional callback, and honours a
 * cancel flag. It then runs the native test and records a status string and a result tuple.
 * GetConfiguration has the native side report its configuration, then turns an XML file into text
 * lines. Dispose frees the native object and the mutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.InteropServices;
using System.Threading;
using Torritix.Common.DiagWrapper.Helper;
using System.Xml;
using System.IO;

namespace PcieDiag
{
    public class DiagWrapper : IDisposable
    {
        /// <summary>
        /// Native test object passed to every native call; it is null after ReleaseResources or if
        /// allocation returned null.
        /// </summary>
        private unsafe Diagnostic.TestEvent* PcieTest;
        /// <summary>
        /// Serializes RunTestEvent and GetTestEventConfiguration calls on this instance.
        /// </summary>
        private Mutex mut;
        private int _testId;
        private string _devId;
        /// <summary>
        /// Each entry holds test id, device id, code, message and status; RunTest replaces the
        /// list, so it is null before the first run.
        /// </summary>
        private List<Tuple<int, string, string, string, STATUSCODE>> TestResultList;
        public CallbackData Callback;
        public string TestResults;

        public unsafe DiagWrapper()
        {
            // The raw allocation is made first and constructed in place; if construction throws,
            // the raw memory is deleted and the exception rethrown.
            PcieTest = (Diagnostic.TestEvent*)global::NativeDiag.@new(1UL);
            Diagnostic.TestEvent* result;
            try
            {
                if (PcieTest != null)
                {
                    result = global::NativeDiag.ConstructTestEvent(PcieTest);
                }
                else
                {
                    result = null;
                }
            }
            catch
            {
                global::NativeDiag.delete(PcieTest);
                throw;
            }
            PcieTest = result;
            mut = new Mutex();
            TestResults = "";
            // Keeps this instance reachable until the native calls above have returned.
            GC.KeepAlive(this);
        }

        private unsafe void ReleaseResources()
        {
            global::NativeDiag.delete(PcieTest);
            PcieTest = null;
            if (mut != null)
            {
                mut.Dispose();
            }
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool RunTest(int testId, string devId, RunTestCallback RunTestcb)
        {
            TestResults = "";
            bool passed = false;
            // Cleared at the start so a cancel from an earlier run does not carry over; the
            // callback can set it again before the test starts.
            NativeDiag._cancel = false;
            _testId = testId;
            _devId = devId;
            TestResultList = new List<Tuple<int, string, string, string, STATUSCODE>>();
            // Only test ids 1 and 2 are accepted; any other id adds a D0006 entry.
            switch (testId)
            {
                case 1:
                case 2:
                    break;
                default:
                    {
                        TestResultList.Add(new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0006", "Pcie - Invalid test Id.", STATUSCODE.STATUSCODE_FAIL));
                        break;
                    }
            }
            // Validation errors accumulate: testId 5 with devId "" gives two entries, D0006 and
            // D0008, and returns false before any callback.
            if (devId == null)
            {
                TestResultList.Add(new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0007", "Pcie - Invalid device Id.", STATUSCODE.STATUSCODE_FAIL));
            }
            if (devId == "")
            {
                TestResultList.Add(new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0008", "Pcie - Invalid device Id.", STATUSCODE.STATUSCODE_FAIL));
            }
            if (TestResultList.Count != 0)
            {
                return false;
            }
            // Every path below this point frees this buffer.
            IntPtr ansiDevId = Marshal.StringToHGlobalAnsi(devId);
            if (RunTestcb != null)
            {
                // A fresh CallbackData is built each run and first reported at 0 percent with a
                // UTC start time.
                Callback = new CallbackData();
                Callback.PercentageComplete = 0;
                Callback.TestStartTime = DateTime.UtcNow;
                Callback.DevId = devId;
                Callback.TestId = testId;
                Callback.TestName = "PCI Bus - Functional Tests";
                Callback.TestKey = "idiag.pci.test";
                RunTestcb(Callback);
            }
            // Checked after the start callback, so a cancel raised from inside that callback stops
            // the run before the native test starts.
            if (NativeDiag._cancel)
            {
                Marshal.FreeHGlobal(ansiDevId);
                TestResults = "PCIe Test Canceled";
                TestResultList.Add(new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0005", "Pcie - testing Canceled", STATUSCODE.STATUSCODE_CANCELLED));
                return false;
            }
            mut.WaitOne();
            try
            {
                // A nonzero native return counts as a pass.
                passed = global::NativeDiag.RunTestEvent(PcieTest, testId, 0L, 0L) != 0;
            }
            catch (Exception ex)
            {
                // The mutex is released first. The callback still gets 100 percent, and the run
                // records D0702 and returns false, because passed was never assigned.
                mut.ReleaseMutex();
                Console.WriteLine(ex.Message);
                Marshal.FreeHGlobal(ansiDevId);
                TestResults = "Pcie Test Failed";
                if (RunTestcb != null)
                {
                    Callback.PercentageComplete = 100;
                    Callback.TestEndTime = DateTime.UtcNow;
                    RunTestcb(Callback);
                }
                TestResultList.Add(new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0702", "Pcie - testing Exception", STATUSCODE.STATUSCODE_FAIL));
                return passed;
            }
            mut.ReleaseMutex();
            Marshal.FreeHGlobal(ansiDevId);
            // Checked again after the test, so a cancel overrides a pass; this path returns
            // without the 100 percent callback.
            if (NativeDiag._cancel)
            {
                TestResults = "PCIe Test Canceled";
                TestResultList.Add(new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0005", "Pcie - testing Canceled", STATUSCODE.STATUSCODE_CANCELLED));
                GC.KeepAlive(this);
                return false;
            }
            if (passed)
            {
                TestResults = "PCIe Test Passed";
                TestResultList.Add(new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0700", "Pcie - testing success", STATUSCODE.STATUSCODE_PASS));
            }
            else
            {
                TestResults = "PCIe Test Failed";
                TestResultList.Add(new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0701", "Pcie - testing fail", STATUSCODE.STATUSCODE_FAIL));
            }
            // Second callback marks completion with 100 percent and the UTC end time.
            if (RunTestcb != null)
            {
                Callback.PercentageComplete = 100;
                Callback.TestEndTime = DateTime.UtcNow;
                RunTestcb(Callback);
            }
            GC.KeepAlive(this);
            return passed;
        }

        /// <summary>
        /// Read-and-clear: a second call without another RunTest returns "".
        /// </summary>
        public string GetResults()
        {
            string testResults = TestResults;
            TestResults = "";
            return testResults;
        }

        /// <summary>
        /// Returns the live list, not a copy; the next RunTest replaces it instead of clearing this
        /// one.
        /// </summary>
        public List<Tuple<int, string, string, string, STATUSCODE>> GetResultList()
        {
            return TestResultList;
        }

        /// <summary>
        /// Returns "" if the native call throws, reports zero, or the file cannot be opened.
        /// </summary>
        public unsafe string GetConfiguration()
        {
            string output = "";
            mut.WaitOne();
            bool written = false;
            try
            {
                written = global::NativeDiag.GetTestEventConfiguration(PcieTest) != 0;
            }
            catch (Exception ex)
            {
                mut.ReleaseMutex();
                Console.WriteLine(ex.Message);
                return output;
            }
            mut.ReleaseMutex();
            StreamReader streamReader = null;
            if (written)
            {
                try
                {
                    // Relative path, resolved against the process's current working directory.
                    streamReader = File.OpenText("pcie_configuration.xml");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    GC.KeepAlive(this);
                    return output;
                }
                string xmlString = streamReader.ReadToEnd();
                streamReader.Close();
                XmlDocument xmlDocument = new XmlDocument();
                // With no resolver, external resources referenced by the XML are not fetched.
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(xmlString);
                // Each Device element adds one line "DeviceName,DeviceMnemonic,PCIe"; two devices
                // give two newline-terminated lines.
                XmlNodeList deviceNodes = xmlDocument.GetElementsByTagName("Device");
                int index = 0;
                if (index < deviceNodes.Count)
                {
                    do
                    {
                        output = output + deviceNodes[index].SelectSingleNode("DeviceName").InnerText + ",";
                        output = output + deviceNodes[index].SelectSingleNode("DeviceMnemonic").InnerText + ",";
                        output = output + "PCIe" + "\n";
                        index++;
                    }
                    while (index < deviceNodes.Count);
                }
            }
            GC.KeepAlive(this);
            return output;
        }

        public unsafe void SetCancelFlag([MarshalAs(UnmanagedType.U1)] bool cancel)
        {
            // Passes cancel to the native event. This does not set NativeDiag._cancel, which RunTest
            // checks itself.
            global::NativeDiag.SetTestEventCancelFlag(PcieTest, cancel);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Called with false, nothing is released.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
