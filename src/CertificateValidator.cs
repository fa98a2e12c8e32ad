/*
 * Pins server certificates by public key. Awake turns the serialized certificate assets into a
 * static array. ValidateServerCertificate, which needs Awake to have run first, returns true only
 * when the presented certificate's public key bytes equal those of one entry; it never reads the
 * chain or the policy errors.
 */
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using UnityEngine;

public class CertificateValidator : MonoBehaviour
{
	[SerializeField] private TextAsset[] _allowedServerCertificates;

	private static X509Certificate[] _serverCertificates;

	private void Awake()
	{
		_serverCertificates = _allowedServerCertificates.Select(
			a => new X509Certificate(a.bytes)).ToArray();
	}

	public static bool ValidateServerCertificate(
		object sender,
		X509Certificate certificate,
		X509Chain chain,
		SslPolicyErrors sslPolicyErrors)
	{
		// Ignore cert mismatch as we skip it already, when performing cert pinning
		if (_serverCertificates.Any(c => c.GetPublicKey().SequenceEqual(certificate.GetPublicKey())))
		{
			return true;
		}

		return false;
	}
}
