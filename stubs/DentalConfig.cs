/*
 * Stand-in for the maker's DentalConfig library: the settings base class, the static access point
 * that Config hides, and the XML helper that reads the request file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace DentalConfig
{
    public class ConfigBase
    {
        protected static ApplicationSettingsProviderBase? _ApplicationSettingsProviderBase;

        public static ApplicationSettingsProviderBase? ApplicationSettings { get => _ApplicationSettingsProviderBase; set => _ApplicationSettingsProviderBase = value; }
    }

    public class ApplicationSettingsProviderBase
    {
        public string AppStartupDir => AppContext.BaseDirectory;

        public string ConfigDir => Path.Join(AppStartupDir, "config");

        public string UserSettingsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);

        public string LanguageId { get; set; } = "en-US";
    }
}

namespace DentalConfig.Utils
{
    /// <summary>
    /// The outcome of an operation that records its failure instead of throwing it.
    /// </summary>
    public class OperationResult<T>
    {
        public T? Result { get; init; }

        public Exception? Error { get; init; }

        public bool Success => Error == null;

        public void ThrowFirstError()
        {
            if (Error != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(Error).Throw();
            }
        }
    }

    public static class XmlHelper
    {
        public static OperationResult<T> DeserializeFromXml<T>(string path)
        {
            try
            {
                using var stream = File.OpenRead(path);
                return new OperationResult<T> { Result = (T?)new XmlSerializer(typeof(T)).Deserialize(stream) };
            }
            catch (Exception ex)
            {
                return new OperationResult<T> { Error = ex };
            }
        }
    }
}

namespace welnodor
{
    /// <summary>
    /// Marks settings classes for the maker's serializer generator; a plain marker here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GenerateXmlSerializerIncludeAttribute : Attribute
    {
    }
}
