namespace Keysight.Gateways
{
    using System.CommandLine.Parsing;
    using System.Linq;

    /// <summary>
    /// Provides validation methods for command line parsing.
    /// </summary>
    public class Validate
    {
        /// <summary>
        /// Validates a UDID.
        /// </summary>
        /// <param name="symbolResult">
        /// The option result.
        /// </param>
        public static void Udid(SymbolResult symbolResult)
        {
            // A missing result or token list is treated as valid, so no error is set.
            if (symbolResult?.Tokens is null)
            {
                return;
            }

            // SingleOrDefault throws if more than one argument token is present.
            var udid = symbolResult.Tokens.SingleOrDefault(t => t.Type == TokenType.Argument)?.Value;

            // When the option has no argument, there is nothing to validate.
            if (udid is null)
            {
                return;
            }

            // old style device UDIDs have 40 hex digits
            if (udid.Length == 40 && udid.All("0123456789abcdef".Contains))
            {
                return;
            }

            // new style device UDIDs have 8 printable hex digits, a hyphen, and 16
            // additional printable hex digits
            if (udid.Length == 25 && udid[8] == '-' && udid.Take(8).All("0123456789ABCDEF".Contains) && udid.Skip(9).All("0123456789ABCDEF".Contains))
            {
                return;
            }

            // Setting ErrorMessage makes the parser report this as a validation error.
            symbolResult.ErrorMessage = $"The UDID '{udid}' is invalid. Valid UDIDs formats are 40-digit lowercase hex strings (0000000000000000000000000000000000000000), or 25-digit uppercase hex strings (00000000-0000000000000000). Run idevice_id -l to retrieve the UDID for your device. Alternatively, omit the -u|--udid argument to use the device currently connected to your PC.";
        }
    }
}
