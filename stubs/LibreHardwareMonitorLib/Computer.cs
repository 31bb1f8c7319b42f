// Stand-in for LibreHardwareMonitor.Hardware.Computer, IHardware, ISensor, Identifier, SensorType and
// HardwareType of the LibreHardwareMonitorLib package (a hardware sensor library with a kernel driver).
// No driver and no hardware: the computer opens, lists no hardware and so reads no sensor.
namespace LibreHardwareMonitor.Hardware;

public enum SensorType { Temperature, Load }

public enum HardwareType { Cpu }

public sealed class Identifier(string id)
{
    public override string ToString() => id;
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    Identifier Identifier { get; }
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public sealed class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public IList<IHardware> Hardware { get; } = new List<IHardware>();
    public void Open() { }
    public void Close() { }
}
