/*
 * Decides, from the transfer metadata files in a project directory, whether the doctor has
 * answered the last listed 3D preview upload. The constructor validates the directory and loads
 * every file with the connector's metadata extension, throwing if none load. That leaves
 * PreviousPreviewJudgedByDoctor a non-empty list to search. An answer is recognised as an entry
 * whose reply-to message id equals the upload's case state message id and whose case state is
 * approved or rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using myIteroConnector.Common;
using myIteroConnector.Common.Model;

using ILog = log4net.ILog;
using LogManager = log4net.LogManager;

namespace Share3DPreviewUploadTool.ScanImport01;

internal class ProjectHistoryChecker
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(ProjectHistoryChecker));

    private readonly string _projectDir;
    /// <summary>
    /// Holds one entry per metadata file, in Directory.GetFiles order; that order decides which
    /// upload counts as last.
    /// </summary>
    private readonly List<MyIteroTransferMetadata> _transferMetadata;

    public ProjectHistoryChecker(string projectDir)
    {
        _projectDir = projectDir;
        if (string.IsNullOrEmpty(_projectDir))
            throw new ArgumentException("Given project directory is not valid.", nameof(projectDir));

        if (Path.IsPathRooted(_projectDir) == false)
            throw new ArgumentException($"Given project directory '{_projectDir}' is not rooted.", nameof(projectDir));

        _transferMetadata = GetTransferMetadata(projectDir);

        // A missing directory and a load failure both come back as an empty list, so both end in
        // this exception.
        if (_transferMetadata == null || _transferMetadata.Count == 0)
            throw new InvalidOperationException(
                $"No metadata found in directory '{_projectDir}'. Is it really a MyiTero project?");
    }

    private List<MyIteroTransferMetadata> GetTransferMetadata(string projectDir)
    {
        var meta = new List<MyIteroTransferMetadata>();

        if (Directory.Exists(_projectDir) == false)
        {
            _logger.Error($"Could not load transfer metadata from directory '{projectDir}'. Directory does not exist.");
            return meta;
        }

        try
        {
            var files = Directory.GetFiles(projectDir, "*" + KnownMyiTeroExtensions.myIteroMetaExtension);

            foreach (var file in files)
            {
                // One file that fails to load sends control to the catch below, which drops every
                // entry already loaded.
                meta.Add(MyIteroTransferMetadata.Load(file));
            }

            _logger.Debug(
                $"Loaded {meta.Count} {KnownMyiTeroExtensions.myIteroMetaExtension} files from directory '{projectDir}'.");
            return meta;
        }
        catch (Exception ex)
        {
            _logger.Error($"Could not load transfer metadata from directory '{projectDir}'.", ex);
            return new List<MyIteroTransferMetadata>();
        }
    }

    public bool PreviousPreviewJudgedByDoctor()
    {
        if (_transferMetadata == null)
            throw new ArgumentNullException(nameof(_transferMetadata));

        // LastOrDefault picks by list position, not by any timestamp.
        var lastShare3DpreviewUploadMetaData =
            _transferMetadata.LastOrDefault(meta => meta.Share3DPreviewUploadCompletedMetadata != null);

        // With no uploaded preview there is nothing to wait for, so sharing is allowed.
        if (lastShare3DpreviewUploadMetaData == null)
        {
            _logger.Info("No 3D preview uploaded yet.");
            return true;
        }

        // Every entry is searched for the answer, including entries listed before the upload.
        if (_transferMetadata.Any(meta => PreviousPreviewJudgedByDoctorCore(meta, lastShare3DpreviewUploadMetaData)))
        {
            _logger.Info("Doctor already judged last upload.");
            return true;
        }
        else
        {
            _logger.Info("Doctor did not judge last upload yet.");
            return false;
        }
    }

    private bool PreviousPreviewJudgedByDoctorCore(
        MyIteroTransferMetadata meta,
        MyIteroTransferMetadata lastShare3DpreviewUploadMetaData)
    {
        // A missing CaseStateMessageInfo or reply reference gives null, which returns false. The
        // match is a string comparison: an upload with CaseStateMessageId "A" is matched only by
        // an entry whose reply reference prints as "A".
        var replyToMessageId = meta.CaseStateMessageInfo?.ReplyToCaseStateMessage?.ToString();

        if (replyToMessageId == null
            || replyToMessageId != lastShare3DpreviewUploadMetaData.Share3DPreviewUploadCompletedMetadata.CaseStateMessageId)
            return false;

        // Non-null here, since replyToMessageId was read through it.
        var caseState = meta.CaseStateMessageInfo.CaseState;

        // A matching reply with any other case state still yields false.
        return caseState == "3d-preview-approved-by-doc"
               || caseState == "3d-preview-rejected-by-doc";
    }
}
