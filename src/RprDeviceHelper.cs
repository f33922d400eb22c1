using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RadeonProRender;

namespace ProRender
{
    /// <summary>
    /// The render devices that can be chosen in the RenderDevice setting, by name, with the creation
    /// flags that select them. The CPU is stored as 0.
    /// </summary>
    static class RprDeviceHelper
    {
        public static ReadOnlyCollection<KeyValuePair<string, int>> DeviceList { get; } = new List<KeyValuePair<string, int>>
        {
            new KeyValuePair<string, int>("CPU", 0),
            new KeyValuePair<string, int>("GPU", (int)Rpr.CreationFlags.ENABLE_GPU0),
        }.AsReadOnly();

        /// <summary>
        /// The first GPU of the list, else the CPU.
        /// </summary>
        public static int GetDefaultDevice(ReadOnlyCollection<KeyValuePair<string, int>> deviceList)
        {
            return deviceList.Select(device => device.Value).FirstOrDefault(flags => IsUsingGPU((Rpr.CreationFlags)flags));
        }

        public static bool IsUsingGPU(Rpr.CreationFlags flags)
        {
            return (flags & (Rpr.CreationFlags.ENABLE_GPU0 | Rpr.CreationFlags.ENABLE_GPU1)) != 0;
        }

        /// <summary>
        /// Without a Threads setting the CPU uses every thread of the computer.
        /// </summary>
        public static int GetThreadsFromSettings()
        {
            return ProRenderPlugIn.Instance.Settings.GetInteger(RprDataConstants.MaxThreads, Environment.ProcessorCount);
        }
    }
}
