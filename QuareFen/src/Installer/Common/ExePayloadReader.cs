/*
 * Reads the payload embedded in a fixed executable through ExePayloadExtractor and decodes the
 * found bytes as UTF-8 text.
 */
namespace QuareFen.Installer.Common
{
    using System.Text;

    public class ExePayloadReader
    {
        private readonly string executablePath;

        public ExePayloadReader(string executablePath) => this.executablePath = executablePath;

        public bool TryReadPayload(out string jsonString)
        {
            jsonString = null;
            var payloadExtractor = new ExePayloadExtractor();
            // TryFindPayload throws FileNotFoundException for a path that does not exist, so this
            // can throw rather than return false.
            if (payloadExtractor.TryFindPayload(executablePath, out byte[] payload))
            {
                jsonString = Encoding.UTF8.GetString(payload);

                return true;
            }

            return false;
        }
    }
}
