/*
 * Tests the parser of the one-line request form, whose fields are separated by && and fill the
 * request in a fixed order: path, imported order id, design preview id, design id, check data,
 * upload hash, size read as a long, user hash, last write date and project guid. Eight fields make
 * it throw ArgumentOutOfRangeException.
 */
using System;
using Share3DPreviewUploadTool.Common;
using Xunit;

namespace Share3DPreviewUploadTool.Tests
{
    public class CommandLineRequestParserTests
    {
        [Fact]
        public void ReadsEachFieldInItsPlace()
        {
            var request = CommandLineRequestParser.Deserialize("/p/preview.zip && ScanImport01@7 && preview && design && check && hash && 12 && user && 2026-12-18 && guid");

            Assert.Equal(
                new object?[] { "/p/preview.zip", "ScanImport01@7", "preview", "design", "check", "hash", 12L, "user", "2026-12-18", "guid" },
                new object?[] { request.Share3DPreviewPath, request.ImportedOrderId, request.DesignPreviewId, request.DesignId, request.CheckData, request.UploadHash, request.UploadSizeBytes, request.LoggedInUserHash, request.LastWriteDate, request.ProjectGuid });
        }

        [Fact]
        public void FewerThanNineFieldsThrow()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => CommandLineRequestParser.Deserialize("a && b && c && d && e && f && 1 && h"));
        }
    }
}
