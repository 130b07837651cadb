/*
 * Converts a DFU target header to and from a fixed 274-byte layout. GetBytes writes the signature,
 * alternate setting, named flag, zero-padded name, size and element count in that order, and
 * ParseFrom finds the signature with GetSignatureOffset and reads the same fields back at the same
 * offsets. The constructors and ParseFrom both assign the name through the TargetName setter, so
 * every name set that way is truncated and resets IsTargetNamed. Equals and GetHashCode use the
 * same five fields.
 */
using System;
using System.Text;

namespace Telnoria.DfuFileFormat
{
    public class TargetPrefix : IByteConvertible
    {
        /// <summary>
        /// Sum of the field widths: 6 signature + 1 alternate setting + 4 named flag + 255 name + 4
        /// size + 4 count = 274.
        /// </summary>
        public const int    TargetPrefixLength = 274;
        public const int    MaxTargetNameLength = 255;
        public const string Signature = "Target";

        public byte     AlternateSettings;
        public bool     IsTargetNamed;
        private string  m_TargetName = string.Empty;
        public int      TargetSize;
        public int      ElementsCount;

        public string TargetName
        {
            get { return this.m_TargetName; }

            set
            {
                // A 300-character name keeps its first 255 characters, so it always fits the fixed
                // name field in GetBytes.
                this.m_TargetName = value.Substring(0, Math.Min(value.Length, MaxTargetNameLength));
                // A name that is empty or only whitespace counts as unnamed.
                this.IsTargetNamed = !string.IsNullOrWhiteSpace(this.m_TargetName);
            }
        }

        public TargetPrefix()
        {
        }

        public TargetPrefix(string targetName)
            : this(targetName, 0)
        {
        }

        public TargetPrefix(string targetName, int elementsCount)
        {
            // Assigning through the property applies the truncation and sets IsTargetNamed.
            this.TargetName = targetName;
            this.ElementsCount = elementsCount;
        }

        public static int GetSignatureOffset(byte[] buffer)
        {
            int offset = -1;

            // Returns the index of the first place the buffer holds the ASCII bytes of Signature,
            // or -1 when there is none.
            for (int i = 0; i <= buffer.Length - Signature.Length; i++)
            {
                if (Encoding.ASCII.GetString(buffer, i, Signature.Length).Equals(Signature))
                {
                    offset = i;
                    break;
                }
            }

            return offset;
        }

        public byte[] GetBytes()
        {
            byte[] returnBuffer = new byte[TargetPrefixLength];
            int destinationIndex = 0;

            byte[] fieldBytes = Encoding.ASCII.GetBytes(Signature);
            Array.Copy(fieldBytes, 0, returnBuffer, destinationIndex, fieldBytes.Length);
            destinationIndex += fieldBytes.Length;

            returnBuffer[destinationIndex++] = this.AlternateSettings;

            // The flag takes four bytes (1 or 0) in machine byte order, matching the 4-byte skip
            // in ParseFrom.
            fieldBytes = BitConverter.GetBytes(this.IsTargetNamed ? 1 : 0);
            Array.Copy(fieldBytes, 0, returnBuffer, destinationIndex, fieldBytes.Length);
            destinationIndex += fieldBytes.Length;

            // Characters outside ASCII are encoded as '?'.
            fieldBytes = Encoding.ASCII.GetBytes(this.TargetName);
            Array.Copy(fieldBytes, 0, returnBuffer, destinationIndex, fieldBytes.Length);
            // The index always advances by the full 255 bytes, so a shorter name is followed by
            // zero bytes from the new array.
            destinationIndex += MaxTargetNameLength;

            fieldBytes = BitConverter.GetBytes(this.TargetSize);
            Array.Copy(fieldBytes, 0, returnBuffer, destinationIndex, fieldBytes.Length);
            destinationIndex += fieldBytes.Length;

            fieldBytes = BitConverter.GetBytes(this.ElementsCount);
            Array.Copy(fieldBytes, 0, returnBuffer, destinationIndex, fieldBytes.Length);
            destinationIndex += fieldBytes.Length;

            return returnBuffer;
        }

        public bool ParseFrom(byte[] buffer)
        {
            if (buffer.Length < TargetPrefixLength)
            {
                return false;
            }

            // Parsing starts at the first signature found, so the header does not need to sit at
            // offset 0.
            int sourceIndex = GetSignatureOffset(buffer);

            if (sourceIndex < 0 || buffer.Length - sourceIndex < TargetPrefixLength)
            {
                return false;
            }

            sourceIndex += Signature.Length;
            this.AlternateSettings = buffer[sourceIndex++];
            // ToBoolean reads only the first byte of the 4-byte field, and any nonzero value gives
            // true.
            this.IsTargetNamed = BitConverter.ToBoolean(buffer, sourceIndex);
            sourceIndex += 4;

            string nameField = Encoding.ASCII.GetString(buffer, sourceIndex, MaxTargetNameLength);
            // Keeps the text before the first NUL, so "Flash" followed by zero padding becomes
            // "Flash". The setter then recomputes IsTargetNamed from this name, replacing the
            // value read above.
            this.TargetName = nameField.Split('\0')[0];
            sourceIndex += MaxTargetNameLength;

            this.TargetSize = BitConverter.ToInt32(buffer, sourceIndex);
            sourceIndex += 4;
            this.ElementsCount = BitConverter.ToInt32(buffer, sourceIndex);
            sourceIndex += 4;

            return true;
        }

        public override string ToString()
        {
            return "TargetPrefix = [Alt. settings: " + this.AlternateSettings +
                                  ", IsTargetNamed: " + this.IsTargetNamed +
                                  ", Target name: " + this.TargetName +
                                  ", Target size: " + this.TargetSize +
                                  ", Elements count: " + this.ElementsCount + "]";
        }

        public override bool Equals(object obj)
        {
            TargetPrefix prefix = obj as TargetPrefix;
            // The as cast gives null for any other type, so the comparison returns false.
            return prefix != null && this.AlternateSettings == prefix.AlternateSettings &&
                                     this.IsTargetNamed == prefix.IsTargetNamed &&
                                     this.TargetName == prefix.TargetName &&
                                     this.TargetSize == prefix.TargetSize &&
                                     this.ElementsCount == prefix.ElementsCount;
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiply-and-add chain wrap on overflow instead of throwing.
            unchecked
            {
                return ((((1653140116 * -1521134295 + this.AlternateSettings.GetHashCode()) * -1521134295 +
                                                      this.IsTargetNamed.GetHashCode()) * -1521134295 +
                                                      this.TargetName.GetHashCode()) * -1521134295 +
                                                      this.TargetSize.GetHashCode()) * -1521134295 +
                                                      this.ElementsCount.GetHashCode();
            }
        }
    }
}
