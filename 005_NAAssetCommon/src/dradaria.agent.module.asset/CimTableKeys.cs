namespace dradaria.agent.module.asset
{
    // The CIM tables an asset scan reports: FIELDS are the columns of each record (in this order), KEYS the
    // columns that tell one record from another.

    /// <summary>Table "ComputerSystem".</summary>
    public static class ComputerSystemKeys
    {
        public static readonly string[] FIELDS = new[] { "NetbiosName", "Domain", "Manufacturer", "Model", "SystemType", "SerialNumber", "UUID", "TotalPhysicalMemory", "PopulatedMemory_Slots", "TotalMemory_Slots", "ChassisType", "Version", "AMT_UUID", "AMT_Version", "wirelessmanagementstate" };
        public static readonly string[] KEYS = new[] { "NetbiosName" };
    }

    /// <summary>Table "Memory".</summary>
    public static class RAMKeys
    {
        public static readonly string[] FIELDS = new[] { "Location", "PartNumber", "SerialNumber", "Type", "Manufacturer", "Capacity", "Speed" };
        public static readonly string[] KEYS = new[] { "Location" };
    }

    /// <summary>Table "OperatingSystem".</summary>
    public static class OperatingSystemKeys
    {
        public static readonly string[] FIELDS = new[] { "ReportedOS", "Version", "OtherTypeDescription", "InstallDate", "OSArchitecture", "CSDVersion", "ServicePackMajor", "ServicePackMinor", "SerialNumber", "OSType", "OperatingSystemSKU", "OSProductSuite", "SuiteMask", "Publisher", "WProductType", "LastBootUpTime", "TimeSystemUp", "LicenseKey", "LicenseType" };
        public static readonly string[] KEYS = new[] { "ReportedOS" };
    }

    /// <summary>Table "NetworkAdapterConfiguration".</summary>
    public static class NetworkAdapterConfigurationKeys
    {
        public static readonly string[] FIELDS = new[] { "Description", "MACAddress", "IPAddresses", "HostName", "Gateway", "DHCPServer", "DNSServer", "AdapterType" };
        public static readonly string[] KEYS = new[] { "MACAddress", "IPAddresses" };
    }

    /// <summary>Table "NetworkAdapter".</summary>
    public static class NetworkAdapterKeys
    {
        public static readonly string[] FIELDS = new[] { "AdapterID", "MACAddress", "Description" };
        public static readonly string[] KEYS = new[] { "AdapterID" };
    }

    /// <summary>Table "Processor".</summary>
    public static class ProcessorKeys
    {
        public static readonly string[] FIELDS = new[] { "CPUID", "Name", "Description", "MaxClockSpeed", "ProcessorID", "NumberCpuCores", "ProcessorType" };
        public static readonly string[] KEYS = new[] { "CPUID" };
    }

    /// <summary>Table "Application".</summary>
    public static class ApplicationKeys
    {
        public static readonly string[] FIELDS = new[] { "DisplayName", "Publisher", "Version", "ProductId", "LicenseKey", "LicenseType", "InstallationDate" };
        public static readonly string[] KEYS = new[] { "DisplayName" };
    }

    /// <summary>Table "FolderForShare".</summary>
    public static class FolderForShareKeys
    {
        public static readonly string[] FIELDS = new[] { "ShareName", "Path" };
        public static readonly string[] KEYS = new[] { "ShareName" };
    }

    /// <summary>Table "MappedDrive".</summary>
    public static class MappedDriveKeys
    {
        public static readonly string[] FIELDS = new[] { "DriveName", "RemotePath" };
        public static readonly string[] KEYS = new[] { "DriveName" };
    }

    /// <summary>Table "PageFile".</summary>
    public static class PageFileKeys
    {
        public static readonly string[] FIELDS = new[] { "FileName", "FileSize" };
        public static readonly string[] KEYS = new[] { "FileName" };
    }

    /// <summary>Table "VideoController".</summary>
    public static class VideoControllerKeys
    {
        public static readonly string[] FIELDS = new[] { "VideoControllerID", "Name", "Description", "AdapterRAM" };
        public static readonly string[] KEYS = new[] { "VideoControllerID" };
    }

    /// <summary>Table "MediaAccessDevice".</summary>
    public static class MediaAccessDeviceKeys
    {
        public static readonly string[] FIELDS = new[] { "UniqueID", "Capabilities", "Capacity", "MediaType", "ModelNumber", "SerialNumber" };
        public static readonly string[] KEYS = new[] { "UniqueID" };
    }

    /// <summary>Table "LogicalDevice".</summary>
    public static class LogicalDeviceKeys
    {
        public static readonly string[] FIELDS = new[] { "VolumeName", "MaxCapacity", "ProviderName", "DriveType", "UniqueID", "StorageSNMPIndex" };
        public static readonly string[] KEYS = new[] { "VolumeName" };
    }

    /// <summary>Table "CIMService".</summary>
    public static class ServiceKeys
    {
        public static readonly string[] FIELDS = new[] { "ServiceName", "Caption", "ExecutableName", "StartupType", "UserAccount", "SWRunSNMPindex" };
        public static readonly string[] KEYS = new[] { "ServiceName" };
    }

    /// <summary>Table "Printer".</summary>
    public static class PrinterKeys
    {
        public static readonly string[] FIELDS = new[] { "Name", "Path", "Port", "SystemDefault" };
        public static readonly string[] KEYS = new[] { "Path" };
    }

    /// <summary>Table "Cucmdiscovery".</summary>
    public static class CUCMKeys
    {
        public static readonly string[] FIELDS = new[] { "Index", "ccmName", "ccmVersion" };
        public static readonly string[] KEYS = new[] { "Index" };
    }

    /// <summary>Table "PhyEntity".</summary>
    public static class PhyEntityKeys
    {
        public static readonly string[] FIELDS = new[] { "Index", "Model", "Serialnumber", "Manufacturer" };
        public static readonly string[] KEYS = new[] { "Index" };
    }

    /// <summary>Table "snmpdiscoveryresult".</summary>
    public static class SnmpDiscoveryResultKeys
    {
        public static readonly string[] FIELDS = new[] { "version", "community", "userName", "contextName", "authType", "authPassword", "encryptionType", "encryptionPassword", "port", "retry", "timeout" };
        public static readonly string[] KEYS = new[] { "version" };
    }

    /// <summary>Table "Login_Info".</summary>
    public static class SSHCredentialKeys
    {
        public static readonly string[] FIELDS = new[] { "UserName", "Password" };
        public static readonly string[] KEYS = new[] { "UserName" };
    }

    /// <summary>Table "teamviewer".</summary>
    public static class TeamViewerKeys
    {
        public static readonly string[] FIELDS = new[] { "id", "version" };
        public static readonly string[] KEYS = new[] { "id" };
    }

    /// <summary>Table "sql_wmi_commands".</summary>
    public static class SQLInstanceKeys
    {
        public static readonly string[] FIELDS = new[] { "InstanceName", "ServiceName", "Version", "Edition", "Architecture" };
        public static readonly string[] KEYS = new[] { "InstanceName" };
    }

    /// <summary>Table "hyperv_guest".</summary>
    public static class HyperVKeys
    {
        public static readonly string[] FIELDS = new[] { "guestname", "processID", "installdate", "EnabledState", "StatusDescriptions", "namespace" };
        public static readonly string[] KEYS = new[] { "guestname" };
    }

    /// <summary>Table "application_pool".</summary>
    public static class ApplicationPool
    {
        public static readonly string[] FIELDS = new[] { "name", "poolstate" };
        public static readonly string[] KEYS = new[] { "name" };
    }

    /// <summary>Table "webservice".</summary>
    public static class WebService
    {
        public static readonly string[] FIELDS = new[] { "name", "description" };
        public static readonly string[] KEYS = new[] { "name" };
    }

    /// <summary>Table "Battery".</summary>
    public static class BatteryKeys
    {
        public static readonly string[] FIELDS = new[] { "DeviceID", "Name", "Chemistry", "DesignCapacity", "FullChargeCapacity", "Status" };
        public static readonly string[] KEYS = new[] { "DeviceID" };
    }

    /// <summary>Table "MotherBoard".</summary>
    public static class MotherBoardKeys
    {
        public static readonly string[] FIELDS = new[] { "Manufacturer", "Product", "SerialNumber", "Version" };
        public static readonly string[] KEYS = new[] { "SerialNumber" };
    }

    /// <summary>Table "WirelessProfile".</summary>
    public static class WirelessProfileKeys
    {
        public static readonly string[] FIELDS = new[] { "Adapter", "SSID" };
        public static readonly string[] KEYS = new[] { "Adapter", "SSID" };
    }

    /// <summary>Table "RAIDBattery".</summary>
    public static class RAIDKeys
    {
        public static readonly string[] FIELDS = new[] { "controllername", "serialnumber" };
        public static readonly string[] KEYS = new[] { "serialnumber" };
    }

    /// <summary>Table "DellRaidBattery".</summary>
    public static class DellRAIDControllerBatteryKeys
    {
        public static readonly string[] FIELDS = new[] { "batteryindex", "controllerindex" };
        public static readonly string[] KEYS = new[] { "batteryindex" };
    }

    /// <summary>Table "Interface".</summary>
    public static class InterfaceKeys
    {
        public static readonly string[] FIELDS = new[] { "Index", "Descr", "Type", "ifAlias", "ifSpeed" };
        public static readonly string[] KEYS = new[] { "Index" };
    }

    /// <summary>Table "BIOS".</summary>
    public static class BIOSKeys
    {
        public const string CurrentLanguage = "CurrentLanguage";
        public const string Manufacturer = "Manufacturer";
        public const string ReleaseDate = "ReleaseDate";
        public const string SerialNumber = "SerialNumber";
        public const string SMBIOSBIOSVersion = "SMBIOSBIOSVersion";
        public const string SMBIOSVersion = "SMBIOSVersion";
        public static readonly string[] FIELDS = { CurrentLanguage, Manufacturer, ReleaseDate, SerialNumber, SMBIOSBIOSVersion, SMBIOSVersion };
        public static readonly string[] KEYS = { SerialNumber };
    }

    /// <summary>Table "ServerFeature".</summary>
    public static class ServerFeaturesKeys
    {
        public const string Name = "Name";
        public const string ID = "ID";
        public const string ParentID = "ParentID";
        public static readonly string[] FIELDS = { Name, ID, ParentID };
        public static readonly string[] KEYS = { ID };
    }

    /// <summary>Table "Port".</summary>
    public static class PortsKeys
    {
        public const string Port = "Port";
        public const string ServiceName = "ServiceName";
        public static readonly string[] FIELDS = { Port, ServiceName };
        public static readonly string[] KEYS = { Port };
    }

    /// <summary>Table "MIBOID".</summary>
    public static class MIBKeys
    {
        public const string MIBOID = "MIBOID";
        public const string Index = "Index";
        public const string Value = "Value";
        public static readonly string[] FIELDS = { MIBOID, Index, Value };
        public static readonly string[] KEYS = { MIBOID, Index };
    }

    /// <summary>Table "USBDevice".</summary>
    public static class USBDeviceKeys
    {
        public const string Caption = "Caption";
        public const string Manufacturer = "Manufacturer";
        public const string Status = "Status";
        public static readonly string[] FIELDS = { Caption, Manufacturer, Status };
        public static readonly string[] KEYS = { Caption };
    }

    /// <summary>Table "patch_other": the hotfixes of a Windows machine; the probe keys them by article and title.</summary>
    public static class CimPatchOtherKeys
    {
        public static readonly string[] FIELDS = new[] { "Title", "Description", "KBArticleIDs", "MoreInfoURLs", "InstalledDate", "InstallationResult" };
        public static readonly string[] KEYS_PROBE = new[] { "KBArticleIDs", "Title" };
    }

    /// <summary>Tables "BackupJob" (the backup sets found) and "BackupDiscoConfig" (how they were found).</summary>
    public static class BackupKeys
    {
        public const string Account = "Account";
        public const string BackupSet = "BackupSet";
        public const string DBName = "DBName";
        public const string DiscoveryType = "DiscoveryType";
        public const string Instance = "Instance";
        public const string JobName = "JobName";
        public const string LastRunStatus = "LastRunStatus";
        public const string LastRunTime = "LastRunTime";
        public const string Password = "Password";
        public const string Port = "Port";
        public const string TargetURI = "TargetURI";
        public static readonly string[] BACKUPSET_FIELDS = { DiscoveryType, JobName, BackupSet, LastRunTime, LastRunStatus, TargetURI };
        public static readonly string[] BACKUPSET_KEYS = { DiscoveryType, JobName, BackupSet };
        public static readonly string[] BACKUPCONFIG_FIELDS = { DiscoveryType, TargetURI, Port, Account, Password, Instance, DBName };
        public static readonly string[] BACKUPCONFIG_KEYS = { DiscoveryType, TargetURI };
    }
}
