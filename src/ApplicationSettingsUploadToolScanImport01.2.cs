/*
 * Holds the ScanImport01 upload tool's settings on top of the common ones. The constructor sets
 * defaults before Program applies the XML settings files. MyIteroConnectorPath is computed from
 * AppStartupDir and is kept out of the XML.
 */
using System.IO;
using System.Xml.Serialization;

using Share3DPreviewUploadTool.Common;

namespace Share3DPreviewUploadTool.ScanImport01;

[welnodor.GenerateXmlSerializerInclude]
public class ApplicationSettingsUploadToolScanImport01 : ApplicationSettingsUploadToolCommon
{
    public ApplicationSettingsUploadToolScanImport01()
    {
        // With 3 retries, Program makes up to four attempts to reach the service, 5 seconds apart.
        StartMyiTeroConnectorRetryCount = 3;
        StartMyiTeroConnectorRetryDelaySeconds = 5;
        DentalDBUserSettingsFileName = "usersettings-db.xml";
        DentalDBUserSettingsStorageDirName = "DentalDB";
        // Added to the current UTC time to form the deadline that Program passes to
        // EnsureServiceProcessIsRunning.
        MyiTeroConnectorInfoCreatedWaitTimeInSeconds = 10;
    }

    //Neither deserialize nor serialize
    [XmlIgnore]
    public string MyIteroConnectorPath => Path.Join(AppStartupDir, "myIteroConnector.exe");

    public uint StartMyiTeroConnectorRetryCount { get; set; }
    public uint StartMyiTeroConnectorRetryDelaySeconds { get; set; }
    public string DentalDBUserSettingsStorageDirName { get; set; }
    public string DentalDBUserSettingsFileName { get; set; }
    public uint MyiTeroConnectorInfoCreatedWaitTimeInSeconds { get; set; }
    public bool EnforceShare3DPreview { get; set; }
}
