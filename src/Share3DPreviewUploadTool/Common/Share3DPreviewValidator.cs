/*
 * Checks the command line and the request before anything is read or sent.
 */
using System;
using log4net;

namespace Share3DPreviewUploadTool.Common
{
    public static class Share3DPreviewValidator
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Share3DPreviewValidator));

        /// <summary>
        /// True only for the command line "&lt;name&gt; &lt;request file&gt;".
        /// </summary>
        public static bool AreCommandLineArgumentsValid(string name)
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length == 3 && args[1] == name)
            {
                return true;
            }

            _logger.Error($"Invalid command line. Usage: {name} <request file>");
            return false;
        }

        public static bool IsRequestValid(Share3DPreviewRequest? request)
        {
            return request != null;
        }
    }
}
