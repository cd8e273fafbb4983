/*
 * Reads a text payload stamped into a signed file. PayloadReader looks up the stamp under a fixed
 * certificate subject and extension OID, and the bytes it returns are decoded as UTF-8.
 */
using QuareFen.Core.Contracts.Interfaces;
using Sentry;
using System;
using System.Collections.Generic;
using System.Text;

namespace QuareFen.AppCenter.Bootstrapper.SignaturePayload
{
    internal class SignaturePayloadExtractor
    {
        const string certSubjectName = "CN=QuareFen";
        const string extensionOid = "1.3.6.1.4.1.35432.134517";

        private readonly ILogger logger;

        public SignaturePayloadExtractor(ILogger logger)
        {
            this.logger = logger;
        }

        public bool TryFindPayload(string filePath, out string? payload)
        {
            // Payload is set before the try so every false return leaves it null. A missing key or
            // a missing stamp certificate is logged only as info; any other exception is logged as
            // an error and sent to Sentry.
            payload = null;

            try
            {
                byte[] stampPayloadBytes = PayloadReader.ReadStampFromFile(filePath, certSubjectName, extensionOid);

                payload = Encoding.UTF8.GetString(stampPayloadBytes);

                return true;
            }
            catch (KeyNotFoundException ex)
            {
                logger.LogInfo($"{ex.Message}, FilePath: {filePath}");

                return false;
            }
            catch (CertificateNotFoundException)
            {
                logger.LogInfo($"Stamp signature not found on file '{filePath}'");

                return false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex);
                SentrySdk.CaptureException(ex);

                return false;
            }
        }
    }
}
