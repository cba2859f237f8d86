/*
 * Stand-in for the connector's shared library: the project transfer metadata, the connector's
 * settings folder, its storage of config and reported state, and the launcher that makes sure the
 * connector program runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Welnodor.ThirdPartyConnector.Common.Wcf;

namespace myIteroConnector.Common.Model
{
    public class MyIteroTransferMetadata
    {
        public Share3DPreviewUploadCompletedMetadata? Share3DPreviewUploadCompletedMetadata { get; set; }

        public CaseStateMessageInfo? CaseStateMessageInfo { get; set; }
    }

    public class Share3DPreviewUploadCompletedMetadata
    {
        public string? CaseStateMessageId { get; set; }
    }

    public class CaseStateMessageInfo
    {
        public string? ReplyToCaseStateMessage { get; set; }

        public string? CaseState { get; set; }
    }
}

namespace myIteroConnector.Model
{
    public class DentalShareSettings : DentalConfig.ApplicationSettingsProviderBase
    {
        public string myIteroConfigDir => Path.Join(UserSettingsDirectory, "myIteroConnector");
    }
}

namespace myIteroConnector.Common
{
    public static class KnownMyiTeroExtensions
    {
        public const string myIteroMetaExtension = ".myIteroMeta";
    }

    public static class MyiTeroWcfEndpointConstants
    {
        public static readonly WcfEndpoint Share3DPreview = new("Share3DPreview");
    }

    /// <summary>
    /// The connector's config.xml and the info file of the running connector, in one folder.
    /// </summary>
    public class MyiTeroConnectorStorage
    {
        public static MyiTeroConnectorStorage Instance { get; } = new(new myIteroConnector.Model.DentalShareSettings().myIteroConfigDir);

        private readonly string _directory;

        public MyiTeroConnectorStorage(string directory)
        {
            _directory = directory;
        }

        public ThirdPartyConnectorConfig LoadOrCreateLocalConfig()
        {
            var config = Load<ThirdPartyConnectorConfig>("config.xml");
            if (config == null)
            {
                config = new ThirdPartyConnectorConfig { UploadDirectory = Path.Join(_directory, "uploads") };
                Directory.CreateDirectory(config.UploadDirectory);
                Save("config.xml", config);
            }

            return config;
        }

        public ThirdPartyConnectorInfo? LoadConnectorInfo() => Load<ThirdPartyConnectorInfo>("connector-info.xml");

        public void SaveConnectorInfo(ThirdPartyConnectorInfo info) => Save("connector-info.xml", info);

        private T? Load<T>(string fileName) where T : class
        {
            var path = Path.Join(_directory, fileName);
            if (!File.Exists(path))
            {
                return null;
            }

            var loaded = DentalConfig.Utils.XmlHelper.DeserializeFromXml<T>(path);
            loaded.ThrowFirstError();
            return loaded.Result;
        }

        private void Save<T>(string fileName, T value)
        {
            // Written beside and moved in place, so a reader never sees half a file.
            Directory.CreateDirectory(_directory);
            var path = Path.Join(_directory, fileName);
            using (var stream = File.Create(path + ".tmp"))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }

            File.Move(path + ".tmp", path, true);
        }
    }

    public class MyiTeroConnectorLauncherBuilder
    {
        private readonly MyiTeroConnectorLauncher _launcher = new();

        public MyiTeroConnectorLauncherBuilder FromExecutable(string path) { _launcher.Executable = path; return this; }

        public MyiTeroConnectorLauncherBuilder SetConfigDirectory(string directory) { _launcher.ConfigDirectory = directory; return this; }

        public MyiTeroConnectorLauncherBuilder SetLanguageId(string languageId) { _launcher.LanguageId = languageId; return this; }

        public MyiTeroConnectorLauncherBuilder SetTrace(string trace) { _launcher.Trace = trace; return this; }

        public MyiTeroConnectorLauncherBuilder SetConnectorStorage(MyiTeroConnectorStorage storage) { _launcher.Storage = storage; return this; }

        public MyiTeroConnectorLauncher Build() => _launcher;
    }

    public class MyiTeroConnectorLauncher
    {
        internal string Executable = "";
        internal string ConfigDirectory = "";
        internal string LanguageId = "";
        internal string Trace = "";
        internal MyiTeroConnectorStorage Storage = MyiTeroConnectorStorage.Instance;

        /// <summary>
        /// Hands back the stored info when it names a live process; else starts the connector and
        /// waits until createdSince for the info that the new process writes.
        /// </summary>
        public void EnsureServiceProcessIsRunning(DateTime createdSince, ref ThirdPartyConnectorInfo? info)
        {
            var stored = Storage.LoadConnectorInfo();
            if (stored != null && IsRunning(stored.ProcessId))
            {
                info = stored;
                return;
            }

            var startInfo = new ProcessStartInfo(Executable) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(ConfigDirectory);
            startInfo.ArgumentList.Add(LanguageId);
            startInfo.ArgumentList.Add(Trace);
            using var process = Process.Start(startInfo)!;

            while (DateTime.UtcNow < createdSince)
            {
                stored = Storage.LoadConnectorInfo();
                if (stored?.ProcessId == process.Id)
                {
                    info = stored;
                    return;
                }

                Thread.Sleep(100);
            }

            throw new TimeoutException($"The connector started as process {process.Id} reported no info until {createdSince:O}.");
        }

        private static bool IsRunning(int processId)
        {
            try
            {
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
