/*
 * Lists each probe with the module it belongs to, the observation keys it reports, and whether it
 * may need elevation. Each definition is built from one space-separated key string, which keeps
 * the table to one literal per probe. Several probes can share a module: eight probes report
 * ENDPOINT keys and seven report ACCESS keys, while WIFI, BACKUP, CLOUD_SYNC, OFFICE, SOFTWARE,
 * DATABASES, FIREWALL and ENCRYPTION each have a single probe.
 */
using ZennoRio.SecurityCheck.Contracts;
namespace ZennoRio.SecurityCheck.Collectors;
/// <summary>
/// MayRequireElevation is false unless Define is passed true. In this table that holds for nine
/// probes: Tpm, DeviceGuard, Activation, DiskHealth, SecurityEvents, Defender, Encryption, Accounts
/// and Smb.
/// </summary>
public sealed record ProbeDefinition(ProbeCode Code, string Module, string[] Keys, bool MayRequireElevation = false);
public static class ProbeCatalog
{
    /// <summary>
    /// Keys are split on each single space, so "a b" yields two keys, while a doubled space such as
    /// "a  b" yields three, the middle one empty.
    /// </summary>
    private static ProbeDefinition Define(ProbeCode c, string m, string k, bool elevated = false) => new(c, m, k.Split(' '), elevated);
    /// <summary>
    /// The array order follows this literal, starting with WIFI, BACKUP and CLOUD_SYNC, and does
    /// not follow the order of CollectorCatalog.Modules. Probe sizes vary widely: Backup lists
    /// eight keys and AccessRegistry eleven, while CloudSync, Disk, DiskHealth, Join and Netbios
    /// each list one.
    /// </summary>
    public static readonly ProbeDefinition[] All = [
        Define(ProbeCode.Wifi,"WIFI","wifi.connection wifi.open_or_wep wifi.strong_auth"), Define(ProbeCode.Backup,"BACKUP","backup.products backup.job_detected backup.last_job_state backup.last_success backup.last_failure backup.last_success_age_hours backup.destination_class backup.recent_failure_count"), Define(ProbeCode.CloudSync,"CLOUD_SYNC","cloud_sync.products"),
        Define(ProbeCode.Office,"OFFICE","office.inventory office.supported office.activation.state office.activation.channel office.activation.grace_days office.macro_policy office.protected_view office.security_policies"), Define(ProbeCode.Software,"SOFTWARE","software.inventory software.browser_support software.risk_software_support software.remote_tools software.vpn_clients software.backup_products software.database_products software.business_signatures"), Define(ProbeCode.Databases,"DATABASES","databases.engines databases.unsupported_engines databases.exposure"),
        Define(ProbeCode.Os,"ENDPOINT","endpoint.os.snapshot endpoint.os.supported"), Define(ProbeCode.Boot,"ENDPOINT","endpoint.boot.mode endpoint.boot.secure_boot"), Define(ProbeCode.Tpm,"ENDPOINT","endpoint.tpm.present endpoint.tpm.version endpoint.tpm.ready",true), Define(ProbeCode.DeviceGuard,"ENDPOINT","endpoint.vbs.enabled endpoint.memory_integrity.enabled",true), Define(ProbeCode.Activation,"ENDPOINT","endpoint.activation.state endpoint.activation.channel endpoint.activation.grace_days",true), Define(ProbeCode.Disk,"ENDPOINT","endpoint.disk.capacity"), Define(ProbeCode.DiskHealth,"ENDPOINT","endpoint.disk.health",true), Define(ProbeCode.SecurityEvents,"ENDPOINT","endpoint.recent.service_failures",true),
        Define(ProbeCode.UpdateFast,"WINDOWS_UPDATE","windows_update.service.state windows_update.pending_reboot windows_update.configuration"), Define(ProbeCode.UpdateHistory,"WINDOWS_UPDATE","windows_update.last_security_update windows_update.failure_count"), Define(ProbeCode.UpdateMissing,"WINDOWS_UPDATE","windows_update.missing_security_count"),
        Define(ProbeCode.Antivirus,"ANTIVIRUS","antivirus.products antivirus.enabled antivirus.realtime antivirus.definitions_age_hours antivirus.last_update"), Define(ProbeCode.Defender,"ANTIVIRUS","antivirus.behavior_monitoring antivirus.cloud_protection antivirus.pua_protection antivirus.controlled_folder_access antivirus.tamper_protection antivirus.reputation antivirus.recent_detection_count",true),
        Define(ProbeCode.Firewall,"FIREWALL","firewall.service.state firewall.domain.enabled firewall.private.enabled firewall.public.enabled firewall.inbound_policy firewall.exposure_rules"), Define(ProbeCode.Encryption,"ENCRYPTION","encryption.system_drive encryption.bitlocker.enabled encryption.encryption.state encryption.protection.enabled",true),
        Define(ProbeCode.Accounts,"ACCESS","access.local_user_count access.local_admin_count access.builtin_admin.enabled access.guest.enabled",true), Define(ProbeCode.Join,"ACCESS","access.join.state"), Define(ProbeCode.Lockout,"ACCESS","access.password_policy access.lockout_policy"), Define(ProbeCode.AccessRegistry,"ACCESS","access.autologin.enabled access.rdp.enabled access.rdp.nla access.remote_assistance access.windows_hello access.openssh.state access.telnet.state access.ftp.state access.remote_registry.state access.llmnr.enabled access.legacy_tls.enabled"), Define(ProbeCode.Smb,"ACCESS","access.smb1.enabled access.smb.signing access.smb.insecure_guest",true), Define(ProbeCode.Listeners,"ACCESS","access.listening_ports access.winrm.transports"), Define(ProbeCode.Netbios,"ACCESS","access.netbios.enabled")];
}
