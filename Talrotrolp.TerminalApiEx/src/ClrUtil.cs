using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Talrotrolp.TerminalApiEx
{
    internal class ClrUtil
    {
        /// <summary>
        /// True when the assembly file carries a public key and a strong-name signature
        /// (a delay-signed or unsigned assembly does not).
        /// </summary>
        public static bool VerifyStrongNameSignature(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var peReader = new PEReader(stream))
            {
                var corHeader = peReader.PEHeaders.CorHeader;
                return corHeader != null
                    && (corHeader.Flags & CorFlags.StrongNameSigned) != 0
                    && corHeader.StrongNameSignatureDirectory.Size > 0
                    && !peReader.GetMetadataReader().GetAssemblyDefinition().PublicKey.IsNil;
            }
        }
    }
}
