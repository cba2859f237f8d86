/*
 * Decides whether the doctor has answered the most recent shared 3D preview in a project folder.
 * The constructor requires a non-empty rooted directory and loads every transfer metadata file
 * with the connector's metadata extension. It throws if loading fails or finds nothing, so a
 * checker that exists always holds at least one entry. The query takes the last entry that records
 * a completed preview upload. It then looks for any entry whose case-state message replies to that
 * upload's message id with an approved or rejected state.
 */
using Welnodor.ThirdPartyConnector.Common.Services;
using log4net;
using myIteroConnector.Common;
using myIteroConnector.Common.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Share3DPreviewUploadTool.ScanImport01
{
    internal class ProjectHistoryChecker
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ProjectHistoryChecker));
        private readonly string _projectDir;
        private readonly List<MyIteroTransferMetadata> _transferMetadata;

        public ProjectHistoryChecker(string projectDir)
        {
            _projectDir = projectDir;

            if (string.IsNullOrEmpty(_projectDir))
            {
                throw new ArgumentException("Given project directory is not valid.", nameof(projectDir));
            }

            if (Path.IsPathRooted(_projectDir) is false)
            {
                throw new ArgumentException($"Given project directory '{_projectDir}' is not rooted.", nameof(projectDir));
            }

            // Load metadata history
            var metadataFileHandler = new TransferMetadataFileHandler<MyIteroTransferMetadata>(
                    _logger, KnownMyiTeroExtensions.myIteroMetaExtension);

            // List order comes from the loader, and that order decides which upload counts as the
            // last one.
            var metadata = metadataFileHandler.LoadTransferMetadataFromDirectory(projectDir);

            if (metadata.Success is false)
            {
                metadata.ThrowFirstError();
            }

            _transferMetadata = metadata.Result;

            if (_transferMetadata == null || _transferMetadata.Count == 0)
            {
                throw new InvalidOperationException($"No metadata found in directory '{_projectDir}'. Is it really a MyiTero project?");
            }
        }

        
        public bool PreviousPreviewJudgedByDoctor()
        {
            if (_transferMetadata == null)
            {
                throw new ArgumentNullException(nameof(_transferMetadata));
            }

            // LastOrDefault picks by position in the list, not by any date in the metadata.
            var lastShare3DpreviewUploadMetaData = _transferMetadata.LastOrDefault(meta =>
                            meta.Share3DPreviewUploadCompletedMetadata != null);

            // A project with no completed preview upload is treated as judged, so the first share
            // is never blocked.
            if(lastShare3DpreviewUploadMetaData == null)
            {
                _logger.Info("No 3D preview uploaded yet.");
                return true;
            }

            // Return true only when doctor has judged the last preview
            if (_transferMetadata.Any(meta => PreviousPreviewJudgedByDoctorCore(meta, lastShare3DpreviewUploadMetaData)))
            {
                _logger.Info("Doctor already judged last upload.");
                return true;
            }

            _logger.Info("Doctor did not judge last upload yet.");
            return false;
        }

        /// <summary>
        /// The reply id is converted with ToString and compared to the upload's CaseStateMessageId
        /// as an exact, case-sensitive string. An entry with no case-state info or no reply id
        /// never matches.
        /// </summary>
        private bool PreviousPreviewJudgedByDoctorCore(MyIteroTransferMetadata meta, MyIteroTransferMetadata lastShare3DpreviewUploadMetaData)
        {
            var replyToCaseStateMessage = meta.CaseStateMessageInfo?.ReplyToCaseStateMessage?.ToString();
            if (replyToCaseStateMessage == null
                || replyToCaseStateMessage != lastShare3DpreviewUploadMetaData.Share3DPreviewUploadCompletedMetadata.CaseStateMessageId)
            {
                return false;
            }

            var caseState = meta.CaseStateMessageInfo.CaseState;

            // Only these two literal states count, so any other reply to the same message, or a
            // different spelling, leaves the preview unjudged.
            return caseState is "3d-preview-approved-by-doc" 
                or "3d-preview-rejected-by-doc";
        }
    }
}
