// Stand-in for CryptoXML, outside code that no registry serves: only the two members LOGS calls.
// ReadEncryptedXML decrypts a file made by `openssl enc -aes-256-cbc -pbkdf2 -salt` with the user
// name followed by the password as passphrase, and reads the plaintext as DataSet XML.
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;

namespace CryptoXML
{
    public class XMLEncryptor
    {
        string Passphrase;

        public XMLEncryptor(string UserName, string Password)
        {
            Passphrase = UserName + Password;
        }

        public DataSet ReadEncryptedXML(string FileName)
        {
            // "Salted__", an 8-byte salt, then AES-256-CBC with PKCS7 padding.
            byte[] Data = File.ReadAllBytes(FileName);
            byte[] Salt = new byte[8];
            Array.Copy(Data, 8, Salt, 0, 8);
            Rfc2898DeriveBytes KeyIV = new Rfc2898DeriveBytes(Passphrase, Salt, 10000, HashAlgorithmName.SHA256);
            using (Aes Cipher = Aes.Create())
            using (ICryptoTransform Decryptor = Cipher.CreateDecryptor(KeyIV.GetBytes(32), KeyIV.GetBytes(16)))
            {
                DataSet ds = new DataSet();
                ds.ReadXml(new MemoryStream(Decryptor.TransformFinalBlock(Data, 16, Data.Length - 16)));
                return ds;
            }
        }
    }
}
