// Replacement for the maker's library Eltador.ImageMetadata: writes XMP metadata (an APP1 segment) into a JPEG stream.
using System.Text;
using System.Xml.Linq;

namespace Eltador.ImageMetadata
{
    public static class JpegMetadataWriter
    {
        private const string XmpNamespace = "http://ns.adobe.com/xap/1.0/\0";
        private const int MaxSegmentPayload = 65533;

        /// <summary>
        /// Reads the JPEG from <paramref name="jpeg"/> (from its current position) and returns a new stream with the same image and
        /// one XMP APP1 segment per metadata item (an <see cref="XDocument"/>/<see cref="XElement"/> or XMP text) right after the
        /// start-of-image marker. Existing XMP segments are replaced.
        /// </summary>
        public static Stream WriteMetadata(Stream jpeg, IEnumerable<object> metadata)
        {
            if (jpeg is null) throw new ArgumentNullException(nameof(jpeg));
            using var input = new MemoryStream();
            jpeg.CopyTo(input);
            var bytes = input.ToArray();
            if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
                throw new InvalidDataException("The stream is not a JPEG image.");

            var output = new MemoryStream();
            output.Write(bytes, 0, 2);
            foreach (var item in metadata ?? Enumerable.Empty<object>())
                WriteXmpSegment(output, ToXmpText(item));

            // copy the remaining segments, leaving out old XMP segments
            var position = 2;
            while (position + 4 <= bytes.Length && bytes[position] == 0xFF && bytes[position + 1] != 0xDA)
            {
                var marker = bytes[position + 1];
                var length = (bytes[position + 2] << 8) | bytes[position + 3];
                if (position + 2 + length > bytes.Length) break;
                if (!(marker == 0xE1 && IsXmp(bytes, position + 4, length - 2)))
                    output.Write(bytes, position, 2 + length);
                position += 2 + length;
            }
            output.Write(bytes, position, bytes.Length - position);
            output.Position = 0;
            return output;
        }

        private static string ToXmpText(object item) => item switch
        {
            XDocument document => document.ToString(SaveOptions.DisableFormatting),
            XElement element => element.ToString(SaveOptions.DisableFormatting),
            string text => text,
            null => throw new ArgumentNullException(nameof(item)),
            _ => item.ToString() ?? string.Empty,
        };

        private static bool IsXmp(byte[] bytes, int offset, int length)
        {
            var signature = Encoding.ASCII.GetBytes(XmpNamespace);
            return length >= signature.Length && bytes.AsSpan(offset, signature.Length).SequenceEqual(signature);
        }

        private static void WriteXmpSegment(Stream output, string xmp)
        {
            var payload = Encoding.ASCII.GetBytes(XmpNamespace).Concat(Encoding.UTF8.GetBytes(xmp)).ToArray();
            if (payload.Length > MaxSegmentPayload)
                throw new ArgumentException("The XMP packet is too large for one JPEG segment.");
            var length = payload.Length + 2;
            output.WriteByte(0xFF);
            output.WriteByte(0xE1);
            output.WriteByte((byte)(length >> 8));
            output.WriteByte((byte)(length & 0xFF));
            output.Write(payload, 0, payload.Length);
        }
    }
}
