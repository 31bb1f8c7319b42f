/*
 * Reads and writes a machine-wide flag that decides whether network monitoring may run, kept as a
 * small JSON file under the common application data folder. Allowed treats a missing file as
 * allowed but returns false for anything unexpected: a missing or reparse-point folder, a file
 * over 1024 bytes or a reparse point, or JSON other than exactly schemaVersion 1 with allowed
 * true. Save requires an administrator, writes to a uniquely named temporary file, then moves it
 * over the destination.
 */
using System.IO;
using System.Security.Principal;
using System.Text.Json;
namespace ZennoRio.Security.Agent;
public static class NetworkMonitoringPreference
{
    public static string DirectoryPath=>Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ZennoRio",
        "SecurityAgent");
    public static bool Allowed(string? directory=null)
    {
        try
        {
            string settingsDirectory=directory??DirectoryPath;
            string path=Path.Combine(settingsDirectory,"network-preference.json");
            // A reparse point such as a junction or symlink is refused rather than followed.
            if(!Directory.Exists(settingsDirectory)||
               (File.GetAttributes(settingsDirectory)&FileAttributes.ReparsePoint)!=0)
                return false;
            if(!File.Exists(path)) return true; // Missing preference = Enabled.
            var info=new FileInfo(path);
            if(info.Length>1024 || (info.Attributes&FileAttributes.ReparsePoint)!=0)
                return false;
            using var document=JsonDocument.Parse(File.ReadAllBytes(path));
            var properties=document.RootElement.EnumerateObject().ToArray();
            // {"schemaVersion":1,"allowed":true} gives true. Changing allowed to false, adding a
            // third property, or listing "allowed" twice gives false, because the count or length
            // check fails.
            return properties.Length==2 &&
                   properties.Count(static p=>p.Name=="schemaVersion" &&
                       p.Value.ValueKind==JsonValueKind.Number &&
                       p.Value.TryGetInt32(out int v) && v==1)==1 &&
                   properties.Count(static p=>p.Name=="allowed" && p.Value.ValueKind==JsonValueKind.True)==1;
        }
        // A disabled preference is intentionally fail-closed. Missing settings
        // mean Enabled, but corrupt/forged settings must never resume monitoring.
        catch{return false;}
    }

    public static void Save(bool allowed)
    {
        var identity=WindowsIdentity.GetCurrent();
        bool administrator=new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        if(!administrator) throw new UnauthorizedAccessException();
        string destinationDirectory=DirectoryPath;
        if(!Directory.Exists(destinationDirectory)||
            (File.GetAttributes(destinationDirectory)&FileAttributes.ReparsePoint)!=0)
            throw new InvalidDataException();
        string destination=Path.Combine(destinationDirectory,"network-preference.json");
        string temporary=Path.Combine(
            destinationDirectory,
            $"network-preference.{Guid.NewGuid():N}.tmp");
        if(File.Exists(destination) &&
           (File.GetAttributes(destination)&FileAttributes.ReparsePoint)!=0)
            throw new InvalidDataException();
        try
        {
            // CreateNew fails if the name already exists instead of writing into an existing file.
            using(var stream=new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                // Writes exactly the two properties that Allowed accepts.
                JsonSerializer.Serialize(stream,new{schemaVersion=1,allowed});
                // Forces the bytes to disk before the move replaces the destination.
                stream.Flush(true);
            }
            // After a successful move the temporary name no longer exists, so the finally block
            // deletes only files left by a failure.
            File.Move(temporary,destination,true);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
}
