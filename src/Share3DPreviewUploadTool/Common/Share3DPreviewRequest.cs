/*
 * The upload request that the CAD program writes, read from the request file with XmlSerializer.
 */
namespace Share3DPreviewUploadTool.Common
{
    /// <summary>
    /// XmlSerializer fills each property from the child element of the same name. Elements absent
    /// from the file leave strings null and UploadSizeBytes at 0.
    /// </summary>
    public class Share3DPreviewRequest
    {
        public string Share3DPreviewPath { get; set; }

        public string ImportedOrderId { get; set; }

        public string DesignPreviewId { get; set; }

        public string DesignId { get; set; }

        public string CheckData { get; set; }

        public string UploadHash { get; set; }

        public long UploadSizeBytes { get; set; }

        public string LoggedInUserHash { get; set; }

        public string LastWriteDate { get; set; }

        public string? ProjectGuid { get; set; }

        /// <summary>
        /// Nullable, like ProjectGuid: a request file without this element leaves it null.
        /// </summary>
        public CreatedByApplication? CreatedByApplication { get; set; }
    }

    public class CreatedByApplication
    {
        public string Version { get; set; }

        public string VendorProductName { get; set; }

        public string VendorProductVersion { get; set; }
    }
}
