/*
 * Finds the current user's certificate that belongs to the key on an inserted smart card, and
 * reads the domain from a certificate's subject. GetCurrentUserCertificateFromSmartCard asks
 * GetSmartCardCSPName, which queries the WinSCard API, for the card's cryptographic provider name.
 * It then opens that provider's default key container and matches the key's public half against
 * the certificates in the user's personal store. GetSubjectDomainNameComponent works on its own,
 * on any certificate passed to it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
#pragma warning disable 95

namespace Obrefen.Printers.Extensions.Common.Utility
{
    public class CacUtility
    {

        public const int NO_ERROR = 0;

        /// <summary>
        /// Opens a resource manager context; a nonzero handle from it must be given back through
        /// SCardReleaseContext.
        /// </summary>
        [DllImport("WinScard.dll", SetLastError = false,
                     CharSet = CharSet.Auto, ExactSpelling = false,
                     CallingConvention = CallingConvention.Winapi)]
        private static extern Int32 SCardEstablishContext(
                UInt32 dwScope,
                IntPtr notUsed1,
                IntPtr notUsed2,
                out IntPtr phContext);

        [DllImport("WinScard.dll", SetLastError = false,
                     CharSet = CharSet.Auto, ExactSpelling = false,
                     CallingConvention = CallingConvention.Winapi)]
        private static extern Int32 SCardReleaseContext(IntPtr phContext);

        /// <summary>
        /// Called with a null buffer it only reports in pcchCards the size the card name list
        /// needs; called again with a buffer of that size it fills the buffer.
        /// </summary>
        [DllImport("WinScard.dll", SetLastError = false,
                     CharSet = CharSet.Ansi, ExactSpelling = false,
                     CallingConvention = CallingConvention.Winapi)]
        public static extern Int32 SCardListCards(
                IntPtr hContext, int pbAtr, int rgguidInterfaces,
                int cguidInterfaceCount, [Out]
            byte[] mszCards, ref UInt32 pcchCards);

        /// <summary>
        /// Follows the same two-call pattern as SCardListCards, here for the name of the provider
        /// of the given kind for a card type.
        /// </summary>
        [DllImport("WinScard.dll", SetLastError = false,
                     CharSet = CharSet.Ansi, ExactSpelling = false,
                     CallingConvention = CallingConvention.Winapi)]
        private static extern Int32 SCardGetCardTypeProviderName(
                IntPtr hContext, String szCardName, UInt32 dwProviderId,
                [Out] byte[] szProvider, ref UInt32 pcchProvider);

        public const int SCARD_S_SUCCESS = 0x00000000;
        // Available to: WinNT, Win2000, WinXP
        public const int PROV_RSA_FULL = 1;
        public const UInt32 SCARD_SCOPE_USER = (0x00000000);
        public const UInt32 SCARD_PROVIDER_CSP = (0x00000002);

#pragma warning restore 95

        /// <summary>
        /// Returns the first certificate whose public key equals the card key's and that also has a
        /// private key, or null when none matches.
        /// </summary>
        public static X509Certificate2 GetCurrentUserCertificateFromSmartCard()
        {
            X509Certificate2 cert = null;
            String pszCSPName = GetSmartCardCSPName();
            CspParameters cspParams = new CspParameters(PROV_RSA_FULL, pszCSPName);
            // Uses the container's default key rather than a named one, so that key is the one
            // compared against the store.
            cspParams.Flags = CspProviderFlags.UseDefaultKeyContainer;
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider (cspParams);

            // Passing false exports only the public key, which is all the store's certificates are
            // compared on.
            String publicProperties = rsa.ToXmlString(false);

            // Look in our Personal Identity Certificates  areas
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // OpenExistingOnly opens the personal store without creating it.
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Enumerator certEnum = store.Certificates.GetEnumerator();
            while (certEnum.MoveNext())
            {
                X509Certificate2 current = certEnum.Current;
                // Only an RSA key (OID 1.2.840.113549.1.1.1) can be the card's; a key of another
                // kind can't be read as one and is skipped.
                String publicKeyXmlString = current.PublicKey.Oid.Value == "1.2.840.113549.1.1.1" ? current.PublicKey.Key.ToXmlString ( false ) : null;
                // Equal XML means the same key; a certificate that holds only the public key is
                // passed over.
                if (publicKeyXmlString == publicProperties && current.HasPrivateKey)
                {
                    cert = current;
                    break;
                }
            }
            return cert;
        }

        public static String GetSmartCardCSPName()
        {
            int result;
            IntPtr readerContext = IntPtr.Zero;
            ASCIIEncoding ascEnc = new ASCIIEncoding();

            // Default value is "Microsoft Base Smart Card Crypto Provider"
            String cspName = "Microsoft Base Smart Card Crypto Provider";

            // Call SCardEstablishContext to find out if Smart Card services are running
            result = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out readerContext);
            // A failure or a zero handle means smart card services can't be used, and the default
            // name is kept.
            if (result == SCARD_S_SUCCESS && readerContext != IntPtr.Zero)
            {
                UInt32 cardCount = 0;

                // Call SCardListCards to get the list of cards available to this application
                result = SCardListCards(readerContext, 0, 0, 0, null, ref cardCount);
                // A zero count means no card types are known, so no provider name is looked up and
                // the default stays.
                if (result == SCARD_S_SUCCESS && cardCount > 0)
                {
                    byte[] cardNames = new byte[cardCount];

                    // Call SCardListCards for real
                    result = SCardListCards(readerContext, 0, 0, 0, cardNames, ref cardCount);
                    String cardName = ascEnc.GetString(cardNames);

                    UInt32 cspNameSize = 0;

                    // Call SCardGetCardTypeProviderName to find out how big the buffer needs to be for the CSP name
                    result = SCardGetCardTypeProviderName(readerContext,
                            cardName,
                            SCARD_PROVIDER_CSP,
                            null,
                            ref cspNameSize);

                    // if we got back success and a size > 0
                    if (result == SCARD_S_SUCCESS && cspNameSize > 0)
                    {
                        byte[] cspNameBuffer = new byte[cspNameSize];

                        // Call SCardGetCardTypeProviderName for real
                        result = SCardGetCardTypeProviderName(readerContext,
                                                              cardName,
                                                              SCARD_PROVIDER_CSP,
                                                              cspNameBuffer,
                                                              ref cspNameSize);

                        // The default is replaced only after the size query succeeded and reported
                        // a nonzero size.
                        cspName = ascEnc.GetString(cspNameBuffer);
                    }
                }
                // Every path that got a context reaches this release.
                SCardReleaseContext(readerContext);
                readerContext = IntPtr.Zero;
            }
            return cspName;
        }

        public static String GetSubjectDomainNameComponent(X509Certificate2 cert)
        {
            String DN = "";

            // Subject: CN=Test Test, OU=People, DC=example, DC=com
            X500DistinguishedName dName = new X500DistinguishedName(cert.SubjectName);
            // If Name reads as the subject shown above, the loop collects "example." then
            // "example.com.", and the trailing dot is then cut to give "example.com".
            string[] relativeDistinguishedNames = dName.Name.Split(',');
            for (int index = 0; index < relativeDistinguishedNames.GetLength(0); index++)
            {
                // For each component
                string[] nameAndvalue = relativeDistinguishedNames[index].Split('=');
                // A part with no '=' or with more than one is skipped, as is any attribute other
                // than DC; the names are matched case-sensitively after trimming.
                if (nameAndvalue.GetLength(0) == 2 && nameAndvalue[0].Trim() == "DC")
                {
                    DN = DN + nameAndvalue[1].Trim() + ".";
                }
            }

            // Remove the final . if we processed any DC= values
            if (DN.Length > 0)
            {
                DN = DN.Remove(DN.Length - 1, 1);
            }
            return DN;
        }


    }
}
