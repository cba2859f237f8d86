/*
 * Command-line entry point that runs one preview upload from start to finish. It validates the
 * arguments, reads the request file, tags the log context with the design preview id and layers
 * the database settings onto the configuration. It then checks the project history, starts the
 * local connector, and uploads with retries. Settings must be loaded before EnforceShare3DPreview
 * and the connector and retry values are read. The metadata must exist before the trace id and the
 * project directory are used. Each handled outcome ends in Exit, which terminates the process with
 * an exit code.
 */
using Share3DPreviewUploadTool.Common;
using DentalConfig;
using myIteroConnector.Common;
using Welnodor.ThirdPartyConnector.Common.Wcf;
using log4net;
using log4net.Config;
using myIteroConnector.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Share3DPreviewUploadTool.ScanImport01
{
    public class Program
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Program));

        private static async Task Main(string[] args)
        {
            XmlConfigurator.Configure();

            _logger.Info("Starting");
            _logger.Debug($"Using command line {Environment.CommandLine}");

            if (!Share3DPreviewValidator.AreCommandLineArgumentsValid("ScanImport01Cloud"))
            {
                // Exit ends the process, so the code below never runs with invalid arguments.
                Exit(Share3DPreviewExitCodes.RequestInvalid);
            }

            // Upload request contains all information for the upload
            var metadata = DeserializeMetadata(Config.ApplicationSettings.Share3DPreviewRequestPath);

            // A file can deserialize successfully and still yield a null result, so this check is
            // separate from the checks inside DeserializeMetadata.
            if (metadata == null)
            {
                _logger.Error("The metadata file could not be parsed.");
                Exit(Share3DPreviewExitCodes.RequestInvalid);
            }

            // Ensure that subsequent log actions write the design preview id to the log file
            GlobalContext.Properties["trace"] = metadata.DesignPreviewId;

            // Runs before the enforce flag, connector path and retry values below are read, so
            // values from the database settings files take part in those decisions.
            LoadSettings();

            // When enforcing, the history check is skipped entirely and an unjudged earlier
            // preview does not block the upload.
            if (Config.ApplicationSettings.EnforceShare3DPreview is false)
            {
                try
                {
                    // Check if this if the doctor already rejected/approved a 3d preview from a past upload
                    var projectDir = Path.GetDirectoryName(metadata.Share3DPreviewPath);
                    // The constructor throws ArgumentException for an empty or unrooted directory,
                    // for example when GetDirectoryName yields null. It throws
                    // InvalidOperationException when no transfer metadata is found. Both count as
                    // an invalid request, while any other failure counts as an unexpected client
                    // failure.
                    var projectHistoryChecker = new ProjectHistoryChecker(projectDir);

                    if (projectHistoryChecker.PreviousPreviewJudgedByDoctor() is false)
                    {
                        Exit(Share3DPreviewExitCodes.LastPreviewStillUnjudgedByDoctor);
                    }
                }
                catch(ArgumentException ex)
                {
                    _logger.Error("Cannot share 3D preview in this project.", ex);
                    Exit(Share3DPreviewExitCodes.RequestInvalid);
                }
                catch (InvalidOperationException ex)
                {
                    _logger.Error("Cannot share 3D preview in this project.", ex);
                    Exit(Share3DPreviewExitCodes.RequestInvalid);
                }
                catch (Exception ex)
                {
                    _logger.Error("Cannot share 3D preview in this project.", ex);
                    Exit(Share3DPreviewExitCodes.UnexpectedClientFailure);
                }
            }

            // Filled in through the ref argument of EnsureServiceProcessIsRunning and then passed
            // to every upload attempt to build the endpoint.
            ThirdPartyConnectorInfo? thirdPartyConnectorInfo = null;

            try
            {
                var dentalShareSettings = new DentalShareSettings();

                var launcher = new MyiTeroConnectorLauncherBuilder()
                    .FromExecutable(Config.ApplicationSettings.MyIteroConnectorPath)
                    .SetConfigDirectory(dentalShareSettings.myIteroConfigDir)
                    .SetLanguageId(Config.ApplicationSettings.LanguageId)
                    .SetTrace(metadata.DesignPreviewId)
                    .SetConnectorStorage(MyiTeroConnectorStorage.Instance)
                    .Build();

                // The timestamp is the current time plus the configured seconds, 10 by default, so
                // 12:00:00 UTC becomes 12:00:10 UTC.
                launcher.EnsureServiceProcessIsRunning(
                    createdSince: DateTime.UtcNow.AddSeconds(Config.ApplicationSettings.MyiTeroConnectorInfoCreatedWaitTimeInSeconds),
                    ref thirdPartyConnectorInfo);
            }
            catch (Exception ex)
            {
                _logger.Error("Could not start MyiTero Connector.", ex);
                Exit(Share3DPreviewExitCodes.OtherCommunicationFailure);
            }

            try
            {
                // The retry count starts at zero. Communication errors are retried inside the
                // call, while a TimeoutException or any other exception reaches the handlers
                // below.
                var status = await Share3DPreviewWithRetryOnConnectorNotYetRunning(0, metadata, thirdPartyConnectorInfo);
                Exit(status);
            }
            catch (TimeoutException ex)
            {
                _logger.Error("The connection to the service timed out.", ex);
                Exit(Share3DPreviewExitCodes.CommunicationFailureTimedOut);
            }
            catch (Exception ex)
            {
                _logger.Error("An unknown exception occured.", ex);
                Exit(Share3DPreviewExitCodes.UnexpectedClientFailure);
            }
        }

        /// <summary>
        /// Applies three settings files one after another to the same settings object, all under
        /// the ApplicationSettingsDB section: the default file, the settings file, and the user
        /// file in the user settings directory. Add throws ArgumentException if two of the joined
        /// paths are identical.
        /// </summary>
        private static void LoadSettings()
        {
            var dict = new Dictionary<string, string>();

            dict.Add(Path.Join(Config.ApplicationSettings.ConfigDir, "defaultsettings-db.xml"),
                "ApplicationSettingsDB");
            dict.Add(Path.Join(Config.ApplicationSettings.ConfigDir, "settings-db.xml"),
                "ApplicationSettingsDB");
            // Alternative location with fallback
            dict.Add(Path.Join(Config.ApplicationSettings.UserSettingsDirectory,
                Config.ApplicationSettings.DentalDBUserSettingsStorageDirName,
                        Config.ApplicationSettings.DentalDBUserSettingsFileName),
                            "ApplicationSettingsDB");

            foreach (var item in dict)
            {
                ApplicationSettingsHelper.ApplySettingsFromFile(Config.ApplicationSettings,
                    item.Key, item.Value);
            }
        }

        /// <summary>
        /// A missing file throws FileNotFoundException rather than returning null. A failed
        /// deserialization throws the first recorded error, and only a successful parse returns its
        /// result.
        /// </summary>
        private static Share3DPreviewRequest? DeserializeMetadata(string metadataFile)
        {
            if (!File.Exists(metadataFile))
            {
                _logger.Error($"Share 3d preview: file not found {metadataFile}.");
                throw new System.IO.FileNotFoundException("metadata file path does not exist", metadataFile);
            }

            var res = DentalConfig.Utils.XmlHelper.DeserializeFromXml<Share3DPreviewRequest>(
                        metadataFile);

            if (!res.Success)
            {
                _logger.Error($"Could not deserialize metadata file \"{metadataFile}\".");
                res.ThrowFirstError();
            }

            _logger.Info($"Deserialized request from file \"{metadataFile}\" successfully.");
            return res.Result;
        }

        /// <summary>
        /// Retries by recursion until the retry count exceeds the configured maximum. With the
        /// defaults of 3 and 5 seconds, tries 0 to 3 make four attempts, and the log shows "Try 1
        /// of 4" up to "Try 4 of 4". Each failure, the last one included, is followed by a delay,
        /// so a connector that never answers ends with OtherCommunicationFailure after about 20
        /// seconds of waiting.
        /// </summary>
        private async static Task<Share3DPreviewExitCodes> Share3DPreviewWithRetryOnConnectorNotYetRunning(uint tryCount, Share3DPreviewRequest metadata, ThirdPartyConnectorInfo? info)
        {
            try
            {
                // The config is reloaded and a new host is created on every attempt, and the using
                // block disposes the proxy even when the call throws.
                var config = MyiTeroConnectorStorage.Instance.LoadOrCreateLocalConfig();
                using (var host = new Share3DPreviewClientHost(config, info))
                {
                    return await host.SharePreview(metadata);
                }
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                var maxRetryCount = Config.ApplicationSettings.StartMyiTeroConnectorRetryCount;
                _logger.Warn($"The upload tool could not communicate with the service from MyiTero Connector. Try {tryCount + 1u} of {maxRetryCount + 1u}.", ex);

                // Incrementing before the comparison is what ends the recursion.
                tryCount++; // This prevents an infinite loop, tryCount counts up finally
                await Task.Delay((int)(Config.ApplicationSettings.StartMyiTeroConnectorRetryDelaySeconds * 1000));

                if (tryCount > maxRetryCount)
                {
                    _logger.Error($"Maximum tries of {maxRetryCount + 1u} exceeded. Stopped trying to share 3D preview.");
                    return Share3DPreviewExitCodes.OtherCommunicationFailure;
                }

                return await Share3DPreviewWithRetryOnConnectorNotYetRunning(tryCount, metadata, info);
            }
        }

        /// <summary>
        /// Logs the numeric and named code before Environment.Exit, because the process ends inside
        /// this call and it never returns.
        /// </summary>
        private static void Exit(Share3DPreviewExitCodes exitCode)
        {
            _logger.Info($"Process completed with exit code {(int)exitCode} ({exitCode}).");
            Environment.Exit((int)exitCode);
        }
    }
}
