using System;
using System.Net;

#pragma warning disable 95


namespace Obrefen.Printers.Extensions.Common.Utility
{
    /*++
    Module Name:

        IpAddressUtility.cs

    Abstract:

        This classs contains the code for handling IP addresses and printer names (FQDN) for all supported OS's
        including Windows Mobile, Windows Phone 8, Windows 8/8.1, and Win32/64 desktop applications.

    Environment:

        User mode.
    --*/
    public static class IpAddressUtility
    {
        #region Public Methods

        /// <summary>
        /// Attempts to resolve the specified ipOrHostName into a FQDN if possible.  If the lookup fails
        /// the succeeded output arg is set to false.
        /// </summary>
        /// <param name="ipOrHostName">The ip or host name to resolve to a FQDN</param>
        /// <param name="ensureTrailingDot">Added because of Windows Phone FilePickerUriQueryOperation crashes in the POP UP</param>
        /// <param name="succeeded">False if the resolve failed</param>
        /// <returns>The fully qualified domain name (FQDN) of the specified host.</returns>
        public static string TryGetFullyQualifiedDomainNameFromIpOrHostName(string ipOrHostName, bool ensureTrailingDot, out bool succeeded)
        {
            // Returns the input, lowercased, when resolution fails, with succeeded set to false.
            string fqdn = ipOrHostName; // Set it to the input argument so we have something if everything craps out...
            succeeded = true;
            try
            {
                IPHostEntry entry = Dns.GetHostEntry(ipOrHostName);
                fqdn = entry.HostName;
                // Only a resolved name gets the trailing dot; the fallback input is returned as
                // given.
                if (ensureTrailingDot && !fqdn.EndsWith(".", StringComparison.InvariantCulture))
                {
                    fqdn += ".";
                }
            }
            catch (Exception e)
            {
                // Any exception, including a null or empty input rejected by Dns, is reported only
                // through succeeded.
                succeeded = false;
            }

            // I don't think we should ever return "."
            if (fqdn == ".")
            {
                // A lone dot would come from a resolved empty host name with ensureTrailingDot
                // set.
                fqdn = "";
                succeeded = false;
            }

            return fqdn?.ToLowerInvariant();
        }

        /// <summary>
        /// Returns 0 for null, empty or whitespace input.
        /// </summary>
        public static int CountColons(string ipOrHostname)
        {
            int colonsCount = 0;
            if (!string.IsNullOrWhiteSpace(ipOrHostname))
            {
                for (int i = 0; i < ipOrHostname.Length; i++)
                {
                    if (ipOrHostname[i] == ':')
                    {
                        colonsCount++;
                    }
                }
            }
            return colonsCount;
        }

        /// <summary>
        /// A rule of thumb: "host:8080" has one colon and is not taken as IPv6, while any string
        /// with two colons is, whether or not it parses.
        /// </summary>
        public static bool IsIPv6Address(string ipOrHostname)
        {
            // IPv6 addresses always contain at least two colons (:)
            return CountColons(ipOrHostname) >= 2;
        }

        public static bool LooksLikeAnIPv4OrIPv6Address(string ipOrHostname)
        {
            bool isIPv4OrIPv6Address = IPAddress.TryParse(ipOrHostname, out IPAddress _);
            return isIPv4OrIPv6Address || IsIPv6Address(ipOrHostname);
        }

        // Strip the zone index and routing prefix from raw or url-ready IPv6 addresses, closing any opened square bracket.
        public static string HandleThePercentSignsAndSlashesInRawOrUrlReadyIPv6LocalLinkAddresses(string ipOrHostname)
        {
            // Remove the percent items from raw and url distinguished IP Addrs, such as: fe80::ddfd:d489:24f0:3d33%5
            int index = ipOrHostname.IndexOf('%');
            if (index != -1)
            {
                ipOrHostname = ipOrHostname.Substring(0, index);
                // Cutting the zone index also drops the ']' that followed it, so it is put back
                // when an opening bracket is present.
                bool addClosingBracket = (-1 != ipOrHostname.IndexOf('['));
                if (addClosingBracket)
                {
                    ipOrHostname += "]";
                }
            }

            // Remove slash number (the routing prefix) from addresses, such a fe80::ddfd:d489:24f0:3d33/64
            index = ipOrHostname.IndexOf('/');
            // Runs after the percent step; when both are present the closing bracket may end up
            // added twice.
            if (index != -1)
            {
                ipOrHostname = ipOrHostname.Substring(0, index);
                bool addClosingBracket = (-1 != ipOrHostname.IndexOf('['));
                if (addClosingBracket)
                {
                    ipOrHostname += "]";
                }
            }

            return ipOrHostname;
        }

        public static bool LooksLikeACloudPrinterUri(string uri)
        {
            if (uri == null)
            {
                return false;
            }

            // Matching is by substring, so any host that contains one of these names counts as a
            // cloud printer.
            string uriLowerCase = uri.ToLower();
            bool printMicrosoftDotCom = uriLowerCase.Contains("print.print.microsoft.com");
            bool printWildCardPrintMicrosoftDotCom = uriLowerCase.Contains("print.print.microsoft.com");
            bool printAzureDotUs = uriLowerCase.Contains("print.print.azure.us");
            bool printWildCardAzureDotUs = false;
            return printMicrosoftDotCom | printWildCardPrintMicrosoftDotCom | printAzureDotUs | printWildCardAzureDotUs;
        }

        // Used when creating and using Cloud Printers
        public static string GetRawIpOrHostnameFromUrl(string url)
        {
            string rawIpOrHostname = "";
            if (!string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    Uri uri = new Uri(url);
                    // Cloud printer hosts are not returned; the manual parse below then runs on
                    // the whole URL.
                    if (!LooksLikeACloudPrinterUri(uri.Host))
                    {
                        rawIpOrHostname = uri.Host;
                    }
                }
                catch
                {
                    rawIpOrHostname = "";
                }

                if (rawIpOrHostname.Length == 0)
                {
                    // Next, try parsing it ourselves and unescaping whatever we find...
                    rawIpOrHostname = url.ToLowerInvariant(); // "http://[fe80%5Baa:bbaa:aabb%5D]:80/ipp/print"
                    int indexOfColonSlashSlash = rawIpOrHostname.IndexOf("://", StringComparison.InvariantCulture);
                    if (indexOfColonSlashSlash != -1)
                    {
                        rawIpOrHostname = rawIpOrHostname.Substring(indexOfColonSlashSlash + 3); // "[fe80%5Baa:bbaa:aabb%5D]:80/ipp/print"
                    }

                    if (rawIpOrHostname.Length > 0 && rawIpOrHostname[0] == '[') // Absolute URI ipOrHostname may be enclosed in square brackets to disamgiguate from the port number...
                    {
                        // ipOrHostname is enclosed in square brackets
                        indexOfColonSlashSlash = rawIpOrHostname.IndexOf(']');
                        if (indexOfColonSlashSlash != -1)
                        {
                            rawIpOrHostname = rawIpOrHostname.Substring(0, indexOfColonSlashSlash + 1); // "[fe80%5Baa:bbaa:aabb%5D]"
                        }
                    }
                    else
                    {
                        // ipOrHostname is not enclosed in square brackets
                        // trim off port number
                        if (CountColons(rawIpOrHostname) == 1)
                        {
                            indexOfColonSlashSlash = rawIpOrHostname.IndexOf(':');
                            if (indexOfColonSlashSlash != -1)
                            {
                                rawIpOrHostname = rawIpOrHostname.Substring(0, indexOfColonSlashSlash);
                            }
                        }

                        // Trim off any suffix resource
                        indexOfColonSlashSlash = rawIpOrHostname.IndexOf('/');
                        if (indexOfColonSlashSlash != -1)
                        {
                            //  "[fe80%5Baa:bbaa:aabb%5D]
                            rawIpOrHostname = rawIpOrHostname.Substring(0, indexOfColonSlashSlash);
                        }
                    }
                }
            }


            //  "[fe80%5Baa:bbaa:aabb%5D]
            rawIpOrHostname = UnescapeUrlReadyIpOrHostname(rawIpOrHostname);

            //  "[fe80%aa:bbaa:aabb]
            return rawIpOrHostname;
        }

        // Used when creating and using Cloud Printers
        public static string MakeIPv6AddressUrlReady(string iPOrHostname)
        {
            string iPOrHostnameIsUrlReady = iPOrHostname ?? "";
            // IPv6 text gets brackets and an escaped zone index, e.g. "fe80::1%5" becomes
            // "[fe80::1%255]" before the step below cuts it to "[fe80::1]".
            if (IsIPv6Address(iPOrHostname) && !iPOrHostnameIsUrlReady.Contains("[")) // Handle IPv6 IPOrHostname in URLs and printer queues...
            {
                iPOrHostnameIsUrlReady = "[" + iPOrHostnameIsUrlReady + "]";
                iPOrHostnameIsUrlReady = iPOrHostnameIsUrlReady.Replace("%", "%25");
            }

            iPOrHostnameIsUrlReady = HandleThePercentSignsAndSlashesInRawOrUrlReadyIPv6LocalLinkAddresses(iPOrHostnameIsUrlReady);

            return iPOrHostnameIsUrlReady;
        }

        //
        // Calls Dns.GetHostEntryAsync to resolve IPv6 Local Link addresses to IP so the new EIP Web Services stack
        // can deal with it
        public static string TryGetUrlReadyIpAddressFromIpOrHostnameUsingDnsForLowLevelUtilities(string ipOrHostname)
        {
            string ipAddress = "";
            if (!string.IsNullOrEmpty(ipOrHostname))
            {
                try
                {
                    // Check if it's already an IP address first
                    if (IPAddress.TryParse(ipOrHostname, out IPAddress dnsEntry))
                    {
                        ipAddress = dnsEntry.ToString();
                    }
                    else // Resolve the IP address from the hostname or FQDN
                    {
                        // The first address returned is used, whether IPv4 or IPv6; an empty list
                        // throws and yields "".
                        ipAddress = Dns.GetHostEntryAsync(ipOrHostname).GetAwaiter().GetResult().AddressList[0].ToString();
                    }
                }
                catch (Exception)
                {
                    ipAddress = "";
                }

                // Handle IPv6 IPOrHostname in URLs and printer queues...
                if (!string.IsNullOrWhiteSpace(ipAddress))
                {
                    ipAddress = MakeIPv6AddressUrlReady(ipAddress);
                }
            }

            ipAddress = ipAddress ?? "";
            return ipAddress;
        }

        // Used when creating and using Cloud Printers
        public static string UnescapeUrlReadyIpOrHostname(string urlReadyIpOrHostname)
        {
            string iPOrHostnameIsUrlReady = urlReadyIpOrHostname ?? "";
            // Only bracketed input is unescaped; unbracketed input goes straight to the percent
            // and prefix step.
            if (iPOrHostnameIsUrlReady.Length > 0 && iPOrHostnameIsUrlReady[0] == '[')
            {
                // Wipe the left square bracket off iPOrHostname
                iPOrHostnameIsUrlReady = iPOrHostnameIsUrlReady.Replace("[", "");
                // Searched after the '[' was removed, so the index points into the already
                // shortened string.
                int closingBracketIndexInIPOrHostname = iPOrHostnameIsUrlReady.IndexOf(']');
                if (closingBracketIndexInIPOrHostname != -1)
                {
                    // Wipe the right square bracket off iPOrHostname
                    iPOrHostnameIsUrlReady = iPOrHostnameIsUrlReady.Substring(0, closingBracketIndexInIPOrHostname);
                }
                iPOrHostnameIsUrlReady = iPOrHostnameIsUrlReady.Replace("%25", "%");
            }

            iPOrHostnameIsUrlReady = HandleThePercentSignsAndSlashesInRawOrUrlReadyIPv6LocalLinkAddresses(iPOrHostnameIsUrlReady);

            return iPOrHostnameIsUrlReady;
        }

        #endregion Public Methods

    }
}
