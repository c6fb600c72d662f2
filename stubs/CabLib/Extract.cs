// Stands in for the third-party CabLib library (CAB extraction).
// MS-CAB 파일을 읽어 압축을 풉니다. 저장(NONE)과 MSZIP 캐비닛만 지원합니다 (Quantum/LZX 미지원).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace CabLib
{
    public class Extract
    {
        public class kHeaderInfo
        {
            public ushort u16_Files;
        }

        public class kCabinetFileInfo
        {
            public string s_RelPath;
            public string s_FullPath;
        }

        public delegate bool delBeforeCopyFile(kCabinetFileInfo k_Info);
        public delegate void delAfterCopyFile(string s_File, byte[] u8_ExtractMem);

        public event delBeforeCopyFile evBeforeCopyFile;
        public event delAfterCopyFile evAfterCopyFile;

        private const uint CAB_SIGNATURE = 0x4643534D;   // "MSCF"

        private BinaryReader m_reader;
        private int m_dataReserve;
        private int m_compressType;
        private int m_blocksLeft;
        private byte[] m_block;
        private int m_blockPos;
        private byte[] m_history;   // MSZIP: 폴더 안 이전 블록들의 마지막 32KB

        public bool IsFileCabinet(string cabFile, out kHeaderInfo header)
        {
            header = new kHeaderInfo();
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(cabFile)))
                {
                    if (reader.BaseStream.Length < 36 || reader.ReadUInt32() != CAB_SIGNATURE)
                    {
                        return false;
                    }
                    reader.BaseStream.Position = 28;
                    header.u16_Files = reader.ReadUInt16();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void ExtractFile(string cabFile, string targetDir)
        {
            using (m_reader = new BinaryReader(File.OpenRead(cabFile)))
            {
                BinaryReader r = m_reader;
                if (r.ReadUInt32() != CAB_SIGNATURE)
                {
                    throw new InvalidDataException("Not a cabinet file : " + cabFile);
                }
                r.ReadBytes(12);                        // reserved1, cbCabinet, reserved2
                uint filesOffset = r.ReadUInt32();      // coffFiles
                r.ReadBytes(6);                         // reserved3, versionMinor, versionMajor
                int folderCount = r.ReadUInt16();
                int fileCount = r.ReadUInt16();
                int flags = r.ReadUInt16();
                r.ReadBytes(4);                         // setID, iCabinet

                int folderReserve = 0;
                m_dataReserve = 0;
                if ((flags & 0x0004) != 0)
                {
                    int headerReserve = r.ReadUInt16();
                    folderReserve = r.ReadByte();
                    m_dataReserve = r.ReadByte();
                    r.ReadBytes(headerReserve);
                }
                for (int i = ((flags & 0x0001) != 0 ? 2 : 0) + ((flags & 0x0002) != 0 ? 2 : 0); i > 0; i--)
                {
                    ReadName(r, false);                 // szCabinetPrev/szDiskPrev, szCabinetNext/szDiskNext
                }

                uint[] folderStart = new uint[folderCount];
                int[] folderBlocks = new int[folderCount];
                int[] folderType = new int[folderCount];
                for (int i = 0; i < folderCount; i++)
                {
                    folderStart[i] = r.ReadUInt32();
                    folderBlocks[i] = r.ReadUInt16();
                    folderType[i] = r.ReadUInt16() & 0x000F;
                    r.ReadBytes(folderReserve);
                    if (folderType[i] > 1)
                    {
                        throw new NotSupportedException("Cabinet compression type " + folderType[i] + " (Quantum/LZX) is not supported. Only stored and MSZIP cabinets can be extracted.");
                    }
                }

                r.BaseStream.Position = filesOffset;
                uint[] fileSize = new uint[fileCount];
                uint[] fileOffset = new uint[fileCount];
                int[] fileFolder = new int[fileCount];
                string[] fileName = new string[fileCount];
                for (int i = 0; i < fileCount; i++)
                {
                    fileSize[i] = r.ReadUInt32();
                    fileOffset[i] = r.ReadUInt32();     // uoffFolderStart
                    fileFolder[i] = r.ReadUInt16();
                    r.ReadBytes(4);                     // date, time
                    int attribs = r.ReadUInt16();
                    fileName[i] = ReadName(r, (attribs & 0x0080) != 0);
                }

                int curFolder = -1;
                long folderPos = 0;
                for (int i = 0; i < fileCount; i++)
                {
                    if (fileFolder[i] >= folderCount)
                    {
                        // This stub rejects a file that continues into another cabinet of a split
                        // set, whereas the library, which extracts through the Windows cabinet
                        // API, can follow such a file into the next cabinet.
                        throw new NotSupportedException("Files spanning several cabinets are not supported : " + fileName[i]);
                    }
                    if (fileFolder[i] != curFolder || fileOffset[i] < folderPos)
                    {
                        // 폴더의 첫 CFDATA 부터 다시 읽기 시작
                        curFolder = fileFolder[i];
                        r.BaseStream.Position = folderStart[curFolder];
                        m_compressType = folderType[curFolder];
                        m_blocksLeft = folderBlocks[curFolder];
                        m_block = m_history = new byte[0];
                        m_blockPos = 0;
                        folderPos = 0;
                    }
                    ReadFolder(fileOffset[i] - folderPos);
                    byte[] data = ReadFolder(fileSize[i]);
                    folderPos = (long)fileOffset[i] + fileSize[i];

                    kCabinetFileInfo info = new kCabinetFileInfo();
                    info.s_RelPath = fileName[i];
                    info.s_FullPath = Path.Combine(targetDir, fileName[i].Replace('\\', Path.DirectorySeparatorChar));
                    if (evBeforeCopyFile != null && evBeforeCopyFile(info) == false)
                    {
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(info.s_FullPath));
                    File.WriteAllBytes(info.s_FullPath, data);

                    if (evAfterCopyFile != null)
                    {
                        evAfterCopyFile(info.s_FullPath, data);
                    }
                }
            }
        }

        public void CleanUp()
        {
            evBeforeCopyFile = null;
            evAfterCopyFile = null;
        }

        private static string ReadName(BinaryReader r, bool utf8)
        {
            List<byte> bytes = new List<byte>();
            byte b;
            while ((b = r.ReadByte()) != 0)
            {
                bytes.Add(b);
            }
            return (utf8 ? Encoding.UTF8 : Encoding.Default).GetString(bytes.ToArray());
        }

        // 폴더의 압축 해제된 데이터에서 다음 count 바이트를 읽음
        private byte[] ReadFolder(long count)
        {
            byte[] data = new byte[count];
            int done = 0;
            while (done < count)
            {
                if (m_blockPos == m_block.Length)
                {
                    ReadBlock();
                }
                int n = (int)Math.Min(count - done, m_block.Length - m_blockPos);
                Buffer.BlockCopy(m_block, m_blockPos, data, done, n);
                done += n;
                m_blockPos += n;
            }
            return data;
        }

        private void ReadBlock()
        {
            if (m_blocksLeft-- <= 0)
            {
                throw new InvalidDataException("Cabinet folder data ends before all files were read.");
            }
            uint csum = m_reader.ReadUInt32();
            int packedSize = m_reader.ReadUInt16();
            int size = m_reader.ReadUInt16();
            m_reader.ReadBytes(m_dataReserve);
            byte[] packed = m_reader.ReadBytes(packedSize);
            if (packed.Length != packedSize)
            {
                throw new EndOfStreamException("Cabinet file is truncated.");
            }
            // 체크섬(0 이면 없음): 데이터를 4바이트씩 XOR 한 뒤 cbData/cbUncomp 도 XOR
            if (csum != 0 && (Checksum(packed) ^ (uint)(packedSize | size << 16)) != csum)
            {
                throw new InvalidDataException("Cabinet data block checksum error.");
            }
            m_block = (m_compressType == 0) ? packed : InflateMsZip(packed, size);
            m_blockPos = 0;
        }

        private static uint Checksum(byte[] data)
        {
            uint sum = 0;
            int i = 0;
            for (; i + 4 <= data.Length; i += 4)
            {
                sum ^= BitConverter.ToUInt32(data, i);
            }
            uint rest = 0;
            for (; i < data.Length; i++)
            {
                rest = (rest << 8) | data[i];   // 남은 바이트는 앞 바이트가 상위
            }
            return sum ^ rest;
        }

        // MSZIP 블록 = "CK" + deflate. 블록들은 32KB 히스토리를 공유하므로, 이전 출력의 마지막 32KB를
        // 비최종 저장(stored) 블록으로 앞에 붙여 inflate 한 뒤 그 부분을 버린다.
        private byte[] InflateMsZip(byte[] packed, int size)
        {
            if (packed.Length < 2 || packed[0] != 'C' || packed[1] != 'K')
            {
                throw new InvalidDataException("Invalid MSZIP block signature.");
            }
            int hist = m_history.Length;
            MemoryStream input = new MemoryStream(hist + packed.Length + 5);
            if (hist > 0)
            {
                input.Write(new byte[] { 0, (byte)hist, (byte)(hist >> 8), (byte)~hist, (byte)(~hist >> 8) }, 0, 5);
                input.Write(m_history, 0, hist);
            }
            input.Write(packed, 2, packed.Length - 2);
            input.Position = 0;

            byte[] output = new byte[hist + size];
            int done = 0;
            using (DeflateStream inflater = new DeflateStream(input, CompressionMode.Decompress))
            {
                int n;
                while (done < output.Length && (n = inflater.Read(output, done, output.Length - done)) > 0)
                {
                    done += n;
                }
            }
            if (done != output.Length)
            {
                throw new InvalidDataException("MSZIP block is shorter than its stated size.");
            }

            byte[] block = new byte[size];
            Buffer.BlockCopy(output, hist, block, 0, size);
            int keep = Math.Min(32768, output.Length);
            m_history = new byte[keep];
            Buffer.BlockCopy(output, output.Length - keep, m_history, 0, keep);
            return block;
        }
    }
}
