// Stand-in for the protector's runtime members that the protected check reads. They exist so that
// the check builds; they decode nothing, and no resource goes with them.
using System;
using System.Reflection;
using System.Security.Cryptography;

namespace DJONBJGKFBMHIINDNKALBOBJFIMEEJJIBJMA
{
    internal partial class JFAPANBDMFNIMDDBPFHCFKOMCCLLGBFGBNMH
    {
        internal static byte[] RyTb7glOW = new byte[0];
        internal static byte[] PeisAXteQ = new byte[0];

        internal static SymmetricAlgorithm NCAIBBILHJAAALJHJOMAAKEAKOANAFJBFMBM() =>
            throw new NotSupportedException("The protector's runtime is not part of this build.");

        internal static object DAMEDCELALEFOGBMMPDIHNBLKDIEOOLNPDJK(Assembly assembly) =>
            throw new NotSupportedException("The protector's runtime is not part of this build.");

        internal static byte[] IIKHIGDNACOLFPDFCOEOEHDFCEMMHJGABLJN(string source) =>
            throw new NotSupportedException("The protector's runtime is not part of this build.");
    }
}
