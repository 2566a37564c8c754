/*
 * Puts a diagram fragment on the clipboard in a private binary format, with the node texts
 * alongside as plain text, and reads it back. Encode writes a fixed header, a 32-bit length and
 * the JSON-serialized diagram. Decode checks all three and the 4 MB limit before deserializing,
 * and both methods run DiagramIO.CheckDocument. Read uses the managed clipboard off Windows; on
 * Windows it opens the clipboard through user32 and copies the global memory block directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace Drasaza {
    internal static class FlowClipboard {
        /// <summary>
        /// Header bytes that Decode requires at the start of every payload.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("FRCBLOCK1\n");
        internal const string Format = "Drasaza.Blocks.v1";
        /// <summary>
        /// Registered once at type load; zero means registration failed and ContainsBlocks then
        /// reports false. Off Windows there is no user32: the managed clipboard carries the format
        /// by name instead.
        /// </summary>
        private static readonly uint NativeFormat = NativeTheme.IsWindows ? RegisterClipboardFormat(Format) : 0;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterClipboardFormat(string name);
        [DllImport("user32.dll")]
        private static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll")]
        private static extern bool OpenClipboard(IntPtr owner);
        [DllImport("user32.dll")]
        private static extern bool CloseClipboard();
        [DllImport("user32.dll")]
        private static extern IntPtr GetClipboardData(uint format);
        [DllImport("kernel32.dll")]
        private static extern UIntPtr GlobalSize(IntPtr handle);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr handle);
        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr handle);

        internal static bool ContainsBlocks {
            // On Windows this is true only when the format registered and the clipboard currently
            // offers it.
            get { return NativeTheme.IsWindows ? NativeFormat != 0 && IsClipboardFormatAvailable(NativeFormat) : Clipboard.ContainsData(Format); }
        }

        private static DataContractJsonSerializer Serializer() {
            return new DataContractJsonSerializer(typeof(Diagram),
                new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 40000 });
        }

        internal static byte[] Encode(Diagram fragment) {
            DiagramIO.CheckDocument(fragment);
            using(var payload = new MemoryStream()) {
                Serializer().WriteObject(payload, fragment);
                // 4194304 bytes is 4 MB; the limit applies to the JSON alone, before the header is
                // added.
                if(payload.Length > 4194304L)
                    throw new InvalidDataException(
                        "La selezione supera il limite di 4 MB degli appunti.");
                using(var stream = new MemoryStream()) using(var writer = new BinaryWriter(stream)) {
                    writer.Write(Magic);
                    // The length prefix is a 4-byte integer, which BinaryWriter writes
                    // little-endian.
                    writer.Write((int)payload.Length);
                    writer.Write(payload.ToArray());
                    return stream.ToArray();
                }
            }
        }

        internal static Diagram Decode(byte[] bytes) {
            int header = Magic.Length + sizeof(int);
            // The whole buffer may hold at most the limit plus the header: with a 10-byte magic
            // and a 4-byte length, that is 4194318 bytes.
            if(bytes == null || bytes.Length < header
                    || bytes.Length > 4194304 + header)
                throw new InvalidDataException(
                    "I blocchi negli appunti non sono validi o superano il limite di 4 MB.");
            using(var stream = new MemoryStream(bytes)) using(var reader = new BinaryReader(stream)) {
                if(!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))
                    throw new InvalidDataException(
                        "Il formato dei blocchi negli appunti non è supportato.");
                int length = reader.ReadInt32();
                // The stated length must be positive, within the limit, and no larger than the
                // bytes after the header; any bytes beyond it are ignored.
                if(length <= 0 || length > 4194304
                        || length > bytes.Length - header)
                    throw new InvalidDataException(
                        "I blocchi negli appunti sono incompleti.");
                Diagram fragment;
                try {
                    // Parse failures are rethrown as InvalidDataException, the same type used for
                    // the other bad-data checks.
                    using(var payload = new MemoryStream(reader.ReadBytes(length)))
                        fragment = (Diagram)Serializer().ReadObject(payload);
                } catch(System.Runtime.Serialization.SerializationException) {
                    throw new InvalidDataException(
                        "I blocchi negli appunti non sono leggibili.");
                } catch(XmlException) {
                    throw new InvalidDataException(
                        "I blocchi negli appunti non sono leggibili.");
                }
                // The decoded fragment is checked again, just as Encode checks it before writing.
                DiagramIO.CheckDocument(fragment);
                return fragment;
            }
        }

        internal static void Write(Diagram fragment) {
            var bytes = Encode(fragment);
            using(var stream = new MemoryStream(bytes)) {
                var data = new DataObject();
                // autoConvert false keeps the stream under the custom format name only.
                data.SetData(Format, false, stream);
                data.SetData(DataFormats.UnicodeText, false,
                    string.Join(Environment.NewLine, fragment.Nodes.Select(
                        n => n.Text ?? "")));
                // Passing true keeps the data on the clipboard after the process exits; a busy
                // clipboard is retried 5 times, 40 ms apart.
                Clipboard.SetDataObject(data, true, 5, 40);
            }
        }

        internal static Diagram Read() {
            if(!ContainsBlocks) return null;
            if(!NativeTheme.IsWindows) { var managed = Clipboard.GetData(Format) as MemoryStream; return Decode(managed == null ? null : managed.ToArray()); }
            bool opened = false;
            // Tries to open the clipboard up to five times, sleeping 40 ms between tries but not
            // after the last.
            for(int attempt = 0; attempt < 5 && !opened; attempt++) {
                opened = OpenClipboard(IntPtr.Zero);
                if(!opened && attempt < 4) Thread.Sleep(40);
            }
            if(!opened) throw new ExternalException("Gli appunti sono occupati.");
            byte[] bytes = null;
            try {
                IntPtr handle = GetClipboardData(NativeFormat);
                // Returns null if the data is gone even though the availability check passed.
                if(handle == IntPtr.Zero) return null;
                ulong size = GlobalSize(handle).ToUInt64();
                // GlobalSize may report a block larger than what was stored; Decode ignores bytes
                // past the encoded length.
                if(size == 0 || size > unchecked((ulong)(4194304 + Magic.Length + sizeof(int))))
                    throw new InvalidDataException(
                        "I blocchi negli appunti superano il limite consentito.");
                IntPtr pointer = GlobalLock(handle);
                if(pointer == IntPtr.Zero)
                    throw new ExternalException("Gli appunti non sono disponibili.");
                try {
                    // The size fits in an int because it was bounded just above.
                    bytes = new byte[(int)size];
                    Marshal.Copy(pointer, bytes, 0, bytes.Length);
                } finally { GlobalUnlock(handle); }
            } finally { CloseClipboard(); }
            return Decode(bytes);
        }
    }
}
