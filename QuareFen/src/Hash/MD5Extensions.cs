using System;
using System.Security.Cryptography;
using System.Text;

namespace QuareFen.Hash
{
    public static class MD5Extensions
    {
        /// <summary>
        /// Throws ArgumentException on null or empty input; the text is hashed as UTF-8.
        /// </summary>
        public static byte[] Compute(MD5 md5, string input)
        {
            // Validate the input string
            if (string.IsNullOrEmpty(input))
            {
                throw new ArgumentException("Input cannot be null or empty.", nameof(input));
            }

            // Convert the input string to a byte array using UTF-8 encoding
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            
            // Compute the MD5 hash
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            // Return the hash as a byte array
            return hashBytes;
        }

        /// <summary>
        /// Converts an MD5 hash (represented as a byte array) to a formatted GUID string.
        /// The byte array must be exactly 16 bytes long to form a valid GUID.
        /// </summary>
        /// <param name="md5">The MD5 instance used to compute the hash.</param>
        /// <param name="input">The input string to be hashed.</param>
        /// <returns>
        /// A string representation of the GUID formed from the MD5 hash bytes, 
        /// including dashes in their standard positions (8-4-4-4-12 hex format).
        /// </returns>
        public static string ComputeAsUUID(this MD5 md5, string input)
        {
            byte[] hashBytes = Compute(md5, input);

            // Check if the byte array has the correct length (16 bytes = 128 bits)
            if (hashBytes.Length != 16)
            {
                throw new InvalidOperationException("The MD5 hash must be 16 bytes long to be converted to a UUID.");
            }

            // Create a GUID from the byte array
            Guid guid = new Guid(hashBytes);

            // Convert the GUID to its string representation
            string guidString = guid.ToString();

            // Guid(byte[]) reads the first three groups little-endian, so hash bytes 00 01 02 … 0f
            // print as "03020100-0504-0706-0809-0a0b0c0d0e0f". The result is 36 lowercase
            // characters.
            return guidString;
        }
    }
}
