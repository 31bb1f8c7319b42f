/*
 * Starts the desktop agent: Main picks a launch mode, relaunches elevated when needed, keeps one
 * instance per mode with a named mutex and wakes a running instance through a named event, then
 * runs WPF. The other methods reach the local service over pipes whose owner is checked first, and
 * post company code lookups over HTTPS.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZennoRio.SecurityCheck.Collectors;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.Kernel;
using SkiaSharp;
namespace ZennoRio.Security.Agent.Desktop;
internal static class AgentWindowActivation
{
    /// <summary>
    /// Local\ scopes the name to the session; the user SID keeps accounts apart, and tray and setup
    /// get separate names.
    /// </summary>
    internal static string Name(bool tray) => @"Local\ZennoRioAgentDesktop.Open." + (tray ? "Tray." : "Setup.") + WindowsIdentity.GetCurrent().User!.Value;

    /// <summary>
    /// Returns false when no instance has created the event or when access is denied.
    /// </summary>
    internal static bool Signal(string name)
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(name, out var handle))
                return false;
            using (handle)
                return handle.Set();
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static EventWaitHandle Create(string name)
    {
        return new EventWaitHandle(false, EventResetMode.AutoReset, name);
    }
}
internal static class Program
{
    public const string Service = "ZennoRioSecurityAgent";
    [STAThread]
    public static void Main(string[] args)
    {
        var mode=AgentLaunchMode.Parse(args); if(mode==null)return;
        // With no arguments, any status other than ENROLLED, including an unreadable one,
        // overrides the parsed mode.
        if(args.Length==0&&Task.Run(ReadStatus).GetAwaiter().GetResult()?.State!="ENROLLED")mode=new(false,true,true);
        // Relaunches with --setup through runas; a failed start, such as a declined prompt, is
        // ignored, and this process exits either way.
        var tray=mode.Tray; if(mode.RequiresElevation&&!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)){try{Process.Start(new ProcessStartInfo(Environment.ProcessPath!,"--setup"){UseShellExecute=true,Verb="runas"});}catch{}return;}
        // Only the first process per mode owns the mutex; a later one signals that owner to show
        // its window, if its own mode shows one, and exits.
        using var mutex=new Mutex(true,@"Local\ZennoRioAgentDesktop."+(tray?"Tray":"Setup"),out var owner);if(!owner){if(mode.ShowWindow)AgentWindowActivation.Signal(AgentWindowActivation.Name(tray));return;}
        using var activation=AgentWindowActivation.Create(AgentWindowActivation.Name(tray));
        var app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
        app.DispatcherUnhandledException+=(_,e)=>{e.Handled=true;MessageBox.Show("ZennoRio prikaz nije dostupan. Agent servis nastavlja rad.");};
        // The wait has no timeout and repeats on every signal; its pool-thread callback queues
        // ActivateWindow to the UI dispatcher.
        using var desktop=new AgentDesktop(app,tray,mode.ShowWindow);var registration=ThreadPool.RegisterWaitForSingleObject(activation,(_,_)=>app.Dispatcher.BeginInvoke(desktop.ActivateWindow),null,-1,false);
        // Unregistering stops callbacks before desktop and the event are disposed.
        try{app.Run();}finally{registration.Unregister(null!);}
    }
    internal static void VerifyOwner(NamedPipeClientStream pipe)
    {
        var expected=(SecurityIdentifier)new NTAccount("NT SERVICE",Service).Translate(typeof(SecurityIdentifier));
        // Throws unless the pipe owner is the service's NT SERVICE account; callers check this
        // before sending anything.
        if(!expected.Equals(pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier))))throw new InvalidOperationException("UNTRUSTED_PIPE");
    }
    internal static async Task<LocalAgentStatus?> ReadStatus()
    {
        try
        {
            // One two-second token bounds the connect and all reads; Identification lets the
            // server identify this user but not impersonate them.
            using var ct=new CancellationTokenSource(TimeSpan.FromSeconds(2));using var pipe=new NamedPipeClientStream(".","ZennoRioSecurityAgent.Status",PipeDirection.In,PipeOptions.Asynchronous,TokenImpersonationLevel.Identification);
            // The buffer is one byte over the 8192 limit: an 8192-byte reply ends on a zero read
            // and is parsed, while a longer one fills 8193 bytes and yields null.
            await pipe.ConnectAsync(ct.Token);VerifyOwner(pipe);var bytes=new byte[8193];int count=0;while(count<bytes.Length){int read=await pipe.ReadAsync(bytes.AsMemory(count),ct.Token);if(read==0)break;count+=read;}return count>8192?null:JsonSerializer.Deserialize<LocalAgentStatus>(bytes.AsSpan(0,count));
        }
        catch
        {
            return null;
        }
    }
    internal static async Task<bool> Enroll(System.Security.SecureString secret)
    {
        var bytes=new byte[64];IntPtr buffer=IntPtr.Zero;try{
            if(secret.Length!=64)return false;
            using var identity=CompanyDeviceIdentity.CreateOrLoad();
            EnrollmentKeyProvisioning.EnsureProvisioned();
            // Each UTF-16 unit is lowercased and must be an ASCII hex digit, kept as one byte, so
            // 64 characters become 64 bytes.
            buffer=Marshal.SecureStringToGlobalAllocUnicode(secret);for(int i=0;i<64;i++){char c=char.ToLowerInvariant((char)Marshal.ReadInt16(buffer,i*2));if(!Uri.IsHexDigit(c)||c>127)return false;bytes[i]=(byte)c;}
            // The 45 seconds cover connect, write and reply; the copy is cleared after sending,
            // and a reply byte of 1 means success.
            using var ct=new CancellationTokenSource(TimeSpan.FromSeconds(45));using var pipe=await LocalEnrollmentPipe.Connect(Service,ct.Token);VerifyOwner(pipe);await pipe.WriteAsync(bytes,ct.Token);Array.Clear(bytes);var result=new byte[1];await pipe.ReadExactlyAsync(result,ct.Token);return result[0]==1;
        }
        catch{return false;}
        finally{Array.Clear(bytes);if(buffer!=IntPtr.Zero)Marshal.ZeroFreeGlobalAllocUnicode(buffer);}
    }
    private static async Task<CompanyAssociationResult> AssociateService(CompanyAssociationInput input,CancellationToken ct){
        using var connect=CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This limit bounds only the connect; the write and the read use the caller's token.
        connect.CancelAfter(TimeSpan.FromSeconds(5));
        using var pipe=await LocalEnrollmentPipe.Connect("ZennoRioSecurityAgent.Association",connect.Token);VerifyOwner(pipe);
        await CollectorPipe.Write(pipe,input,ct);
        return await CollectorPipe.Read<CompanyAssociationResult>(pipe,ct);
    }
    internal static async Task<CompanyAssociationResult> Associate(CompanyAssociationInput input){
        // Read-only requests get 8 seconds overall and skip loading the identity and provisioning
        // the key; all others get 110 seconds.
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(input.ReadOnly?8:110));
        using var identity=input.ReadOnly?null:CompanyDeviceIdentity.CreateOrLoad();
        if(!input.ReadOnly)EnrollmentKeyProvisioning.EnsureProvisioned();
        var result=await AssociateService(input,timeout.Token);
        // The service's values win; the input's values fill in when those are null.
        var code=result.CompanyCode??input.CompanyCode;var location=result.LocationName??input.LocationName;
        var status=result.Status;
        // A hint is kept only for PENDING or ENROLLED with an eight-digit code and a non-blank
        // location; I/O and access errors while saving it are ignored.
        if((status=="PENDING"||status=="ENROLLED")&&
           Regex.IsMatch(code,"^[0-9]{8}$")&&!string.IsNullOrWhiteSpace(location))
        {
            try{CompanyDeviceIdentity.SaveHint(new CompanyAssociationHint(code,location));}
            catch(IOException){}catch(UnauthorizedAccessException){}
        }
        return result;
    }
    /// <summary>
    /// Arms are tried top down; TaskCanceledException counts as OperationCanceledException, and
    /// anything unmatched gets the generic retry text.
    /// </summary>
    internal static string AssociationError(Exception ex){
        return ex switch{Win32Exception=>"Windows nije dozvolio pristup lokalnom Agent servisu.",
            FileNotFoundException=>"Instalacija nije potpuna. Nedostaje bezbjedni pomoćni modul.",
            TimeoutException or OperationCanceledException=>"Agent servis ili administratorska potvrda nijesu odgovorili na vrijeme.",
            InvalidOperationException when ex.Message.Contains("administratorska potvrda",StringComparison.OrdinalIgnoreCase)=>ex.Message,
            InvalidDataException when ex.Message=="MONITORING_PLAN_UNCONFIRMED"=>"Izaberite paket nadzora pre povezivanja.",
            InvalidDataException when ex.Message=="SETUP_CODE_REQUIRED"=>"Unesite važeći jednokratni instalacioni kod ZennoRio operatora.",
            InvalidDataException when ex.Message=="PENDING_ASSOCIATION_EXISTS"=>"Za ovaj računar već postoji zahtjev sa drugim podacima.",
            _=>"Agent servis nije prihvatio povezivanje. Pokrenite Dijagnostiku i pokušajte ponovo."};
    }
    internal static async Task<JsonObject> Lookup(string code)
    {
        // Rejects anything but eight ASCII digits before any network or identity work.
        if(code.Length!=8||code.Any(c=>!char.IsAsciiDigit(c)))throw new InvalidDataException();
        using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,Credentials=null,UseDefaultCredentials=false});
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var identity=CompanyDeviceIdentity.CreateOrLoad();
        var lookupClaim=identity.ClaimForAssociation();
        using var request=new HttpRequestMessage(HttpMethod.Post,"https://check.example/api/v1/company/lookup"){Content=new StringContent(JsonSerializer.Serialize(new{code,device=identity.DeviceId,claim=lookupClaim}),Encoding.UTF8,"application/json")};
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();
        // Uses the same one-extra-byte check as ReadStatus: bodies over 16384 bytes throw.
        await using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);var bytes=new byte[16385];int count=0;while(count<bytes.Length){int read=await stream.ReadAsync(bytes.AsMemory(count),timeout.Token);if(read==0)break;count+=read;}if(count>16384)throw new InvalidDataException();
        // JSON that is not an object, such as an array or null, throws too.
        return JsonNode.Parse(bytes.AsSpan(0,count))as JsonObject??throw new InvalidDataException();
    }
}
