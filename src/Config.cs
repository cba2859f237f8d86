/*
 * Static access point for the tool's settings. The static constructor installs a fresh settings
 * object with its defaults. The property casts the base class's shared provider field to this
 * variant's type, so it returns null if an object of another type is stored there.
 */
using Share3DPreviewUploadTool.Common;
using Share3DPreviewUploadTool.Common.DataContracts;
using Welnodor.ThirdPartyConnector.Common.Wcf;
using log4net;
using myIteroConnector.Common;
using myIteroConnector.Model;
using Share3DPreviewUploadTool.ScanImport01.ServiceModel;
using System.ServiceModel;
using DentalConfig;
using System.Xml.Serialization;
using welnodor;

namespace Share3DPreviewUploadTool.ScanImport01
{
    public class Config : DentalConfig.ConfigBase
    {
        static Config()
        {
            ApplicationSettings = new ApplicationSettingsUploadToolScanImport01();
        }

        public static new ApplicationSettingsUploadToolScanImport01 ApplicationSettings { get => _ApplicationSettingsProviderBase as ApplicationSettingsUploadToolScanImport01; set => _ApplicationSettingsProviderBase = value; }
    }
}
