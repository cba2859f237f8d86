/*
 * Builds a request from one line of fields separated by "&&", each trimmed and read by position.
 * The fields are path, order id, preview id, design id, check data, hash, size, user hash and
 * write date, with an optional project GUID last. Fewer than nine fields throws
 * ArgumentOutOfRangeException, and a non-numeric size makes long.Parse throw.
 */
using CsvHelper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Share3DPreviewUploadTool.Common
{
    public static class CommandLineRequestParser
    {
        public static Share3DPreviewRequest Deserialize(string line)
        {
            List<string> parameters = line.Split("&&")
                                              .Select(p => p.Trim())
                                              .ToList();

            return new Share3DPreviewRequest
            {
                Share3DPreviewPath = parameters[0],
                ImportedOrderId = parameters[1],
                DesignPreviewId = parameters[2],
                DesignId = parameters[3],
                CheckData = parameters[4],
                UploadHash = parameters[5],
                UploadSizeBytes = long.Parse(parameters[6]),
                LoggedInUserHash = parameters[7],
                LastWriteDate = parameters[8],
                ProjectGuid = parameters.ElementAtOrDefault(9)
            };
        }
    }
}
