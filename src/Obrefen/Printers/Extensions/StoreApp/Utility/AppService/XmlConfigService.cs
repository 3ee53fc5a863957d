using System;
using Microsoft.Win32;
using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.StoreApp.Utility.AppService
{
    public class XmlConfigService
    {
        /// <summary>
        /// The ShowParseErrors value under the XML configuration key (HKLM); false when absent.
        /// Never throws, since it is called from catch blocks.
        /// </summary>
        public static bool IsShowParseErrorsForXmlConfig()
        {
            try
            {
                using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey regKey = localMachineKey?.OpenSubKey(XmlConfigCommonUtilities.XML_CONFIG_REGISTRY_KEY_PATH_AND_NAME))
                {
                    object value = regKey?.GetValue(XmlConfigCommonUtilities.XML_CONFIG_SHOW_PARSE_ERRORS_REGISTRY_VALUE_NAME);
                    return value != null && Convert.ToInt32(value) != 0;
                }
            }
            catch (Exception e)
            {
                Logging.LogErr("IsShowParseErrorsForXmlConfig could not read the registry: " + e.Message);
                return false;
            }
        }

        public void StartXmlConfigServiceIfNotAlreadyRunning()
        {
        }

        public void ShutdownXmlConfigService()
        {
        }
    }
}
