using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ToolControlSystem;

namespace ToolControlGUI.Licensing
{
    /// <summary>
    /// Reads and checks a licence file (FileTypes.TcmsLicense). The file is UTF-8 text, one field a
    /// line, issued and signed by the licensing authority:
    /// <code>
    /// TCMS-LICENSE 1
    /// Customer: Example Manufacturing
    /// Products: Kiosk, ToolboxLocker
    /// Issued: 2024-05-08
    /// Expires: 2025-05-08
    /// CustomerApi: true
    /// Signature: (base64)
    /// </code>
    /// The first line is the format and its version. Every other line is "Name: value"; each name
    /// at most once. Customer, Products, Issued and Signature are required, Expires (no end when
    /// absent) and CustomerApi (false when absent) are optional, and Signature is the last line.
    /// Products lists the kinds of program (GuiTypes names) the licence covers; dates are
    /// yyyy-MM-dd, UTC, Expires being the last day covered.
    /// <para>
    /// The check: the format is as above; the signature is the licensing authority's RSA
    /// signature (SHA-256, PKCS#1 v1.5) of the bytes of every line before the Signature line,
    /// each ended by a line feed ("\n"; a carriage return before it is ignored), and verifies with
    /// the authority's public key built into the program; the program's kind is among the
    /// products; and today is within Issued..Expires. A file that fails any part is rejected as a
    /// whole. The program only verifies: it holds no signing key, and nothing in it writes a
    /// licence other than copying a checked one from the service.
    /// </para>
    /// </summary>
    public static class LicenseFile
    {
        public const string FormatLine = "TCMS-LICENSE 1";

        public const string CustomerField = "Customer";
        public const string ProductsField = "Products";
        public const string IssuedField = "Issued";
        public const string ExpiresField = "Expires";
        public const string CustomerApiField = "CustomerApi";
        public const string SignatureField = "Signature";

        private const string DATE_FORMAT = "yyyy-MM-dd";

        private static readonly string[] KnownFields = { CustomerField, ProductsField, IssuedField, ExpiresField, CustomerApiField, SignatureField };

        /// <summary>The licensing authority's public key (RSA 2048, exponent 65537).</summary>
        private const string AUTHORITY_MODULUS =
            "kNO8/HGGQF634oKr5zUdog1d7p2H1uIzc5iOpDvFxebpgfl/f+BzAuo0TPSWZ361m3Axxt5QAGLVK/0oidmETJ8k6mJwc5P5A5ai4JnAeOn9dscKi0zPO3/5RojMGT+7OdnQ/exsM64y/DBgx4VJyvmlscGjYge1eZxYK47EvOW7TNIM0/yeG5WEdF1OHd1mKF/xh/57owrZPMFMH3G1Gj+Rpco2MuhZYe51RJESnEIyneByd5mZEFauRJIXdm45uoFxMI1lsMmqfuWS/RkORisQD3Z2PV/5nngoKfwMpZ2f9vnneO5cg/Li0Ph9X4NavDGKMf/NG24PAWW99H2Gxw==";
        private const string AUTHORITY_EXPONENT = "AQAB";

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Reads the file and checks it for a program of kind <paramref name="guiType"/> on
        /// <paramref name="todayUtc"/>; throws <see cref="LicenseException"/> saying why a file is
        /// rejected, FileNotFoundException when there is none.
        /// </summary>
        public static LicenseInfo ReadAndCheck(string path, GuiTypes guiType, DateTime todayUtc)
        {
            return Check(File.ReadAllBytes(path), guiType, todayUtc);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Checks the content of a licence file (see the class's remarks); throws <see cref="LicenseException"/> when it fails.</summary>
        public static LicenseInfo Check(byte[] content, GuiTypes guiType, DateTime todayUtc)
        {
            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(content ?? throw new LicenseException("No licence"));
            }
            catch (DecoderFallbackException)
            {
                throw new LicenseException("The licence is not UTF-8 text");
            }
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text.Substring(1);
            }

            List<string> lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }
            if (lines.Count < 2 || lines[0] != FormatLine)
            {
                throw new LicenseException("Not a licence of format '" + FormatLine + "'");
            }

            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < lines.Count; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0)
                {
                    throw new LicenseException($"Line {i + 1} is not 'Name: value'");
                }
                string name = lines[i].Substring(0, colon).Trim();
                string value = lines[i].Substring(colon + 1).Trim();
                if (!KnownFields.Contains(name))
                {
                    throw new LicenseException($"Unknown field '{name}'");
                }
                if (fields.ContainsKey(name))
                {
                    throw new LicenseException($"Field '{name}' given twice");
                }
                if (name == SignatureField && i != lines.Count - 1)
                {
                    throw new LicenseException("The signature is not the last line");
                }
                fields[name] = value;
            }
            foreach (string required in new[] { CustomerField, ProductsField, IssuedField, SignatureField })
            {
                if (!fields.TryGetValue(required, out string value) || value.Length == 0)
                {
                    throw new LicenseException($"Field '{required}' is missing");
                }
            }

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(fields[SignatureField]);
            }
            catch (FormatException)
            {
                throw new LicenseException("The signature is not base64");
            }
            byte[] signedBytes = Encoding.UTF8.GetBytes(string.Concat(lines.Take(lines.Count - 1).Select(l => l + "\n")));
            if (!VerifySignature(signedBytes, signature))
            {
                throw new LicenseException("The signature does not verify with the licensing authority's key");
            }

            DateTime issued = ParseDate(fields[IssuedField], IssuedField);
            DateTime? expires = fields.TryGetValue(ExpiresField, out string expiresText) ? ParseDate(expiresText, ExpiresField) : (DateTime?)null;
            List<GuiTypes> products = ParseProducts(fields[ProductsField]);
            bool customerApi = false;
            if (fields.TryGetValue(CustomerApiField, out string customerApiText) && !bool.TryParse(customerApiText, out customerApi))
            {
                throw new LicenseException($"Field '{CustomerApiField}' is not true or false");
            }

            if (!products.Contains(guiType))
            {
                throw new LicenseException($"The licence does not cover {guiType}");
            }
            DateTime today = todayUtc.Date;
            if (today < issued)
            {
                throw new LicenseException($"The licence is valid from {issued.ToString(DATE_FORMAT, CultureInfo.InvariantCulture)}");
            }
            if (expires.HasValue && today > expires.Value)
            {
                throw new LicenseException($"The licence expired on {expires.Value.ToString(DATE_FORMAT, CultureInfo.InvariantCulture)}");
            }

            return new LicenseInfo(fields[CustomerField], products, issued, expires, customerApi);
        }

        //---------------------------------------------------------------------------------------------
        private static bool VerifySignature(byte[] signedBytes, byte[] signature)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(AUTHORITY_MODULUS),
                    Exponent = Convert.FromBase64String(AUTHORITY_EXPONENT)
                });
                using (var sha256 = SHA256.Create())
                {
                    try
                    {
                        return rsa.VerifyHash(sha256.ComputeHash(signedBytes), CryptoConfig.MapNameToOID("SHA256"), signature);
                    }
                    catch (CryptographicException)
                    {
                        return false;
                    }
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        private static DateTime ParseDate(string text, string field)
        {
            if (!DateTime.TryParseExact(text, DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime date))
            {
                throw new LicenseException($"Field '{field}' is not a date ({DATE_FORMAT})");
            }
            return date.Date;
        }

        //---------------------------------------------------------------------------------------------
        private static List<GuiTypes> ParseProducts(string text)
        {
            var products = new List<GuiTypes>();
            foreach (string name in text.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                if (!Enum.TryParse(name, false, out GuiTypes product) || !Enum.IsDefined(typeof(GuiTypes), product) || product == GuiTypes.None
                    || name != product.ToString())
                {
                    throw new LicenseException($"Unknown product '{name}'");
                }
                products.Add(product);
            }
            if (products.Count == 0)
            {
                throw new LicenseException("The licence covers no product");
            }
            return products;
        }
    }
}
