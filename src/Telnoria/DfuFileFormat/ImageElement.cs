/*
 * One element of a DFU image: the data to write at one address. In the file it is stored as a
 * 4-byte address, a 4-byte size and then the data, all little-endian.
 */
namespace Telnoria.DfuFileFormat
{
    public class ImageElement
    {
        public uint     ElementAddress;
        public int      ElementSize;
        public byte[]   Data;

        public ImageElement(uint elementAddress, byte[] data)
        {
            this.ElementAddress = elementAddress;
            this.ElementSize = data.Length;
            this.Data = data;
        }
    }
}
