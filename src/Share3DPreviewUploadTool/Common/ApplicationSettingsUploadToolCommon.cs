/*
 * Settings shared by the upload tool variants: the path of the request file named on the command
 * line.
 */
using System;
using System.Linq;

namespace Share3DPreviewUploadTool.Common
{
    public class ApplicationSettingsUploadToolCommon : DentalConfig.ApplicationSettingsProviderBase
    {
        public ApplicationSettingsUploadToolCommon()
        {
            // The command line is "<name> <request file>", after the program itself.
            Share3DPreviewRequestPath = Environment.GetCommandLineArgs().ElementAtOrDefault(2) ?? "";
        }

        public string Share3DPreviewRequestPath { get; set; }
    }
}
