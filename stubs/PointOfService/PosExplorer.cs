// Stand-in for the POS for .NET SDK: finds the service objects of an assembly and creates the one
// that serves a device, as POS for .NET does when an application asks for a device.
using System;
using System.Linq;
using System.Reflection;

namespace Microsoft.PointOfService
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceObjectAttribute : Attribute
    {
        public ServiceObjectAttribute(DeviceType deviceType, string name, string description, int uposMajorVersion, int uposMinorVersion)
        {
            DeviceType = deviceType;
            Name = name;
        }

        public DeviceType DeviceType { get; private set; }

        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class HardwareIdAttribute : Attribute
    {
        public HardwareIdAttribute(string id) { Id = id; }

        public string Id { get; private set; }
    }

    /// <summary>One device as the system found it: its hardware id, path and instance id.</summary>
    public sealed class DeviceInfo
    {
        public DeviceInfo(DeviceType type, string hardwareId, string hardwarePath, string deviceInstanceId)
        {
            Type = type;
            HardwareId = hardwareId;
            HardwarePath = hardwarePath;
            DeviceInstanceId = deviceInstanceId;
        }

        public DeviceType Type { get; private set; }

        public string HardwareId { get; private set; }

        public string HardwarePath { get; private set; }

        public string DeviceInstanceId { get; private set; }

        public string ServiceObjectName { get; internal set; }
    }

    public class PosExplorer
    {
        private readonly Assembly serviceObjects;

        public PosExplorer(Assembly serviceObjects)
        {
            this.serviceObjects = serviceObjects;
        }

        /// <summary>Creates the service object whose attributes name the device's type and hardware id.</summary>
        public PosCommon CreateInstance(DeviceInfo device)
        {
            foreach (Type type in serviceObjects.GetTypes())
            {
                ServiceObjectAttribute so = (ServiceObjectAttribute)Attribute.GetCustomAttribute(type, typeof(ServiceObjectAttribute));
                if (so == null || so.DeviceType != device.Type)
                    continue;
                if (!type.GetCustomAttributes(typeof(HardwareIdAttribute), false).Cast<HardwareIdAttribute>()
                        .Any(h => string.Equals(h.Id, device.HardwareId, StringComparison.OrdinalIgnoreCase)))
                    continue;

                PosCommon instance = (PosCommon)Activator.CreateInstance(type);
                device.ServiceObjectName = so.Name;
                instance.deviceInfo = device;
                return instance;
            }
            throw new PosControlException("No service object serves " + device.HardwareId + ".", ErrorCode.NoService);
        }
    }
}
