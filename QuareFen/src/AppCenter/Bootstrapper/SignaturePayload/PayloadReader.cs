using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace QuareFen.AppCenter.Bootstrapper.SignaturePayload
{
    public class CertificateNotFoundException : Exception
    {
        public CertificateNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Reads a value stamped into a certificate of a file's Authenticode signature.
    /// </summary>
    public static class PayloadReader
    {
        private const int SecurityDirectoryIndex = 4;

        /// <summary>
        /// The raw value of the extension with the OID, from the certificate whose subject is
        /// given. An unsigned file or a missing certificate throws CertificateNotFoundException,
        /// a missing extension KeyNotFoundException.
        /// </summary>
        public static byte[] ReadStampFromFile(string filePath, string certSubjectName, string extensionOid)
        {
            var signature = ReadSignature(filePath)
                ?? throw new CertificateNotFoundException($"'{filePath}' has no signature.");

            var signedCms = new SignedCms();
            signedCms.Decode(signature);

            foreach (X509Certificate2 certificate in signedCms.Certificates)
            {
                if (certificate.SubjectName.Name != certSubjectName)
                {
                    continue;
                }

                foreach (var extension in certificate.Extensions)
                {
                    if (extension.Oid?.Value == extensionOid)
                    {
                        return extension.RawData;
                    }
                }

                throw new KeyNotFoundException($"Extension {extensionOid} not found in the certificate '{certSubjectName}'");
            }

            throw new CertificateNotFoundException($"Certificate '{certSubjectName}' not found.");
        }

        /// <summary>
        /// The PKCS #7 data of the first entry of the PE security directory, or null.
        /// </summary>
        private static byte[] ReadSignature(string filePath)
        {
            using var reader = new BinaryReader(File.OpenRead(filePath));
            var stream = reader.BaseStream;
            if (stream.Length < 0x40)
            {
                return null;
            }

            stream.Position = 0x3C;
            stream.Position = reader.ReadInt32();
            if (reader.ReadUInt32() != 0x00004550)
            {
                return null;
            }

            stream.Position += 20;
            var optionalHeaderStart = stream.Position;
            var dataDirectoriesOffset = reader.ReadUInt16() == 0x20B ? 112 : 96;
            stream.Position = optionalHeaderStart + dataDirectoriesOffset + SecurityDirectoryIndex * 8;
            var offset = reader.ReadUInt32();
            var size = reader.ReadUInt32();
            if (offset == 0 || size <= 8 || offset + size > stream.Length)
            {
                return null;
            }

            // WIN_CERTIFICATE: length, revision and type, then the certificate data.
            stream.Position = offset;
            var length = reader.ReadInt32();
            stream.Position += 4;
            return reader.ReadBytes(length - 8);
        }
    }
}
