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

        public static PosControlException Throws(Action action)
        {
            return Assert.Throws<PosControlException>(action);
        }
    }
}
