/*
 * Checks whether an integer offset maps to the marker value 128. On first use it decrypts an
 * embedded manifest resource into the cached byte table `RyTb7glOW`, and it builds the second
 * cached table `PeisAXteQ` from a value derived from the assembly. Both tables are static and
 * filled only while empty. The method then reads a 32-bit index at the given offset and tests the
 * second table at that index.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Management;

namespace DJONBJGKFBMHIINDNKALBOBJFIMEEJJIBJMA
{
    internal partial class JFAPANBDMFNIMDDBPFHCFKOMCCLLGBFGBNMH
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool DMOMLFPBJCIAEJCBNPACNHMLBPKGPBFIDPKI(int a)
        {
            // This block runs only while the table is empty, so later calls reuse the decrypted
            // bytes.
            if (RyTb7glOW.Length == 0)
            {
                Assembly assembly = typeof(JFAPANBDMFNIMDDBPFHCFKOMCCLLGBFGBNMH).Assembly;
                BinaryReader reader = new BinaryReader(assembly.GetManifestResourceStream("d4b382ef-42b6-4640-843b-e9539cf666c6"));
                reader.BaseStream.Position = 0L;
                byte[] encrypted = reader.ReadBytes((int)reader.BaseStream.Length);

                byte[] key = new byte[32];
                byte[] iv = new byte[16];

                byte[] token = assembly.GetName().GetPublicKeyToken();
                if (token != null && token.Length > 0)
                {
                    // Only the first eight token bytes are copied, into the odd IV slots: token[0]
                    // goes to iv[1] and token[7] goes to iv[15]. An assembly with no token leaves
                    // the IV as allocated.
                    for (int index = 0; index < 8; index++)
                    {
                        iv[index * 2 + 1] = token[index];
                    }
                }

                SymmetricAlgorithm algorithm = NCAIBBILHJAAALJHJOMAAKEAKOANAFJBFMBM();
                algorithm.Mode = CipherMode.CBC;
                ICryptoTransform decryptor = algorithm.CreateDecryptor(key, iv);
                MemoryStream output = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(output, decryptor, CryptoStreamMode.Write);
                cryptoStream.Write(encrypted, 0, encrypted.Length);
                // Flushing the final block processes the last block and strips the padding, so the
                // output holds the full plaintext.
                cryptoStream.FlushFinalBlock();
                RyTb7glOW = output.ToArray();
                output.Close();
                cryptoStream.Close();
                reader.Close();
            }

            if (PeisAXteQ.Length == 0)
            {
                object source = DAMEDCELALEFOGBMMPDIHNBLKDIEOOLNPDJK(typeof(JFAPANBDMFNIMDDBPFHCFKOMCCLLGBFGBNMH).Assembly);
                PeisAXteQ = IIKHIGDNACOLFPDFCOEOEHDFCEMMHJGABLJN(source.ToString());
            }

            // A failed read keeps this at 0, so the lookup below still tests slot 0.
            int myIndex = 0;
            try
            {
                byte[] bytes = new byte[4];
                bytes[0] = RyTb7glOW[a];
                bytes[1] = RyTb7glOW[a + 1];
                bytes[2] = RyTb7glOW[a + 2];
                bytes[3] = RyTb7glOW[a + 3];
                // BitConverter uses machine byte order, so on little-endian hardware the bytes 05
                // 00 00 00 give 5.
                myIndex = BitConverter.ToInt32(bytes, 0);
            }
            catch { }

            try
            {
                // A negative or too-large index throws, is caught, and the method returns false.
                if (PeisAXteQ[myIndex] == 128)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }
    }
}
