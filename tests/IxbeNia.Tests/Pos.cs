using System;
using Microsoft.PointOfService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxbeNia.Tests
{
    /// <summary>Plays the application: asks the stand-in host for a service object.</summary>
    static class Pos
    {
        public static T Create<T>(DeviceType type, string hardwareId, string path = "", string instanceId = "") where T : PosCommon
        {
            return (T)new PosExplorer(typeof(TelsaLioMsr).Assembly).CreateInstance(new DeviceInfo(type, hardwareId, path, instanceId));
        }

        /// <summary>Open, Claim, DeviceEnabled and DataEventEnabled, as an application starts a device.</summary>
        public static T Start<T>(DeviceType type, string hardwareId, string path, string instanceId = "") where T : PosCommon
        {
            T device = Create<T>(type, hardwareId, path, instanceId);
            device.Open();
            device.Claim(0);
            device.DeviceEnabled = true;
            device.DataEventEnabled = true;
            return device;
        }

        public static PosControlException Throws(Action action)
        {
            return Assert.Throws<PosControlException>(action);
        }
    }
}
