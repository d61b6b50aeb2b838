// Stand-in for the cloud service's seal maker: GM/T 0031 seals for an account's certificate.
namespace SignServer
{
    public partial class Server
    {
        /// <summary>A new seal of the type (1 stamp, 2 handwritten from the image) for the account, or null.</summary>
        Seal MakeSeal(Account acc, int type, byte[] image)
        {
            return null;
        }
    }
}
