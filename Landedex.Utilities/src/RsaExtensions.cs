/*
 * Converts RSA keys to and from the XML form by way of RSAParameters. FromXmlStringCore parses the
 * elements and imports them as a key, and ToXmlStringCore exports the key and writes each
 * parameter as base64 text, so a string it writes reads back into the same key.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Landedex
{
    /// <summary>
    /// RSA keys in the .NET XML form (&lt;RSAKeyValue&gt;&lt;Modulus&gt;...), read and written through
    /// RSAParameters, which every runtime supports.
    /// </summary>
    public static class RsaExtensions
    {
        public static void FromXmlStringCore(this RSA rsa, string xmlString)
        {
            var root = XElement.Parse(xmlString);
            // Any other root element, such as a certificate or another key type, is rejected
            // before any parameter is read.
            if (root.Name != "RSAKeyValue")
            {
                throw new CryptographicException("Not an RSA key in XML form.");
            }

            // A missing element gives null through FirstOrDefault, and whitespace around the
            // base64 text is trimmed before decoding.
            byte[] Read(string name)
            {
                return root.Elements(name).Select(e => Convert.FromBase64String(e.Value.Trim())).FirstOrDefault();
            }

            // With only Modulus and Exponent present, the private fields stay null and a public
            // key is imported.
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Read("Modulus"),
                Exponent = Read("Exponent"),
                P = Read("P"),
                Q = Read("Q"),
                DP = Read("DP"),
                DQ = Read("DQ"),
                InverseQ = Read("InverseQ"),
                D = Read("D")
            });
        }

        public static string ToXmlStringCore(this RSA rsa, bool includePrivateParameters)
        {
            var p = rsa.ExportParameters(includePrivateParameters);
            var root = new XElement("RSAKeyValue",
                new XElement("Modulus", Convert.ToBase64String(p.Modulus)),
                new XElement("Exponent", Convert.ToBase64String(p.Exponent)));
            if (includePrivateParameters)
            {
                root.Add(new XElement("P", Convert.ToBase64String(p.P)),
                    new XElement("Q", Convert.ToBase64String(p.Q)),
                    new XElement("DP", Convert.ToBase64String(p.DP)),
                    new XElement("DQ", Convert.ToBase64String(p.DQ)),
                    new XElement("InverseQ", Convert.ToBase64String(p.InverseQ)),
                    new XElement("D", Convert.ToBase64String(p.D)));
            }
            // DisableFormatting writes the XML on one line, with no indentation.
            return root.ToString(SaveOptions.DisableFormatting);
        }
    }
}
