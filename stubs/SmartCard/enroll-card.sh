#!/usr/bin/env bash
# Stand-in for enrolling the user's smart card: the user's default key container (Mono's keypair
# store) plays the card's key, and a certificate for that key, with the UPN in its subject
# alternative name, goes with its private key into Mono's certificate store (CurrentUser\My).
#   enroll-card.sh <user principal name> <subject>
# e.g. enroll-card.sh tuser@example.com "/DC=com/DC=example/OU=People/CN=Test User"
set -euo pipefail
upn=$1
subject=$2
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"
csharp -e 'var p = new System.Security.Cryptography.CspParameters(1, "Microsoft Base Smart Card Crypto Provider") { Flags = System.Security.Cryptography.CspProviderFlags.UseDefaultKeyContainer }; System.IO.File.WriteAllBytes("key.blob", new System.Security.Cryptography.RSACryptoServiceProvider(p).ExportCspBlob(true));'
openssl rsa -inform MSBLOB -in key.blob -out key.pem 2>/dev/null
openssl req -x509 -key key.pem -out cert.pem -days 365 -subj "$subject" -addext "subjectAltName=otherName:1.3.6.1.4.1.311.20.2.3;UTF8:$upn"
openssl x509 -in cert.pem -outform DER -out cert.cer
openssl pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout pass:card -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c My cert.cer >/dev/null
certmgr -importKey -c -p card My cert.pfx >/dev/null
