// Replacement for the maker's base library (namespace Eltador): WindowsExecutableIconChanger, replaces the icon resources of a Windows executable (Win32 resource update API, Windows only).
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Eltador
{
    [SupportedOSPlatform("windows")]
    public static class WindowsExecutableIconChanger
    {
        private const ushort RtIcon = 3;
        private const ushort RtGroupIcon = 14;
        private const ushort GroupIconId = 1;
        private const ushort LanguageNeutral = 0;

        /// <summary>Writes the images of the .ico file <paramref name="iconFile"/> as the main icon of the executable <paramref name="executablePath"/>.</summary>
        public static void ChangeIcon(string executablePath, string iconFile)
        {
            if (!File.Exists(executablePath)) throw new FileNotFoundException("Executable not found.", executablePath);
            var icon = IconFile.Read(File.ReadAllBytes(iconFile));

            var handle = BeginUpdateResource(executablePath, false);
            if (handle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            var committed = false;
            try
            {
                for (var i = 0; i < icon.Images.Count; i++)
                    Update(handle, RtIcon, (ushort)(i + 1), icon.Images[i].Data);
                Update(handle, RtGroupIcon, GroupIconId, icon.ToGroupResource(firstId: 1));
                if (!EndUpdateResource(handle, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
                committed = true;
            }
            finally
            {
                if (!committed) EndUpdateResource(handle, true);
            }
        }

        private static void Update(IntPtr handle, ushort type, ushort name, byte[] data)
        {
            if (!UpdateResource(handle, (IntPtr)type, (IntPtr)name, LanguageNeutral, data, (uint)data.Length))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        private sealed record IconImage(byte Width, byte Height, byte ColorCount, ushort Planes, ushort BitCount, byte[] Data);

        /// <summary>An .ico file: ICONDIR header, ICONDIRENTRY records and the image data they point to.</summary>
        private sealed class IconFile
        {
            public List<IconImage> Images { get; } = new();

            public static IconFile Read(byte[] bytes)
            {
                if (bytes.Length < 6 || BitConverter.ToUInt16(bytes, 0) != 0 || BitConverter.ToUInt16(bytes, 2) != 1)
                    throw new InvalidDataException("The file is not an .ico icon.");
                var count = BitConverter.ToUInt16(bytes, 4);
                var file = new IconFile();
                for (var i = 0; i < count; i++)
                {
                    var entry = 6 + i * 16;
                    if (entry + 16 > bytes.Length) throw new InvalidDataException("The icon directory is truncated.");
                    var size = BitConverter.ToInt32(bytes, entry + 8);
                    var offset = BitConverter.ToInt32(bytes, entry + 12);
                    if (offset < 0 || size < 0 || offset + size > bytes.Length) throw new InvalidDataException("The icon image is truncated.");
                    file.Images.Add(new IconImage(bytes[entry], bytes[entry + 1], bytes[entry + 2],
                        BitConverter.ToUInt16(bytes, entry + 4), BitConverter.ToUInt16(bytes, entry + 6), bytes.AsSpan(offset, size).ToArray()));
                }
                return file;
            }

            /// <summary>The GRPICONDIR resource: the ICONDIR header with 14-byte entries that name RT_ICON ids instead of file offsets.</summary>
            public byte[] ToGroupResource(ushort firstId)
            {
                using var stream = new MemoryStream();
                using var writer = new BinaryWriter(stream);
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)Images.Count);
                for (var i = 0; i < Images.Count; i++)
                {
                    var image = Images[i];
                    writer.Write(image.Width);
                    writer.Write(image.Height);
                    writer.Write(image.ColorCount);
                    writer.Write((byte)0);
                    writer.Write(image.Planes);
                    writer.Write(image.BitCount);
                    writer.Write(image.Data.Length);
                    writer.Write((ushort)(firstId + i));
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr BeginUpdateResource(string pFileName, [MarshalAs(UnmanagedType.Bool)] bool bDeleteExistingResources);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool UpdateResource(IntPtr hUpdate, IntPtr lpType, IntPtr lpName, ushort wLanguage, byte[] lpData, uint cbData);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EndUpdateResource(IntPtr hUpdate, [MarshalAs(UnmanagedType.Bool)] bool fDiscard);
    }
}
