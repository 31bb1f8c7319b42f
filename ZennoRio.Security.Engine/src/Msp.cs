/*
 * Turns finding codes into NormalizedFinding records with fixed family, severity, owner, timeframe
 * and remediation text. FromContract reads severity, owner and timeframe from the current
 * SecurityEngineContract entry for a code. It pairs them with a built-in per-code detail sentence
 * and shared story, action and verification text. FromLegacyCode instead carries every value for
 * each older code itself and routes them through Create, which fixes the owner.
 * QuestionnaireContract.Normalize passes ORG- codes that are not in the legacy table, so they take
 * its organizational default branch.
 */
namespace ZennoRio.Security.Engine;
/// <summary>Closed remediation language for confirmed findings.</summary>
internal static class Msp {
 internal static NormalizedFinding FromContract(string code,string source,string? detail=null){
  // Single requires exactly one contract entry with this code. An unknown code or a duplicated
  // entry throws InvalidOperationException, so a code without a contract entry never reaches the
  // default detail text below.
  var c=SecurityEngineContract.Current.Findings.Single(f=>f.Code==code);
  // The contract stores severity, owner and timeframe as strings. Enum.Parse matches them to enum
  // member names case-sensitively and throws ArgumentException on a mismatch, so the contract
  // spellings must equal the enum names.
  var s=Enum.Parse<FindingSeverity>(c.Severity);
  var o=Enum.Parse<RemediationOwner>(c.Owner);
  var t=Enum.Parse<RemediationTimeframe>(c.Timeframe);
  // A caller's detail always wins. Otherwise the detail comes from this per-code table, and a code
  // with no entry gets the generic confirmed-finding sentence.
  var detailText=detail??(code switch{
   "WP3-AV-PRODUCT"=>"Nije pronađen pouzdano registrovan aktivan antivirusni proizvod.",
   "WP3-AV-DISABLED"=>"Endpoint zaštita je potvrđeno neaktivna.",
   "WP3-AV-REALTIME"=>"Zaštita u realnom vremenu je potvrđeno neaktivna.",
   "WP3-AV-DEFINITIONS"=>"Antivirusne definicije su starije od 72 sata.",
   "WP3-OS-UNSUPPORTED"=>"Windows izdanje je van redovne podrške proizvođača.",
   "WP3-WINDOWS-REBOOT"=>"Potreban je restart za dovršetak promjena.",
   "WP3-FIREWALL"=>"Efektivna firewall zaštita je potvrđeno neaktivna.",
   "WP3-SMB1"=>"SMB1 je uključen.",
   "WP3-GUEST"=>"Guest nalog je uključen.",
   "WP3-INSECURE-GUEST"=>"Nesiguran SMB guest pristup je uključen.",
   "WP3-BACKUP-FAILED"=>"Posljednji potvrđeni backup posao nije uspio.",
   "WP3-BACKUP-STALE"=>"Posljednji potvrđeni uspješan backup stariji je od 72 sata.",
   "WP3-OFFICE-UNSUPPORTED"=>"Office izdanje je van podrške.",
   "WP3-BROWSER-UNSUPPORTED"=>"Najmanje jedan podržani browser je van podržanog lifecycle-a.",
   "WP3-DATABASE-UNSUPPORTED"=>"Prepoznat database engine je van podrške.",
   "WP3-WIFI-WEAK"=>"Aktivna Wi-Fi veza koristi otvorenu mrežu ili WEP.",
   _=>"Potvrđen bezbjednosni nalaz."});
  // Story, action and the verification text in the return are the same for every contract code.
  // Only detail, family, severity, owner and timeframe vary by code.
  var story="Potvrđeno stanje povećava rizik incidenta ili prekida poslovanja.";
  var action="Potvrditi obim i sprovesti kontrolisanu sanaciju.";
  return new(code,c.Family,s,detailText,source,story,action,o,t,"Ponoviti svježu tehničku provjeru iste kontrole.");
 }
 /// <summary>
 /// Maps older finding codes to complete findings without consulting the contract. Caller detail is
 /// used only for WP2-AV-001, WP2-FW-001 and the default branch; every other code ignores it and
 /// keeps its fixed text. Any unlisted code, such as the questionnaire's ORG- codes, becomes a
 /// MEDIUM ORGANIZATIONAL finding with REVIEW timeframe.
 /// </summary>
 internal static NormalizedFinding FromLegacyCode(string code,string source,string? detail=null){
  return code switch
  {
   "WP2-AV-001" => Create(code, "AV", FindingSeverity.HIGH, detail ?? "Endpoint zaštita je prijavljena kao neaktivna.", source, "Zlonamerni softver može da se izvrši bez aktivne zaštite.", "Proveriti registrovane zaštitne proizvode i obnoviti odobrenu zaštitu.", RemediationTimeframe.IMMEDIATE, "Ponoviti tehničku proveru i potvrditi aktivnu zaštitu."),
   "WP2-AV-002" => Create(code, "AV", FindingSeverity.HIGH, "Zaštita u realnom vremenu je prijavljena kao neaktivna.", source, "Zlonamerni softver može da se izvrši bez aktivnog nadzora.", "Proveriti politiku proizvoda i uključiti odobrenu zaštitu u realnom vremenu.", RemediationTimeframe.IMMEDIATE, "Ponoviti proveru real-time stanja proizvoda."),
   "WP-ENDPOINT-007" => Create(code, "AV", FindingSeverity.MEDIUM, "Definicije zaštite su starije od 72 sata.", source, "Zastarele definicije mogu propustiti novije pretnje.", "Proveriti ažuriranje i poslednju uspešnu sinhronizaciju.", RemediationTimeframe.DAYS_7, "Potvrditi novu starost definicija posle ažuriranja."),
   "WP2-LIFECYCLE-OS" => Create(code, "OS_LIFECYCLE", FindingSeverity.HIGH, "Operativni sistem je van redovne podrške proizvođača.", source, "Bezbednosne ispravke možda nisu dostupne.", "Potvrditi izdanje i podršku, pa planirati kontrolisanu migraciju.", RemediationTimeframe.DAYS_30, "Ponoviti proveru verzije i lifecycle statusa."),
   "WPV2-WINDOWS-REBOOT" => Create(code, "WINDOWS_UPDATE", FindingSeverity.LOW, "Windows prijavljuje da je potreban restart.", source, "Neke bezbednosne ispravke možda još nisu aktivne.", "Dogovoriti kontrolisan restart van radnog vremena.", RemediationTimeframe.DAYS_7, "Posle restarta potvrditi da pending-reboot signal više ne postoji."),
   "WP2-FW-001" => Create(code, "FIREWALL", FindingSeverity.HIGH, detail ?? "Efektivna firewall zaštita je prijavljena kao neaktivna.", source, "Neželjene veze mogu dopreti do uređaja.", "Potvrditi efektivni profil i alternativni firewall pre primene odobrene politike.", RemediationTimeframe.IMMEDIATE, "Ponoviti proveru servisa i svih efektivnih profila."),
   "WP2-ACCESS-001" => Create(code, "SMB", FindingSeverity.HIGH, "SMB1 je uključen.", source, "Zastareli protokol povećava izloženost.", "Popisati zavisnosti i planirati kontrolisan prelazak sa SMB1.", RemediationTimeframe.DAYS_7, "Ponoviti proveru SMB1 funkcije posle promene."),
   "WP2-ACCESS-002" => Create(code, "GUEST", FindingSeverity.MEDIUM, "Guest nalog je uključen; mrežni pristup nije potvrđen.", source, "Nepotreban nalog može omogućiti neželjen pristup.", "Potvrditi namenu, ovlašćenja i ograničenja naloga.", RemediationTimeframe.DAYS_7, "Potvrditi stanje naloga i dozvola."),
   "WP-ACCESS-001" => Create(code, "RDP", FindingSeverity.MEDIUM, "Remote Desktop je uključen; javna izloženost nije potvrđena.", source, "Udaljeni pristup zahteva odobrenu namenu i politiku pristupa.", "Proveriti ovlašćenja, VPN ograničenja i autentikaciju.", RemediationTimeframe.REVIEW, "Ponoviti lokalnu proveru i zasebno potvrditi mrežni opseg pristupa."),
   "WP2-BACKUP-001" => Create(code, "BACKUP_JOB", FindingSeverity.HIGH, "Poslednji potvrđeni backup posao nije uspeo; drugi poslovi su možda uspešni.", source, "Noviji podaci možda ne mogu da se vrate u potrebnom roku.", "Proveriti neuspešan posao, nezavisne kopije i odobren test oporavka.", RemediationTimeframe.IMMEDIATE, "Potvrditi novi uspešan posao i zaseban restore test."),
   "WP-BACKUP-002" => Create(code, "BACKUP_AGE", FindingSeverity.HIGH, "Poslednji potvrđeni uspešan backup je stariji od 72 sata.", source, "Noviji podaci možda nisu obuhvaćeni potvrđenom kopijom.", "Proveriti raspored, odredište i rezultat backup posla.", RemediationTimeframe.DAYS_7, "Potvrditi svež uspeh i po potrebi restore test."),
   "WP2-LIFECYCLE-OFFICE" => Create(code, "OFFICE_LIFECYCLE", FindingSeverity.MEDIUM, "Najmanje jedno identifikovano Office izdanje je van redovne podrške.", source, "Bezbednosne ispravke možda nisu dostupne.", "Potvrditi izdanje i poslovne zavisnosti, pa planirati nadogradnju.", RemediationTimeframe.DAYS_30, "Ponoviti inventory i lifecycle proveru."),
   "WP2-LIFECYCLE-DB" => Create(code, "DATABASE_LIFECYCLE", FindingSeverity.HIGH, "Identifikovana verzija baze je van redovne podrške.", source, "Nepodržan engine može ostati bez bezbednosnih ispravki.", "Proveriti vendor podršku, kompatibilnost i restore pre planirane nadogradnje.", RemediationTimeframe.DAYS_30, "Ponoviti proveru engine verzije i podrške."),
   "WP2-WIFI-001" => Create(code, "WIFI", FindingSeverity.HIGH, "Provereni Wi-Fi koristi otvorenu mrežu ili WEP.", source, "Bežični saobraćaj ili pristup mogu biti nedovoljno zaštićeni.", "Proveriti izolaciju i preći na odobrenu modernu Wi-Fi politiku.", RemediationTimeframe.IMMEDIATE, "Ponoviti proveru autentikacije aktivne veze."),
   _ => Create(code, "ORGANIZATIONAL", FindingSeverity.MEDIUM, detail ?? "Potvrđen organizacioni rizik.", source, "Nedostatak kontrole može povećati poslovni rizik.", "Dogovoriti odgovornu osobu, rok i dokaz sprovedene kontrole.", RemediationTimeframe.REVIEW, "Pregledati dokumentovani dokaz i ponoviti procenu."),
  };
 }
 /// <summary>
 /// Inserts RemediationOwner.ZENNORIO between action and timeframe, so every legacy finding gets
 /// that owner. The arguments are positional, so their order must stay in step with the
 /// NormalizedFinding constructor.
 /// </summary>
 private static NormalizedFinding Create(string code,string family,FindingSeverity severity,string detail,string source,string story,string action,RemediationTimeframe timeframe,string verification)=>new(code,family,severity,detail,source,story,action,RemediationOwner.ZENNORIO,timeframe,verification);
}
