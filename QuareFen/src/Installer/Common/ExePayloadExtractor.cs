namespace QuareFen.Installer.Common
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Expected layout at the end of the file is: payload bytes, then an 8-byte payload size, then
    /// the marker. The search runs backwards from the end and never goes below the certificate
    /// table offset.
    /// </summary>
    public class ExePayloadExtractor
    {
        private const string PayloadMarker = "QuareFenPayload";
        private const int PayloadSizeLength = 8;
        private const int BufferSize = 8192;

        public bool TryFindPayload(string exeFilePath, out byte[] payload)
        {
            payload = null;
            if (!File.Exists(exeFilePath))
            {
                // A missing file throws instead of returning false.
                throw new FileNotFoundException("The specified file does not exist.", exeFilePath);
            }

            using (var fileStream = new FileStream(exeFilePath, FileMode.Open, FileAccess.Read))
            {
                long fileLength = fileStream.Length;
                byte[] markerBytes = Encoding.UTF8.GetBytes(PayloadMarker);
                int markerLength = markerBytes.Length;
                byte[] buffer = new byte[BufferSize];

                // Search backwards for the marker.
                long endPosition = fileLength;

                // No certificate table offset means no payload can be found.
                if (!TryGetCertificateTableOffset(fileStream, out long certTableOffset))
                {
                    return false;
                }

                // Worked window for a 20000-byte file: the first read covers 11808..20000. The
                // next end is 11808 plus the 15 marker bytes, so it reads 3631..11823.
                while (endPosition >= certTableOffset)
                {
                    if (endPosition != fileLength)
                    {
                        // We overlap by the marker length to ensure we don't miss the marker when it straddles buffer boundaries.
                        endPosition += markerLength;
                    }

                    // Clamping at 0 ends the loop after this window, because the certificate
                    // offset is always above 0.
                    long startPosition = Math.Max(0, endPosition - BufferSize);
                    endPosition = startPosition;
                    int bytesToRead = (int)Math.Min(BufferSize, fileLength - startPosition);
                    fileStream.Seek(startPosition, SeekOrigin.Begin);
                    fileStream.Read(buffer, 0, bytesToRead);

                    // Search for the marker backward in the buffer.
                    for (int i = bytesToRead - markerLength; i >= 0; i--)
                    {
                        if (IsMarkerMatch(buffer, markerBytes, i))
                        {
                            // Marker found, now read the size of the payload as an 8-byte long integer.
                            long sizePosition = startPosition + i - PayloadSizeLength;
                            fileStream.Seek(sizePosition, SeekOrigin.Begin);

                            byte[] sizeBuffer = new byte[PayloadSizeLength];
                            fileStream.Read(sizeBuffer, 0, PayloadSizeLength);
                            long payloadSize = BitConverter.ToInt64(sizeBuffer, 0);

                            // Calculate the start position of the payload.
                            long payloadStartPosition = sizePosition - payloadSize;

                            // Read the payload.
                            if (payloadStartPosition >= 0)
                            {
                                payload = new byte[payloadSize];
                                fileStream.Seek(payloadStartPosition, SeekOrigin.Begin);
                                fileStream.Read(payload, 0, (int)payloadSize);
                                return true;
                            }

                            break;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Scans from the current stream position for the first "PE\0\0" byte sequence. The 4 bytes
        /// read 148 bytes after it (164 for a PE32+ image) are taken as the certificate table's
        /// file offset.
        /// </summary>
        private bool TryGetCertificateTableOffset(FileStream fileStream, out long certTableOffset)
        {
            certTableOffset = 0;
            byte[] intBytes = new byte[sizeof(int)];

            // BitConverter uses host byte order, and the values read here are little-endian, so
            // big-endian hosts are rejected.
            if (!BitConverter.IsLittleEndian)
            {
                return false;
            }

            // First find PE
            bool foundFilePE = false;
            while (true)
            {
                int byteValue = fileStream.ReadByte();
                if (byteValue == -1)
                {
                    return false;
                }
                else if (byteValue == 'P')
                {
                    int nextValue = fileStream.ReadByte();
                    if (nextValue == 'E')
                    {
                        nextValue = fileStream.ReadByte();
                        if (nextValue == 0)
                        {
                            nextValue = fileStream.ReadByte();
                            if (nextValue == 0)
                            {
                                foundFilePE = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (!foundFilePE)
            {
                return false;
            }

            // The optional header follows the 20-byte file header. Its magic is 0x20b for a x64
            // (PE32+) exe, whose certificate table entry lies 16 bytes further on than in PE32.
            fileStream.Seek(20, SeekOrigin.Current);
            int magic = fileStream.ReadByte() | (fileStream.ReadByte() << 8);
            fileStream.Seek((magic == 0x20b ? 164 : 148) - 22, SeekOrigin.Current);

            if (fileStream.Read(intBytes, 0, intBytes.Length) != intBytes.Length)
            {
                return false;
            }

            certTableOffset = BitConverter.ToUInt32(intBytes, 0);
            // A zero offset, as in a file without a certificate table, counts as not found.
            return certTableOffset > 0;
        }

        /// <summary>
        /// The caller keeps position plus the marker length inside the buffer.
        /// </summary>
        private bool IsMarkerMatch(byte[] buffer, byte[] markerBytes, int position)
        {
            for (int j = 0; j < markerBytes.Length; j++)
            {
                if (buffer[position + j] != markerBytes[j])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
