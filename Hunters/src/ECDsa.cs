// Stand-in for System.Security.Cryptography.ECDsa, whose Create() Mono does not implement: only what Trust calls,
// verifying IEEE P1363 (r||s) signatures against a PEM SubjectPublicKeyInfo key with BouncyCastle.
using System.Security.Cryptography;using Org.BouncyCastle.Crypto;using Org.BouncyCastle.OpenSsl;using Org.BouncyCastle.Security;
namespace Hunters;
sealed class ECDsa:IDisposable
{
	AsymmetricKeyParameter? key;
	public static ECDsa Create()=>new();
	/// <summary>
	/// Replaces the key in this instance, as Trust does for the recovery key.
	/// </summary>
	public void ImportFromPem(string pem){using var reader=new StringReader(pem);key=(AsymmetricKeyParameter)new PemReader(reader).ReadObject();}
	public bool VerifyData(byte[] data,byte[] signature,HashAlgorithmName hash){var signer=SignerUtilities.GetSigner(hash.Name+"withPLAIN-ECDSA");signer.Init(false,key);signer.BlockUpdate(data,0,data.Length);return signer.VerifySignature(signature);}
	public void Dispose(){}
}
