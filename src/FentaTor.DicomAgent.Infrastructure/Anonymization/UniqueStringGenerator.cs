using System.Text;

namespace FentaTor.DicomAgent.Infrastructure.Anonymization
{
    /// <summary>
    /// Generates new unique strings that match a template and any previously generated unique strings.
    /// </summary>
    public class UniqueStringGenerator
    {
        private readonly string _template;
        private readonly ushort _uniqueNumberStart;
        private readonly ushort _uniqueNumberLength;
        private readonly string _numericFormatParameter;
        private readonly object _nextNumberLock;
        private ulong _nextNumber;

        /// <summary>
        /// Creates a new UniqueStringGenerator instance.
        /// </summary>
        /// <param name="template">The template that new string values should follow. A placeholder string is inserted at and replaced with the uniqueness portion.</param>
        /// <param name="uniqueNumberStart">The zero-based index in the template string to begin the uniqueness value.</param>
        /// <param name="uniqueNumberLength">The length of the uniqueness value portion of the template.</param>
        /// <param name="nextUniqueNumber">Pre-populate the string generator with the next number to use in unique strings after restarting the application.</param>
        public UniqueStringGenerator(string template, ushort uniqueNumberStart, ushort uniqueNumberLength, ulong nextUniqueNumber)
        {
            _template = template;
            _uniqueNumberStart = uniqueNumberStart;
            _uniqueNumberLength = uniqueNumberLength;
            // The "D" format pads with leading zeros to the placeholder length. Example: length 4
            // and number 7 give "0007". A number with more digits than the length is not cut, so
            // the output grows longer.
            _numericFormatParameter = $"D{_uniqueNumberLength}";
            _nextNumberLock = new object();
            _nextNumber = nextUniqueNumber;
        }

        /// <summary>
        /// Generates a new unique string that matches the template provided in the constructor.
        /// </summary>
        public string GetUniqueString()
        {
            var uniqueNumber = GetNextNumber();
            var uniqueValueSegment = uniqueNumber.ToString(_numericFormatParameter);
            var builder = new StringBuilder();

            if (_uniqueNumberStart > 0)
            {
                builder.Append(_template.Substring(0, _uniqueNumberStart));
            }

            builder.Append(uniqueValueSegment);

            // The template suffix after the placeholder is copied only when characters remain past
            // it.
            if (_uniqueNumberStart + _uniqueNumberLength < _template.Length)
            {
                builder.Append(_template.Substring(_uniqueNumberStart + _uniqueNumberLength));
            }

            return builder.ToString();
        }

        private ulong GetNextNumber()
        {
            lock (_nextNumberLock)
            {
                // Returns the current number and then increments it under the lock, so concurrent
                // callers never get the same number.
                return _nextNumber++;
            }
        }
    }
}
