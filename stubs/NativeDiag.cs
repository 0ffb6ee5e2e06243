// Stand-in for the native PCIe diagnostic library and the PCIe hardware that it drives, neither of
// which is at hand. It tests a simulated bus: callers fill Diagnostic.SimulatedBus.Devices, and the
// test, the configuration file and the cancel flag all work on that list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace Diagnostic
{
    /// <summary>
    /// The native test event holds no data; DiagWrapper allocates 1 byte for it.
    /// </summary>
    public struct TestEvent
    {
    }

    public class SimulatedDevice
    {
        public string Name;
        public string Mnemonic;
        public bool Healthy;

        public SimulatedDevice(string name, string mnemonic, bool healthy)
        {
            Name = name;
            Mnemonic = mnemonic;
            Healthy = healthy;
        }
    }

    public static class SimulatedBus
    {
        public static readonly List<SimulatedDevice> Devices = new List<SimulatedDevice>();
    }
}

internal static unsafe class NativeDiag
{
    // The native library's one cancel flag.
    public static bool _cancel;

    public static void* @new(ulong size)
    {
        return NativeMemory.Alloc((nuint)size);
    }

    public static void delete(void* pointer)
    {
        NativeMemory.Free(pointer);
    }

    public static Diagnostic.TestEvent* ConstructTestEvent(Diagnostic.TestEvent* testEvent)
    {
        return testEvent;
    }

    // The native event is empty, so the global flag is its flag.
    public static void SetTestEventCancelFlag(Diagnostic.TestEvent* testEvent, bool cancel)
    {
        _cancel = cancel;
    }

    // Test ids 1 and 2 run the same check: every device on the bus must be healthy.
    public static int RunTestEvent(Diagnostic.TestEvent* testEvent, int testId, long arg1, long arg2)
    {
        if (Diagnostic.SimulatedBus.Devices.Count == 0)
        {
            throw new InvalidOperationException("No PCIe device found");
        }
        foreach (Diagnostic.SimulatedDevice device in Diagnostic.SimulatedBus.Devices)
        {
            if (_cancel || !device.Healthy)
            {
                return 0;
            }
        }
        return 1;
    }

    // Writes pcie_configuration.xml in the current folder, one Device element per device on the bus.
    public static int GetTestEventConfiguration(Diagnostic.TestEvent* testEvent)
    {
        try
        {
            using (XmlWriter writer = XmlWriter.Create("pcie_configuration.xml"))
            {
                writer.WriteStartElement("PcieConfiguration");
                foreach (Diagnostic.SimulatedDevice device in Diagnostic.SimulatedBus.Devices)
                {
                    writer.WriteStartElement("Device");
                    writer.WriteElementString("DeviceName", device.Name);
                    writer.WriteElementString("DeviceMnemonic", device.Mnemonic);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return 0;
        }
        return 1;
    }
}
