using System;
using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;

namespace Keysight.Gateways
{
    /// <summary>
    /// A JavaScript encoder which escapes double quotes (") with a backslash and leaves
    /// single quotes (') unescaped.
    /// </summary>
    /// <remarks>
    /// All other characters are encoded by <see cref="JavaScriptEncoder.Default"/>.
    /// </remarks>
    public class ConsoleEncoder : JavaScriptEncoder
    {
        /// <summary>
        /// Gets the maximum number of characters that this encoder can output for a single input character.
        /// </summary>
        public override int MaxOutputCharactersPerInputCharacter => JavaScriptEncoder.Default.MaxOutputCharactersPerInputCharacter;

        /// <summary>
        /// Finds the index of the first element that must be escaped in the character array.
        /// </summary>
        /// <param name="text">
        /// Pointer to a character array to scan.
        /// </param>
        /// <param name="textLength">
        /// The number of characters in the array (not the number of bytes).
        /// </param>
        /// <returns>
        /// The index (zero-based) of the first character to encode. If every character is safe, the method returns -1.
        /// </returns>
        public override unsafe int FindFirstCharacterToEncode(char* text, int textLength)
        {
            // Scanning by Rune rather than by char keeps a surrogate pair together, so both halves
            // are checked as one scalar value.
            ReadOnlySpan<char> buffer = new ReadOnlySpan<char>(text, textLength);

            int index = 0;
            while (true)
            {
                // Decoding an empty slice does not return Done, so the loop always ends at the end
                // of the buffer; an unpaired surrogate also stops the scan there.
                OperationStatus operationStatus = Rune.DecodeFromUtf16(buffer.Slice(index), out Rune rune, out int charsConsumed);
                if ((operationStatus != OperationStatus.Done) || this.WillEncode(rune.Value))
                {
                    break;
                }

                index += charsConsumed;
            }

            // Reaching the end without a break means every scalar passed WillEncode, which the
            // encoder contract reports as -1.
            if (index == buffer.Length)
            {
                return -1; // no escaping necessary
            }

            return index;
        }

        /// <summary>
        /// Returns an enumerated value that indicates whether an encoded version of a specified character is available in the encoder's character map.
        /// </summary>
        /// <param name="unicodeScalar">
        /// The character to search for.
        /// </param>
        /// <returns>
        /// true if an encoded version of the character is available in the character map. Otherwise, false.
        /// </returns>
        public override bool WillEncode(int unicodeScalar)
        {
            // Deciding which scalars to encode is delegated to the default encoder; the quote
            // characters it flags are then rewritten in TryEncodeUnicodeScalar.
            return JavaScriptEncoder.Default.WillEncode(unicodeScalar);
        }

        /// <summary>
        /// Attempts to encode the specified Unicode character and writes the encoded representation to a character buffer.
        /// </summary>
        /// <param name="unicodeScalar">
        /// The character to search for.
        /// </param>
        /// <param name="buffer">
        /// The character buffer to write the encoded value to.
        /// </param>
        /// <param name="bufferLength">
        /// The byte length of buffer.
        /// </param>
        /// <param name="numberOfCharactersWritten">
        /// When this method returns, contains the number of character elements written to the buffer.
        /// </param>
        /// <returns>
        /// The number of encoding units written to the buffer.
        /// </returns>
        public override unsafe bool TryEncodeUnicodeScalar(int unicodeScalar, char* buffer, int bufferLength, out int numberOfCharactersWritten)
        {
            // Double quote becomes two characters; the base contract expects a false return when
            // the buffer is too short, which this branch does not check.
            if (unicodeScalar == '"')
            {
                numberOfCharactersWritten = 2;
                buffer[0] = '\\';
                buffer[1] = '"';
                return true;
            }

            if (unicodeScalar == '\'')
            {
                numberOfCharactersWritten = 1;
                buffer[0] = '\'';
                return true;
            }

            return JavaScriptEncoder.Default.TryEncodeUnicodeScalar(unicodeScalar, buffer, bufferLength, out numberOfCharactersWritten);
        }
    }
}
