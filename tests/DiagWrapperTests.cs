/*
 * xUnit tests that drive DiagWrapper against the simulated bus. Each test first sets the static
 * device list through FillBus, then runs the wrapper. It then checks the pass flag, the progress
 * percentages that Record collects, the result codes and texts, and the configuration string. The
 * bus and the native cancel flag are shared across tests, so each test has to set up its own bus
 * rather than rely on what earlier tests left behind.
 */
using System;
using System.Collections.Generic;
using Diagnostic;
using Torritix.Common.DiagWrapper.Helper;
using Xunit;

namespace PcieDiag.Tests
{
    // The simulated bus and the cancel flag are static, so every test stays in this one class.
    public class DiagWrapperTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so this list starts empty in every
        /// test.
        /// </summary>
        private readonly List<int> percents = new List<int>();

        private void FillBus(params SimulatedDevice[] devices)
        {
            // The list is static, so it is cleared first; otherwise devices from an earlier test
            // would still be on the bus.
            SimulatedBus.Devices.Clear();
            SimulatedBus.Devices.AddRange(devices);
        }

        private void Record(CallbackData data)
        {
            percents.Add(data.PercentageComplete);
        }

        /// <summary>
        /// Assert.Single fails unless the result list holds exactly one entry. Item3 is the result
        /// code and Item5 is the status.
        /// </summary>
        private static void AssertSingleEntry(DiagWrapper wrapper, string code, STATUSCODE status)
        {
            Tuple<int, string, string, string, STATUSCODE> entry = Assert.Single(wrapper.GetResultList());
            Assert.Equal(code, entry.Item3);
            Assert.Equal(status, entry.Item5);
        }

        [Fact]
        public void DisposeTwiceFreesTheEventOnce()
        {
            DiagWrapper wrapper = new DiagWrapper();
            wrapper.Dispose();
            // This test passes as long as the second Dispose does not throw.
            wrapper.Dispose();
        }

        [Fact]
        public void PassingRunReportsProgressAndSuccess()
        {
            FillBus(new SimulatedDevice("Name1", "MNEM1", true), new SimulatedDevice("Name2", "MNEM2", true));
            CallbackData seen = null;
            using (DiagWrapper wrapper = new DiagWrapper())
            {
                Assert.True(wrapper.RunTest(1, "slot0", data => { seen = data; Record(data); }));
                // A run sends exactly two callbacks, one at 0 percent and one at 100 percent.
                Assert.Equal(new[] { 0, 100 }, percents);
                Assert.Equal("slot0", seen.DevId);
                Assert.Equal(1, seen.TestId);
                Assert.Equal("PCI Bus - Functional Tests", seen.TestName);
                Assert.Equal("idiag.pci.test", seen.TestKey);
                Assert.Equal("PCIe Test Passed", wrapper.GetResults());
                // A second call returns an empty string, so reading the results text consumes it.
                Assert.Equal("", wrapper.GetResults());
                // The entry holds the test id, the device id, code D0700, the message and the PASS
                // status.
                Assert.Equal(Tuple.Create(1, "slot0", "D0700", "Pcie - testing success", STATUSCODE.STATUSCODE_PASS), Assert.Single(wrapper.GetResultList()));
            }
        }

        [Fact]
        public void UnhealthyDeviceFailsTheRun()
        {
            FillBus(new SimulatedDevice("Name1", "MNEM1", true), new SimulatedDevice("Name2", "MNEM2", false));
            using (DiagWrapper wrapper = new DiagWrapper())
            {
                Assert.False(wrapper.RunTest(1, "slot0", Record));
                AssertSingleEntry(wrapper, "D0701", STATUSCODE.STATUSCODE_FAIL);
                Assert.Equal("PCIe Test Failed", wrapper.GetResults());
                Assert.Equal(new[] { 0, 100 }, percents);
            }
        }

        [Fact]
        public void NativeExceptionFailsTheRunAndStillEnds()
        {
            // With an empty bus the native run throws "No PCIe device found". The wrapper is
            // expected to absorb the exception, record D0702 and still send the 100 percent
            // callback.
            FillBus();
            using (DiagWrapper wrapper = new DiagWrapper())
            {
                Assert.False(wrapper.RunTest(1, "slot0", Record));
                AssertSingleEntry(wrapper, "D0702", STATUSCODE.STATUSCODE_FAIL);
                Assert.Equal("Pcie Test Failed", wrapper.GetResults());
                Assert.Equal(new[] { 0, 100 }, percents);
            }
        }

        [Fact]
        public void InvalidIdsAreAllReportedBeforeAnyCallback()
        {
            FillBus(new SimulatedDevice("Name1", "MNEM1", true));
            using (DiagWrapper wrapper = new DiagWrapper())
            {
                // Test id 3 and a null device id are both reported from one call, as D0006 and
                // then D0007.
                Assert.False(wrapper.RunTest(3, null, Record));
                Assert.Equal(new[] { "D0006", "D0007" }, wrapper.GetResultList().ConvertAll(entry => entry.Item3));
                Assert.False(wrapper.RunTest(2, "", Record));
                // Only the new run's D0008 entry remains, so the result list holds the latest run
                // alone.
                AssertSingleEntry(wrapper, "D0008", STATUSCODE.STATUSCODE_FAIL);
                Assert.Empty(percents);
            }
        }

        [Fact]
        public void CancelFromStartCallbackStopsTheRunAndNextRunPasses()
        {
            FillBus(new SimulatedDevice("Name1", "MNEM1", true));
            using (DiagWrapper wrapper = new DiagWrapper())
            {
                // The 0 percent callback sets the cancel flag, so the native loop returns 0. The
                // run ends as D0005 CANCELLED, and the 100 percent callback is never sent.
                Assert.False(wrapper.RunTest(1, "slot0", data => { Record(data); wrapper.SetCancelFlag(true); }));
                AssertSingleEntry(wrapper, "D0005", STATUSCODE.STATUSCODE_CANCELLED);
                Assert.Equal("PCIe Test Canceled", wrapper.GetResults());
                Assert.Equal(new[] { 0 }, percents);
                // This run passes without the test clearing the flag, so the cancel set during the
                // first run does not carry over.
                Assert.True(wrapper.RunTest(1, "slot0", Record));
            }
        }

        [Fact]
        public void ConfigurationListsEveryDevice()
        {
            FillBus(new SimulatedDevice("Name1", "MNEM1", true), new SimulatedDevice("Name2", "MNEM2", true));
            using (DiagWrapper wrapper = new DiagWrapper())
            {
                // Each device becomes one "Name,Mnemonic,PCIe" line ending in \n, in bus order.
                Assert.Equal("Name1,MNEM1,PCIe\nName2,MNEM2,PCIe\n", wrapper.GetConfiguration());
            }
        }
    }
}
