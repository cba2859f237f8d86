/*
 * Applies the values of one section of a settings XML file onto a settings object. Each child
 * element of the section sets the public settable property of its name, converted to its type.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.Serialization;
using log4net;

namespace Share3DPreviewUploadTool.Common
{
    /// <summary>
    /// A missing file or a missing section is logged at Info and leaves every property as it was. A
    /// malformed XML file makes XDocument.Load throw to the caller.
    /// </summary>
    public static class ApplicationSettingsHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ApplicationSettingsHelper));

        public static void ApplySettingsFromFile(object settings, string path, string sectionName)
        {
            if (!File.Exists(path))
            {
                _logger.Info($"Settings file \"{path}\" not found, skipped.");
                return;
            }

            // Descendants searches the whole document, so the section may sit at any depth. With
            // several elements of that name, only the first in document order is applied.
            var section = XDocument.Load(path).Descendants(sectionName).FirstOrDefault();
            if (section == null)
            {
                _logger.Info($"Settings file \"{path}\" has no section {sectionName}.");
                return;
            }

            foreach (var element in section.Elements())
            {
                var name = element.Name.LocalName;
                // The lookup uses the element's local name, so a namespace is ignored, and it is
                // case-sensitive, so <enforceShare3DPreview> would not match
                // EnforceShare3DPreview.
                var property = settings.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                // A read-only property, a property with a non-public setter and one marked
                // XmlIgnore are all treated like an unknown name: warned about and skipped.
                if (property?.SetMethod?.IsPublic != true || property.IsDefined(typeof(XmlIgnoreAttribute)))
                {
                    _logger.Warn($"Unknown setting {name} in \"{path}\" ignored.");
                    continue;
                }

                try
                {
                    // The text is converted with the invariant culture, so a double takes a dot. A
                    // value that fails to convert, such as "many" for an int, is logged and leaves
                    // the property at its earlier value.
                    property.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(element.Value));
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Setting {name} in \"{path}\" has an invalid value \"{element.Value}\", ignored.", ex);
                }
            }
        }
    }
}
