// Stand-in for the OpenSSL.PrivateKeyDecoder package, which NuGet does not serve. Only the one
// member the library calls is here; it hands on to the framework's own PEM import.
using System;
using System.Security.Cryptography;

namespace OpenSSL.PrivateKeyDecoder
{
    public class OpenSSLPrivateKeyDecoder
    {
        /// <summary>
        /// Reads an RSA private key in PEM: PKCS#1 "RSA PRIVATE KEY" or PKCS#8 "PRIVATE KEY", and
        /// an encrypted PKCS#8 "ENCRYPTED PRIVATE KEY" when a password is given.
        /// </summary>
        public RSACryptoServiceProvider Decode(String privateText, String password)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            if (password == null)
            {
                rsa.ImportFromPem(privateText);
            }
            else
            {
                rsa.ImportFromEncryptedPem(privateText, password);
            }
            return rsa;
        }
    }
}
