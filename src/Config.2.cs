/*
 * Exposes a static, typed ApplicationSettings by storing the ScanImport01 settings in ConfigBase's
 * shared field. The getter's "as" cast returns null if a different settings type was stored there.
 */
using DentalConfig;
using DentalConfig.Utils;

using myIteroConnector.Common;

namespace Share3DPreviewUploadTool.ScanImport01
{
    public class Config : ConfigBase
    {
        static Config()
        {
            ApplicationSettings = new ApplicationSettingsUploadToolScanImport01();
        }

        public static new ApplicationSettingsUploadToolScanImport01 ApplicationSettings
        {
            get { return _ApplicationSettingsProviderBase as ApplicationSettingsUploadToolScanImport01; }
            set { _ApplicationSettingsProviderBase = value; }
        }
    }
}
