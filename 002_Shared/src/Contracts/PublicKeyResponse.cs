/*
 * Carries a PEM public key with its key id and creation time.
 */
namespace Shared.Contracts
{
    public class PublicKeyResponse
    {
        public string KeyId { get; set; }= null!;
        public string PublicPem { get; set; }= null!;
        public DateTime CreatedAtUtc { get; set; }


    }
}
