/*
 * Models one terminal device as a flat set of nullable settings, status values and counters,
 * wrapped in a container class with a single member. OrgaCTAPIDeviceProperties only nests an
 * OrgaCTAPIDevicePropertyList under its properties member, so any value is reached through
 * properties first. Because properties is nullable, a null check comes before any read. Every
 * value is a nullable string, bool or int, and neither class has logic: no defaults, validation or
 * conversions. The Display attributes from System.ComponentModel.DataAnnotations attach German
 * labels that label-rendering code, such as ASP.NET Core display helpers, can read.
 * Reflection-based code, such as serializers and model binders, matches on the property names.
 */
using System.ComponentModel.DataAnnotations;

namespace BRIRENEX.NetzProxy.Models
{
    /// <summary>
    /// Property names are grouped by lowercase prefixes separated by underscores (sys_, net_,
    /// vendor_, card_, sicct_, tls_, gui_, sound_, update_, rmi_, tsl_), except for a few
    /// unprefixed fields near the end. Renaming a property changes the name that name-based binding
    /// sees, while editing a Display Name changes only the label. A nullable type cannot tell an
    /// absent value from an explicit null, so null simply means no value.
    /// </summary>
    public class OrgaCTAPIDevicePropertyList
    {
        [Display(Name = "SICCT Terminal Name")]
        public string? sys_terminalName { get; set; }
        [Display(Name = "Host Name")]
        public string? net_hostname { get; set; }
        [Display(Name = "Produkt Version ")]
        public string? vendor_productVersion { get; set; }
        [Display(Name = "Seriennummer")]
        public string? vendor_serialNumber { get; set; }
        [Display(Name = "MAC Adresse")]
        public string? net_lan_macAddr { get; set; }
        [Display(Name = "IP-Adresse")]
        public string? net_lan_ipAddr { get; set; }
        [Display(Name = "IP Adresse SICCT")]
        public string? sicct_ipAddr { get; set; }
        [Display(Name = "IP-Adresse VPN")]
        public string? net_vpn_ipAddr { get; set; }
        [Display(Name = "IP Adresse Konnektor")]
        public string? tls_client_ipAddr { get; set; }
        [Display(Name = "TLS Status Konnektor")]
        public string? tls_connction_status { get; set; }
        [Display(Name = "SICCT Session Status")]
        public string? sicct_session_status { get; set; }
        /// <summary>
        /// VPN state is a nullable bool, while the TLS and session states above are free-form
        /// strings whose allowed values this class does not restrict.
        /// </summary>
        [Display(Name = "VPN Status")]
        public bool? net_vpn_connected { get; set; }
        [Display(Name = "Aktive TSL")]
        public string? sicct_tls_caList { get; set; }
        [Display(Name = "gSMC-KT ICCSN")]
        public string? card_smkt_iccsn { get; set; }
        /// <summary>
        /// Card certificate data is kept as text. The activation and validity fields below are
        /// strings rather than DateTime, so any date comparison requires the caller to parse them
        /// first.
        /// </summary>
        [Display(Name = "gSMC-KT Zertifikatstyp AUT1")]
        public string? card_smkt_autType { get; set; }
        [Display(Name = "gSMC-KT AUT1 Aktivierung")]
        public string? card_smkt_autCed { get; set; }
        [Display(Name = "gSMC-KT AUT1 Gültigkeit")]
        public string? card_smkt_autCxd { get; set; }
        [Display(Name = "gSMC-KT Zertifikatstyp AUT2")]
        public string? card_smkt_aut2Type { get; set; }
        [Display(Name = "gSMC-KT AUT2 Aktivierung")]
        public string? card_smkt_aut2Ced { get; set; }
        [Display(Name = "gSMC-KT AUT2 Gültigkeit")]
        public string? card_smkt_aut2Cxd { get; set; }
        [Display(Name = "gSMC-KT Version")]
        public string? card_smkt_version { get; set; }
        /// <summary>
        /// The slot number is an int? with no range attribute, so any integer or null is accepted.
        /// </summary>
        [Display(Name = "gSMC-KT Slot Nummer")]
        public int? card_smkt_slotNum { get; set; }
        [Display(Name = "CVC Zertifikat Typ")]
        public string? card_smkt_rpsType { get; set; }
        [Display(Name = "CVC Zertifikat Aktivierung")]
        public string? card_smkt_rpsCed { get; set; }
        [Display(Name = "CVC Zertifikat Gültigkeit")]
        public string? card_smkt_rpsCxd { get; set; }
        [Display(Name = "Sprache")]
        public string? sys_locale { get; set; }
        /// <summary>
        /// DHCP is only a flag. The static and DHCP address groups below are stored side by side
        /// with net_lan_ipAddr, and this class does not choose which one applies.
        /// </summary>
        [Display(Name = "DHCP")]
        public bool? net_lan_dhcpEnabled { get; set; }
        [Display(Name = "Subnet Mask")]
        public string? net_lan_subnetMask { get; set; }
        [Display(Name = "Gateway Adresse")]
        public string? net_lan_gatewayIpAddr { get; set; }
        [Display(Name = "IP-Adresse (statisch) ")]
        public string? net_lan_ipAddrStatic { get; set; }
        [Display(Name = "Subnet Mask (statisch)")]
        public string? net_lan_subnetMaskStatic { get; set; }
        [Display(Name = "Gateway Adresse (statisch)")]
        public string? net_lan_gatewayIpAddrStatic { get; set; }
        [Display(Name = "IP-Adresse (DHCP)")]
        public string? net_lan_ipAddrDhcp { get; set; }
        [Display(Name = "Subnet Mask (DHCP)")]
        public string? net_lan_subnetMaskDhcp { get; set; }
        [Display(Name = "Gateway Adresse (DHCP)")]
        public string? net_lan_gatewayIpAddrDhcp { get; set; }
        [Display(Name = "Broadcast Adresse")]
        public string? net_lan_ipAddrBroadcast { get; set; }
        [Display(Name = "DNS Adresse")]
        public string? net_dns { get; set; }
        /// <summary>
        /// Both ports are int? with no range attribute, so values outside 0 to 65535 are not
        /// rejected here.
        /// </summary>
        [Display(Name = "SICCT TCP Port")]
        public int? sicct_tcpPort { get; set; }
        [Display(Name = "SICCT UDP Port")]
        public int? sicct_udpPort { get; set; }
        [Display(Name = "Unicast Addresse Service Announcement")]
        public string? sicct_ipAddrUnicast { get; set; }
        /// <summary>
        /// NTP on/off is a bool?, while the server address and time zone are plain strings with no
        /// format check.
        /// </summary>
        [Display(Name = "NTP Client Status")]
        public bool? sys_ntp_enabled { get; set; }
        [Display(Name = "NTP Server IP-Adresse")]
        public string? sys_ntp_serverIpAddr { get; set; }
        [Display(Name = "NTP Zeitzone")]
        public string? sys_locale_timeZone { get; set; }
        /// <summary>
        /// The VPN client block mixes switches, endpoints and credential material (password,
        /// pre-shared key, private key, PKCS12 data and its password), all as ordinary string
        /// properties. This class applies no masking or encoding, so whatever code displays or
        /// serializes the object decides how these values appear.
        /// </summary>
        [Display(Name = "VPN Client")]
        public bool? net_vpn_client_enabled { get; set; }
        [Display(Name = "VPN Server-Gateway")]
        public string? net_vpn_server_gateway { get; set; }
        [Display(Name = "VPN Server-CA Public Key")]
        public string? net_vpn_server_caCertificate { get; set; }
        /// <summary>
        /// Hash fields here and below are separate properties from the values they belong to;
        /// nothing in this class computes them or checks them against the key or certificate.
        /// </summary>
        [Display(Name = "VPN Server-CA Public Key Hash")]
        public string? net_vpn_server_caCertificateHash { get; set; }
        [Display(Name = "VPN Client-Authentifizierung")]
        public string? net_vpn_client_authMode { get; set; }
        [Display(Name = "VPN Client-Benutzerkennung")]
        public string? net_vpn_client_userId { get; set; }
        [Display(Name = "VPN Client-Passwort")]
        public string? net_vpn_client_passwd { get; set; }
        [Display(Name = "VPN Client-PreSharedKey IPsec Client")]
        public string? net_vpn_client_preSharedKey { get; set; }
        [Display(Name = "VPN Client-Private Key")]
        public string? net_vpn_client_privateKey { get; set; }
        [Display(Name = "VPN Client-Private Key Hash")]
        public string? net_vpn_client_privateKeyHash { get; set; }
        [Display(Name = "VPN Client-Zertifikat")]
        public string? net_vpn_client_certificate { get; set; }
        [Display(Name = "VPN Client-Zertifikat Hash")]
        public string? net_vpn_client_certificateHash { get; set; }
        [Display(Name = "VPN Client-Zertifikat Public Key Hash")]
        public string? net_vpn_client_certificatePubKeyHash { get; set; }
        [Display(Name = "VPN Client-Konfiguration PKCS12")]
        public string? net_vpn_pkcs12 { get; set; }
        [Display(Name = "VPN Client-Konfiguration PKCS12 Container")]
        public string? net_vpn_pkcs12_passwd { get; set; }
        [Display(Name = "VPN Client-Konfiguration")]
        public string? net_vpn_client_configuration { get; set; }
        [Display(Name = "VPN Client-Certificate Signing Request")]
        public string? net_vpn_client_csr { get; set; }
        /// <summary>
        /// The delay is an int?; the label gives no unit and the class performs no conversion.
        /// </summary>
        [Display(Name = "VPN Client-Dead-per-detection Delay")]
        public int? net_vpn_client_dpdDelaySecondsr { get; set; }
        [Display(Name = "VPN Client-Library Name")]
        public string? net_vpn_client_name { get; set; }
        [Display(Name = "VPN Status Kurzinfo")]
        public string? net_vpn_shortInfo { get; set; }
        /// <summary>
        /// Server CA details (issuer, subject, serial, expiry) are all strings.
        /// </summary>
        [Display(Name = "VPN Server CA Zertifikat Aussteller")]
        public string? net_vpn_server_caCertificateIssuer { get; set; }
        [Display(Name = "VPN Server CA Zertifikat Name")]
        public string? net_vpn_server_caCertificateSubject { get; set; }
        [Display(Name = "VPN Server CA Zertifikat Serien Nr")]
        public string? net_vpn_server_caCertificateSerial { get; set; }
        [Display(Name = "VPN Server CA Zertifikat Ablauf Datum")]
        public string? net_vpn_server_caCertificateCxd { get; set; }
        /// <summary>
        /// The imported-certificate count is a string rather than a number, so counting or
        /// comparing it requires parsing first.
        /// </summary>
        [Display(Name = "Anzahl der importierten CA-Zertifikate")]
        public string? net_vpn_server_caCertificateCounter { get; set; }
        /// <summary>
        /// Client certificate details mirror the server CA group above, with an added common name,
        /// and are likewise all strings.
        /// </summary>
        [Display(Name = "VPN Client Zertifikat Aussteller")]
        public string? net_vpn_client_certificateIssuer { get; set; }
        [Display(Name = "VPN Client Zertifikat Name")]
        public string? net_vpn_client_certificateSubject { get; set; }
        [Display(Name = "VPN Client Zertifikat Common Name")]
        public string? net_vpn_client_certificateCommonName { get; set; }
        [Display(Name = "VPN Client Zertifikat Serien Nr")]
        public string? net_vpn_client_certificateSerial { get; set; }
        [Display(Name = "VPN Client Zertifikat Ablauf Datum")]
        public string? net_vpn_client_certificateCxd { get; set; }
        /// <summary>
        /// The SICCT timing values are whole seconds according to their [s] labels. They are int?,
        /// so null means no value, not zero.
        /// </summary>
        [Display(Name = "Keepalive Intervall [s]")]
        public int? sicct_keepAliveIntervalSec { get; set; }
        [Display(Name = "Keepalive Timeout [s]")]
        public int? sicct_keepAliveTimeoutSec { get; set; }
        [Display(Name = "Block Read Timeout [s]")]
        public int? sicct_blockReadTimeoutSec { get; set; }
        [Display(Name = "Message Read Timeout [s]")]
        public int? sicct_messageReadTimeoutSec { get; set; }
        /// <summary>
        /// The maximum error count is an int? with no lower or upper bound enforced here.
        /// </summary>
        [Display(Name = "Max. Protokollfehler")]
        public int? sicct_maxErrors { get; set; }
        [Display(Name = "SSL Accept Timeout [s]")]
        public int? sicct_tls_acceptTimeoutSec { get; set; }
        [Display(Name = "TLS Version")]
        public string? sicct_tls_version { get; set; }
        [Display(Name = "Announcement Intervall [s]")]
        public int? sicct_announcementIntervalSec { get; set; }
        /// <summary>
        /// The admin-session and access switches are independent bool? flags; setting one does not
        /// affect the others.
        /// </summary>
        [Display(Name = "Admin Session")]
        public bool? sicct_adminSessionEnabled { get; set; }
        [Display(Name = "Set Status")]
        public bool? sicct_access_setStatusEnabled { get; set; }
        [Display(Name = "Download")]
        public bool? sicct_access_downloadEnabled { get; set; }
        /// <summary>
        /// Command permission is a single free-form string, not a parsed list or flag set.
        /// </summary>
        [Display(Name = "SICCT CI")]
        public string? sicct_commandPermission { get; set; }
        [Display(Name = "DHCP Client Status")]
        public string? net_lan_dhcpClientInfo { get; set; }
        /// <summary>
        /// The active pairing block and key numbers are int?, while the key modulus is held as a
        /// string.
        /// </summary>
        [Display(Name = "Aktive Pairing Block Nummer")]
        public int? sicct_pairing_active_blockNumber { get; set; }
        [Display(Name = "Aktiver SICCT Public Key")]
        public string? sicct_pairing_active_pubKeyModulus { get; set; }
        [Display(Name = "Nummer des Public Keys Aktiver Pairing Block")]
        public int? sicct_pairing_active_pubKeyNumber { get; set; }
        /// <summary>
        /// According to their labels, these hold temporary PIN error counters and the remaining
        /// lock time in seconds. All are int?, so the absence of a value stays distinguishable from
        /// a count of zero.
        /// </summary>
        [Display(Name = "Admin PIN-Temporärer Fehlerzähler")]
        public int? sys_localAdmin_pin_errCount { get; set; }
        [Display(Name = "Admin PIN-Temporäre Rest-Sperrzeit [s]")]
        public int? sys_localAdmin_pin_lockDuration { get; set; }
        [Display(Name = "Session PIN-Temporärer Fehlerzähler")]
        public int? sicct_sessionAdmin_pin_errCount { get; set; }
        [Display(Name = "Session PIN-Temporärer Fehlerzähler")]
        public int? sicct_sessionAdmin_pin_lockDuration { get; set; }
        /// <summary>
        /// TLS client and server peer details come in matching groups of subject, issuer, algorithm
        /// and curve, all as strings.
        /// </summary>
        [Display(Name = "TLS Client Authenticate Subject")]
        public string? tls_client_authSubject { get; set; }
        [Display(Name = "TLS Client Authenticate Aussteller")]
        public string? tls_client_authIssuer { get; set; }
        [Display(Name = "TLS Client Authenticate Algorithmus")]
        public string? tls_client_pubKeyAlgo { get; set; }
        [Display(Name = "TLS Client Authenticate EC Curve")]
        public string? tls_client_ecGroup { get; set; }
        [Display(Name = "TLS Server Authenticate Subject")]
        public string? tls_server_authSubject { get; set; }
        [Display(Name = "TLS Server Authenticate Aussteller")]
        public string? tls_server_authIssuer { get; set; }
        [Display(Name = "TLS Server Authenticate Algorithmus")]
        public string? tls_server_pubKeyAlgo { get; set; }
        [Display(Name = "TLS Server Authenticate EC Curve")]
        public string? tls_server_ecGroup { get; set; }
        [Display(Name = "TLS Cipher Suite SICCT aktiv")]
        public string? tls_cipherSuite { get; set; }
        /// <summary>
        /// Display and sound preferences: texts are strings and switches are bool?.
        /// </summary>
        [Display(Name = "Idle Bildschirmtext")]
        public string? gui_idleMessage { get; set; }
        [Display(Name = "gSMC-KT Warnmeldung bei Ablauf")]
        public bool? gui_smkt_expirationWarningEnabled { get; set; }
        [Display(Name = "Tasten Klick")]
        public bool? sound_keyClickEnabled { get; set; }
        [Display(Name = "Akustische Signale")]
        public bool? sound_acousticSignalingEnabled { get; set; }
        [Display(Name = "Start Jingle")]
        public bool? sound_jingleEnabled { get; set; }
        /// <summary>
        /// Both volume values are int? with no range attribute, so this class accepts any integer.
        /// </summary>
        [Display(Name = "Lautstärke")]
        public int? sound_volume { get; set; }
        [Display(Name = "Lautstärke PIN Schutz")]
        public int? sound_pinNoiseVolume { get; set; }
        [Display(Name = "Kiosk Modus ")]
        public bool? gui_kioskModeEnabled { get; set; }
        /// <summary>
        /// The update settings hold a file name, a server address, a polling switch and a poll
        /// window. The poll window is a string whose format is not checked here.
        /// </summary>
        [Display(Name = "Update-Datei Name ")]
        public string? update_fileName { get; set; }
        [Display(Name = "TFTP Server IP Adresse")]
        public string? update_serverIpAddr { get; set; }
        [Display(Name = "TFTP Polling Status")]
        public bool? update_tftp_poll_status { get; set; }
        [Display(Name = "TFTP Poll Timing")]
        public string? update_tftp_poll_window { get; set; }
        /// <summary>
        /// The RMI switch and timeout follow the same pattern, with the timeout in seconds
        /// according to its label.
        /// </summary>
        [Display(Name = "RMI Aktivierung")]
        public bool? rmi_sessionEnabled { get; set; }
        [Display(Name = "RMI Timeout [s]")]
        public int? rmi_timeout { get; set; }
        [Display(Name = "RMI Server Zertifikat")]
        public string? rmi_server_certificate { get; set; }
        [Display(Name = "RMI Server Zertifikat Signing Request")]
        public string? rmi_server_csr { get; set; }
        /// <summary>
        /// These form two parallel groups of certificate subject fields. The net_cert_def_*
        /// properties hold the default values, and the rmi_server_new_cert_* properties hold those
        /// for a new RMI server certificate. Nothing here copies the defaults into the new fields.
        /// </summary>
        [Display(Name = "RMI Server Zertifikat Default Länderkennung")]
        public string? net_cert_def_country { get; set; }
        [Display(Name = "RMI Server Zertifikat Default Bundesland")]
        public string? net_cert_def_state { get; set; }
        [Display(Name = "RMI Server Zertifikat Default Stadt")]
        public string? net_cert_def_city { get; set; }
        [Display(Name = "RMI Server Zertifikat Defalt Organisation")]
        public string? net_cert_def_org { get; set; }
        [Display(Name = "RMI Server Zertifikat Default Name")]
        public string? net_cert_def_name { get; set; }
        [Display(Name = "RMI Server Zertifikat Default eMail Adresse")]
        public string? net_cert_def_email { get; set; }
        [Display(Name = "RMI Server Zertifikat Länderkennung")]
        public string? rmi_server_new_cert_country { get; set; }
        [Display(Name = "RMI Server Zertifikat Bundesland")]
        public string? rmi_server_new_cert_state { get; set; }
        [Display(Name = "RMI Server Zertifikat Stadt")]
        public string? rmi_server_new_cert_city { get; set; }
        [Display(Name = "RMI Server Zertifikat Organisation")]
        public string? rmi_server_new_cert_org { get; set; }
        [Display(Name = "RMI Server Zertifikat Name")]
        public string? rmi_server_new_cert_name { get; set; }
        [Display(Name = "RMI Server Zertifikat eMail Adresse")]
        public string? rmi_server_new_cert_emailet { get; set; }
        /// <summary>
        /// Start time and expiry of the new certificate are strings, not date types, so ordering or
        /// validity checks need parsing.
        /// </summary>
        [Display(Name = "RMI Server Zertifikat Start Zeitpunkt")]
        public string? rmi_server_new_cert_notb { get; set; }
        [Display(Name = "RMI Server Zertifikat Ablaufdatum")]
        public string? rmi_server_new_cert_nota { get; set; }
        [Display(Name = "Remote SMC-B PIN")]
        public bool? rmi_smcb_pinEnabled { get; set; }
        [Display(Name = "Remote Pairing")]
        public bool? rmi_pairingEHealthTerminal_enabled { get; set; }
        /// <summary>
        /// Firmware version and build date are both plain strings.
        /// </summary>
        [Display(Name = "Firmware Version")]
        public string? sys_firmwareVersion { get; set; }
        [Display(Name = "Firmware Datum")]
        public string? sys_firmwareBuildDate { get; set; }
        /// <summary>
        /// The firmware group is stored twice, as a numeric ID and as a name; nothing in this class
        /// keeps the two consistent.
        /// </summary>
        [Display(Name = "Firmware Gruppe (ID)")]
        public int? update_allowedVersionSetId { get; set; }
        [Display(Name = "Firmware Gruppe")]
        public string? update_allowedVersionSet { get; set; }
        [Display(Name = "Hardware Version")]
        public string? vendor_hardwareVersion { get; set; }
        [Display(Name = "Hersteller ID")]
        public string? vendor_deviceManufacturerId { get; set; }
        [Display(Name = "Produkt Kürzel")]
        public string? vendor_deviceModelName { get; set; }
        [Display(Name = "Produkt Name")]
        public string? vendor_productName { get; set; }
        [Display(Name = "Version der CI-Partition")]
        public string? vendor_ciVersion { get; set; }
        [Display(Name = "Produkt Webseite ")]
        public string? vendor_url_productInfo { get; set; }
        /// <summary>
        /// Each TSL version is kept as a string, one property per variant.
        /// </summary>
        [Display(Name = "Version TSL-PU")]
        public string? tsl_puVersion { get; set; }
        [Display(Name = "Version TSL-RU")]
        public string? tsl_ruVersion { get; set; }
        [Display(Name = "Version TSL-TU")]
        public string? tsl_tuVersion { get; set; }
        [Display(Name = "Version TSL-LU")]
        public string? tsl_luVersion { get; set; }
        [Display(Name = "Version TSL-SU")]
        public string? tsl_suVersion { get; set; }
        /// <summary>
        /// The current poll ID is a string, while its error code is an int?.
        /// </summary>
        [Display(Name = "Aktuelle TFTP Update ID")]
        public string? update_tftp_poll_id { get; set; }
        [Display(Name = "TFTP Update Error Code")]
        public int? update_tftp_poll_idErr { get; set; }
        /// <summary>
        /// Each of the four card slots has the same three int? fields: status, card type and
        /// plug-cycle count. Status and type stay raw numbers because this class maps no codes to
        /// meanings.
        /// </summary>
        [Display(Name = "Status Slot 1")]
        public int? card_slot1_status { get; set; }
        [Display(Name = "Slot 1 Kartentyp")]
        public int? card_slot1_cardType { get; set; }
        [Display(Name = "Anzahl Steckzyklen Slot1")]
        public int? card_slot1_plugCycles { get; set; }
        [Display(Name = "Status Slot 2")]
        public int? card_slot2_status { get; set; }
        [Display(Name = "Slot 2 Kartentyp")]
        public int? card_slot2_cardType { get; set; }
        [Display(Name = "Anzahl Steckzyklen Slot2")]
        public int? card_slot2_plugCycles { get; set; }
        [Display(Name = "Status Slot 3")]
        public int? card_slot3_status { get; set; }
        [Display(Name = "Slot 3 Kartentyp")]
        public int? card_slot3_cardType { get; set; }
        [Display(Name = "Anzahl Steckzyklen Slot3")]
        public int? card_slot3_plugCycles { get; set; }
        [Display(Name = "Status Slot 4")]
        public int? card_slot4_status { get; set; }
        [Display(Name = "Slot 4 Kartentyp")]
        public int? card_slot4_cardType { get; set; }
        [Display(Name = "Anzahl Steckzyklen Slot4")]
        public int? card_slot4_plugCycles { get; set; }
        /// <summary>
        /// The last fields do not follow the prefix scheme. smcbPin holds a PIN as a plain string,
        /// and errormessage and devicename are ordinary strings.
        /// </summary>
        [Display(Name = "SMC-B PIN")]
        public string? smcbPin { get; set; }
        [Display(Name = "Fehlermeldung")]
        public string? errormessage { get; set; }
        [Display(Name = "Gerätename")]
        public string? devicename { get; set; }
        /// <summary>
        /// Uptime durations are strings rather than TimeSpan, so adding or comparing them requires
        /// the caller to parse them.
        /// </summary>
        [Display(Name = "Betriebsstunden gesamt")]
        public string? sys_uptime_durationTotal { get; set; }
        [Display(Name = "Betriebsstunden seit Neustart")]
        public string? sys_uptime_durationSinceBoot { get; set; }
        [Display(Name = "Betriebsstunden seit FW-Update")]
        public string? sys_uptime_durationSinceFwUpdate { get; set; }
        /// <summary>
        /// Boot counters are independent int? values; the class does not enforce that the total
        /// equals cold plus warm starts, or any other relation between them.
        /// </summary>
        [Display(Name = "Neustarts (Gesamtanzahl)")]
        public int? sys_boot_countTotal { get; set; }
        [Display(Name = "Kaltstart (Spannung aus/ein)")]
        public int? sys_boot_countCold { get; set; }
        [Display(Name = "Warmstarts (Gesamtanzahl)")]
        public int? sys_boot_countWarm { get; set; }
        [Display(Name = "Warmstarts seit FW-Update")]
        public int? sys_boot_countFwUpdate { get; set; }
        /// <summary>
        /// Disconnect counters are split by side (terminal or host) and by period (total or since
        /// boot), with no relation enforced between the four values.
        /// </summary>
        [Display(Name = "Verbindungsabbrüche durch Terminal (Gesamtanzahl)")]
        public int? sicct_connDisconn_byTerm_countTotal { get; set; }
        [Display(Name = "Verbindungsabbrüche durch Terminal seit Neustart")]
        public int? sicct_connDisconn_byTerm_countSinceBoot { get; set; }
        [Display(Name = "Verbindungsabbrüche durch Konnektor (Gesamtanzahl)")]
        public int? sicct_connDisconn_byHost_countTotal { get; set; }
        [Display(Name = "Verbindungsabbrüche durch Konnektor seit Neustart")]
        public int? sicct_connDisconn_byHost_countSinceBoot { get; set; }
    }

    /// <summary>
    /// Adds one level of nesting around the device list: an object whose only member is properties.
    /// </summary>
    public class OrgaCTAPIDeviceProperties
    {
        public OrgaCTAPIDevicePropertyList? properties { get; set; }
    }
}
