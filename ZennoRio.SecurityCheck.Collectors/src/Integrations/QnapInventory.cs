using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

/// <summary>
/// QNAP NAS-MIB (enterprise 24681) profiles: the structured EX system values (CPU, RAM, temperatures)
/// and one storage volume row (capacity, free space, SSD cache). No OID is shared with another list.
/// </summary>
public static class QnapInventory
{
    public static readonly IReadOnlyList<SnmpInventory.Field> SystemFields =
    [
        new("qnapCpuPercent","1.3.6.1.4.1.24681.1.3.1.0","INTEGER",0,100),
        new("qnapTotalMemoryBytes","1.3.6.1.4.1.24681.1.3.2.0","COUNTER64"),
        new("qnapFreeMemoryBytes","1.3.6.1.4.1.24681.1.3.3.0","COUNTER64"),
        new("qnapCpuTemperatureC","1.3.6.1.4.1.24681.1.3.5.0","SIGNED_INTEGER",-50,200),
        new("qnapSystemTemperatureC","1.3.6.1.4.1.24681.1.3.6.0","SIGNED_INTEGER",-50,200)
    ];
    public static IReadOnlyList<SnmpInventory.Field> VolumeFields(int? index)
    {
        // Volumes are numbered from 1; null, 0 and anything above 1023 throw before an OID is built.
        if (index is not >=1 or >1023) throw new InvalidDataException("CONFIG_INVALID");
        return Array.AsReadOnly([
            new SnmpInventory.Field("qnapVolumeCapacityBytes","1.3.6.1.4.1.24681.1.4.1.1.1.2.3.2.1.2."+index,"COUNTER64"),
            new SnmpInventory.Field("qnapVolumeFreeBytes","1.3.6.1.4.1.24681.1.4.1.1.1.2.3.2.1.3."+index,"COUNTER64"),
            new SnmpInventory.Field("qnapVolumeSsdCache","1.3.6.1.4.1.24681.1.4.1.1.1.2.3.2.1.5."+index,"INTEGER")]);
    }
    /// <summary>
    /// Volume OIDs are matched by pattern and rebuilt through VolumeFields, so the index has no leading
    /// zeros and stays within 1..1023. A foreign OID gives null.
    /// </summary>
    public static SnmpInventory.Field? Definition(string oid) =>
        SystemFields.SingleOrDefault(f => f.Oid == oid) ??
        (Regex.Match(oid, @"\A1\.3\.6\.1\.4\.1\.24681\.1\.4\.1\.1\.1\.2\.3\.2\.1\.(?:2|3|5)\.([1-9][0-9]{0,3})\z") is { Success: true } volume
            && int.Parse(volume.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) is var index && index <= 1023
            ? VolumeFields(index).Single(f => f.Oid == oid) : null);
}
