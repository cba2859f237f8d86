/*
 * The data contracts of the connector's Share3DPreview operation: its request and declared faults.
 */
using System.Runtime.Serialization;

namespace Share3DPreviewUploadTool.Common.DataContracts
{
    [DataContract]
    public class UploadFileToiTeroRequest
    {
        [DataMember] public int OrderId { get; set; }
        [DataMember] public string DesignId { get; set; }
        [DataMember] public string DesignPreviewId { get; set; }
        [DataMember] public string CreatedDate { get; set; }
        [DataMember] public string FileUploadPath { get; set; }
        [DataMember] public long FileLength { get; set; }
        [DataMember] public string FileHash { get; set; }
        [DataMember] public string? ProjectGUID { get; set; }
        [DataMember] public string ImportedOrderId { get; set; }
        [DataMember] public string CheckData { get; set; }
        [DataMember] public string LoggedInUserHash { get; set; }
        [DataMember] public ApplicationInfo? ApplicationInfo { get; set; }
    }

    [DataContract]
    public class ApplicationInfo
    {
        [DataMember] public string Version { get; set; }
        [DataMember] public string VendorProductName { get; set; }
        [DataMember] public string VendorProductVersion { get; set; }
    }

    /// <summary>
    /// The connector could not connect to the upstream server.
    /// </summary>
    [DataContract]
    public class UpstreamServerConnectionFault
    {
    }

    /// <summary>
    /// The upstream server answered with 502, 503 or 504.
    /// </summary>
    [DataContract]
    public class UpstreamServerUnavailableFault
    {
    }
}
