// Substituto, fora do Windows, do RSACng (CNG, que o Mono não tem): repassa ao RSA.Create().
using System.IO;

namespace System.Security.Cryptography
{
    /// <summary>
    /// Only verification and key import and export are forwarded; signing and encryption are not
    /// overridden, so they throw, unlike RSACng.
    /// </summary>
    public sealed class RSACng : RSA
    {
        private readonly RSA rsa = RSA.Create();

        public override RSAParameters ExportParameters(bool privada) { return rsa.ExportParameters(privada); }
        public override void ImportParameters(RSAParameters p) { rsa.ImportParameters(p); }
        public override bool VerifyHash(byte[] hash, byte[] assinatura, HashAlgorithmName alg, RSASignaturePadding padding)
        {
            return rsa.VerifyHash(hash, assinatura, alg, padding);
        }
        protected override byte[] HashData(byte[] dados, int inicio, int tamanho, HashAlgorithmName alg)
        {
            using (var h = (HashAlgorithm)CryptoConfig.CreateFromName(alg.Name)) return h.ComputeHash(dados, inicio, tamanho);
        }
        protected override byte[] HashData(Stream dados, HashAlgorithmName alg)
        {
            using (var h = (HashAlgorithm)CryptoConfig.CreateFromName(alg.Name)) return h.ComputeHash(dados);
        }
        protected override void Dispose(bool disposing) { if (disposing) rsa.Dispose(); base.Dispose(disposing); }
    }
}
