/*
 * Detects MP4 content by looking at the first eight bytes of a seekable stream for the start of an
 * ISO base media "ftyp" box. The stream position is restored afterwards, so a caller can go on to
 * parse the same stream.
 */
using System.IO;

namespace DLPlayer
{
    public static class MP4File
    {
        public static bool IsMP4File(Stream stream)
        {
            // stream は file stream を渡すこと

            if (stream.CanSeek)
            {
                var pos = stream.Position;
                var buff = new byte[8];
                int ret = stream.Read(buff, 0, buff.Length);
                stream.Seek(pos, SeekOrigin.Begin);
                if (ret == buff.Length)
                {
                    // Bytes 0 to 2 must be zero and byte 3 is not checked, so any box size below
                    // 256 matches. A non-seekable stream or a read of fewer than 8 bytes returns
                    // false.
                    if (buff[0] == 0 && buff[1] == 0 && buff[2] == 0 && buff[4] == 'f' && buff[5] == 't' && buff[6] == 'y' && buff[7] == 'p')
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
