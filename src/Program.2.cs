/*
 * Runs the upload tool from start to finish. It validates the command line and reads the preview
 * request XML, then, unless EnforceShare3DPreview is set, checks that the doctor answered the last
 * shared preview. It then makes sure the connector service process is running and sends the
 * request over WCF, retrying on communication failures. Handled outcomes end in Exit, which logs
 * the code and terminates the process, so nothing after an Exit call runs. LoadSettings layers the
 * DB settings files onto the static Config.ApplicationSettings before the enforcement flag and the
 * retry values are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using DentalConfig.Utils;
using myIteroConnector.Common;

using Share3DPreviewUploadTool.Common;

using ILog = log4net.ILog;
using LogManager = log4net.LogManager;
using IConfigurator = log4net.Config.IConfigurator;
using XmlConfigurator = log4net.Config.XmlConfigurator;
using ConfiguratorAttribute = log4net.Config.ConfiguratorAttribute;
using System.ServiceModel;

namespace Share3DPreviewUploadTool.ScanImport01;

public class Program
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(Program));

    private static async Task Main(string[] args)
    {
        XmlConfigurator.Configure();
            
        _logger.Info("Starting");
        _logger.Debug($"Using command line {Environment.CommandLine}");

        if (Share3DPreviewValidator.AreCommandLineArgumentsValid("ScanImport01Cloud") == false)
            Exit(Share3DPreviewExitCodes.InvalidCommandLine);

        // The request path is read before LoadSettings runs, so the DB settings files do not
        // affect it. A missing file throws FileNotFoundException out of Main instead of returning
        // null.
        var metadata = DeserializeMetadata(Config.ApplicationSettings.Share3DPreviewRequestPath);
        // Exit does not return, so metadata is non-null from here on.
        if (metadata == null)
        {
            _logger.Error("The metadata file could not be parsed.");
            Exit(Share3DPreviewExitCodes.InvalidCommandLine);
        }

        // Tags the log entries that follow with the preview id through the log4net "trace" global
        // property.
        log4net.GlobalContext.Properties["trace"] = metadata.DesignPreviewId;

        LoadSettings();

        // When enforcement is off, a new preview is shared only if the previous uploaded one got
        // an approve or reject answer. The project directory is the folder that holds the preview
        // file.
        if (Config.ApplicationSettings.EnforceShare3DPreview == false)
        {
            try
            {
                var previousMetadata = new ProjectHistoryChecker(Path.GetDirectoryName(metadata.Share3DPreviewPath));
                if (previousMetadata.PreviousPreviewJudgedByDoctor() == false)
                    Exit(Share3DPreviewExitCodes.NoDoctorDecisionOnLastPreview);
            }
            catch (ArgumentException ex)
            {
                // ArgumentException (empty or relative directory) and InvalidOperationException
                // (no metadata could be loaded) map to InvalidCommandLine. Anything else maps to
                // UnknownError.
                _logger.Error("Cannot share 3D preview in this project.", ex);
                Exit(Share3DPreviewExitCodes.InvalidCommandLine);
            }
            catch (InvalidOperationException ex)
            {
                _logger.Error("Cannot share 3D preview in this project.", ex);
                Exit(Share3DPreviewExitCodes.InvalidCommandLine);
            }
            catch (Exception ex)
            {
                _logger.Error("Cannot share 3D preview in this project.", ex);
                Exit(Share3DPreviewExitCodes.UnknownError);
            }
        }

        // Filled through ref by EnsureServiceProcessIsRunning and passed to the client host to
        // build the binding and address.
        MyIteroConnectorInfo? info = null;
        try
        {
            var sharingConfig = new myIteroConnector.Model.DentalShareSettings();
            var launcher = new MyiTeroConnectorLauncher(
                connectorPath: Config.ApplicationSettings.MyIteroConnectorPath,
                sharingConfig.myIteroConfigDir,
                Config.ApplicationSettings.LanguageId);
            launcher.SetTrace(metadata.DesignPreviewId);

            // The deadline is an absolute UTC time: with the default of 10 seconds, waiting ends
            // ten seconds after this call.
            launcher.EnsureServiceProcessIsRunning(
                DateTime.UtcNow.AddSeconds(Config.ApplicationSettings.MyiTeroConnectorInfoCreatedWaitTimeInSeconds),
                ref info);
        }
        catch (Exception ex)
        {
            _logger.Error("Could not start MyiTero Connector.", ex);
            Exit(Share3DPreviewExitCodes.CouldNotCommunicateWithService);
        }

        try
        {
            // Starts at tryCount 0. Only CommunicationException is retried inside, so
            // TimeoutException and other errors reach the catches below.
            var exitCode = await Share3DPreviewWithRetryOnConnectorNotYetRunning(0, metadata, info);
            Exit(exitCode);
        }
        catch (TimeoutException ex)
        {
            _logger.Error("The connection to the service timed out.", ex);
            Exit(Share3DPreviewExitCodes.TimeoutException);
        }
        catch (Exception ex)
        {
            _logger.Error("An unknown exception occured.", ex);
            Exit(Share3DPreviewExitCodes.UnknownError);
        }
    }

    private static void LoadSettings()
    {
        // Keys are file paths and must be distinct, or Add throws. All three files pass the same
        // "ApplicationSettingsDB" value to ApplySettingsFromFile.
        var kvp = new Dictionary<string, string>();

        kvp.Add(
            Path.Join(Config.ApplicationSettings.ConfigDir, "defaultsettings-db.xml"),
            "ApplicationSettingsDB");

        kvp.Add(
            Path.Join(Config.ApplicationSettings.ConfigDir, "settings-db.xml"),
            "ApplicationSettingsDB");

        // With the constructor defaults this is
        // UserSettingsDirectory/DentalDB/usersettings-db.xml.
        kvp.Add(
            Path.Join(
                  Config.ApplicationSettings.UserSettingsDirectory,
                  Config.ApplicationSettings.DentalDBUserSettingsStorageDirName,
                  Config.ApplicationSettings.DentalDBUserSettingsFileName),
              "ApplicationSettingsDB");

        foreach (KeyValuePair<string, string> pair in kvp)
            ApplicationSettingsHelper.ApplySettingsFromFile(Config.ApplicationSettings, pair.Key, pair.Value);
    }

    private static Share3DPreviewRequest? DeserializeMetadata(string metadataFile)
    {
        if (File.Exists(metadataFile) == false)
        {
            _logger.Error("Share 3d preview: file not found " + metadataFile + ".");
            throw new FileNotFoundException("metadata file path does not exist", metadataFile);
        }

        var op = XmlHelper.DeserializeFromXml<Share3DPreviewRequest>(metadataFile);
        if (op.Success == false)
        {
            _logger.Error("Could not deserialize metadata file \"" + metadataFile + "\".");
            op.ThrowFirstError();
        }

        _logger.Info("Deserialized request from file \"" + metadataFile + "\" successfully.");
        return op.Result;
    }

    /// <summary>
    /// Retries by recursion: each CommunicationException waits
    /// StartMyiTeroConnectorRetryDelaySeconds and calls again with tryCount + 1. With the default
    /// count of 3, attempts run with tryCount 0 to 3, four in total. After the fourth failure
    /// tryCount becomes 4, which is greater than 3, so CouldNotCommunicateWithService is returned;
    /// the delay still runs before that last return.
    /// </summary>
    private static async Task<Share3DPreviewExitCodes> Share3DPreviewWithRetryOnConnectorNotYetRunning(
        uint tryCount,
        Share3DPreviewRequest metadata,
        MyIteroConnectorInfo? info)
    {
        try
        {
            // Loaded again on every attempt.
            var config = MyIteroConnectorConfig.LoadOrCreateLocalConfig();
            // Release resources held by client
            using var host = new Share3DPreviewClientHost(config, info);
            // Leaving the try block disposes the host, closing or aborting its WCF channel before
            // the catch waits and retries.
            return await host.SharePreview(metadata);
        }
        catch (CommunicationException ex)
        {
            var maxRetryCount = Config.ApplicationSettings.StartMyiTeroConnectorRetryCount;

            _logger.Warn(
                $"The upload tool could not communicate with the service from MyiTero Connector. Try {tryCount + 1} of {maxRetryCount + 1}.",
                ex);

            tryCount++;
            // The seconds are multiplied in uint arithmetic before the int cast, so the default of
            // 5 gives 5000 ms.
            await Task.Delay((int)(Config.ApplicationSettings.StartMyiTeroConnectorRetryDelaySeconds * 1000));

            if (tryCount > maxRetryCount)
            {
                _logger.Error(
                    $"Maximum tries of {maxRetryCount + 1} exceeded. Stopped trying to share 3D preview.");
                return Share3DPreviewExitCodes.CouldNotCommunicateWithService;
            }

            return await Share3DPreviewWithRetryOnConnectorNotYetRunning(tryCount, metadata, info);
        }
    }

    /// <summary>
    /// Logs both the numeric code and its enum name, then ends the process with that code.
    /// </summary>
    private static void Exit(Share3DPreviewExitCodes exitCode)
    {
        int exitInt = (int)exitCode;
        _logger.Info($"Process completed with exit code {exitInt} ({exitCode}).");
        Environment.Exit(exitInt);
    }
}
