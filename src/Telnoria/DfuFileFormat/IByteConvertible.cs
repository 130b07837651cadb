/*
 * A part of a DFU file that converts itself to and from its bytes in the file.
 */
namespace Telnoria.DfuFileFormat
{
    public interface IByteConvertible
    {
        /// <summary>
        /// Returns the bytes of this part as they stand in the file.
        /// </summary>
        byte[] GetBytes();

        /// <summary>
        /// Reads this part from the buffer; returns false when the buffer does not hold it.
        /// </summary>
        bool ParseFrom(byte[] buffer);
    }
}
