/*
 * Settings for this upload tool variant, layered on the common settings and read from XML. The
 * constructor sets the defaults: 3 retries, a 5 second retry delay, a 10 second connector info
 * wait, and the folder and file names of the user database settings. EnforceShare3DPreview is not
 * set there, so it defaults to false and the history check runs.
 */
using System.IO;
using System.Linq;
using Share3DPreviewUploadTool.Common;
using System.Xml.Serialization;

namespace Share3DPreviewUploadTool.ScanImport01
{
    [welnodor.GenerateXmlSerializerIncludeAttribute]
    public class ApplicationSettingsUploadToolScanImport01 : ApplicationSettingsUploadToolCommon
    {
        public ApplicationSettingsUploadToolScanImport01() : base()
        {
            StartMyiTeroConnectorRetryCount = 3;
            StartMyiTeroConnectorRetryDelaySeconds = 5;
            DentalDBUserSettingsFileName = "usersettings-db.xml";
            DentalDBUserSettingsStorageDirName = "DentalDB";
            MyiTeroConnectorInfoCreatedWaitTimeInSeconds = 10;
        }


        /// <summary>
        /// Computed from AppStartupDir on every read, and excluded from XML, so settings files
        /// cannot change it.
        /// </summary>
        [XmlIgnore]
        public string MyIteroConnectorPath { get => Path.Join(AppStartupDir, "myIteroConnector.exe"); }

        /// <summary>
        /// Counts retries after the first attempt, so 3 means four attempts in total.
        /// </summary>
        public uint StartMyiTeroConnectorRetryCount { get; set; }

        /// <summary>
        /// Waited after every failed attempt, including the last one.
        /// </summary>
        public uint StartMyiTeroConnectorRetryDelaySeconds { get; set; }


        // These must be specified in a setting because it is versioned
        public string DentalDBUserSettingsStorageDirName { get; set; }

        public string DentalDBUserSettingsFileName { get; set; }


        /// <summary>
        /// Time, in seconds, added to the current time when waiting for a Connector Info created by the MyiTero Connector.
        /// </summary>
        /// <value>Value in seconds.</value>
        public uint MyiTeroConnectorInfoCreatedWaitTimeInSeconds { get; set; }


        /// <summary>
        /// If true, we do not care if previous patient uploads were rejected or not
        /// The share 3Dpreview will be enforced
        /// </summary>
        public bool EnforceShare3DPreview { get; set; }
    }
}
