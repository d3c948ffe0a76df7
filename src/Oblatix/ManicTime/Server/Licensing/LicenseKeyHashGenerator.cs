/*
 * Hashes a license key as the Base64 of the MD5 digest of its UTF-8 bytes, using one shared
 * algorithm instance.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
	private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

	public static string GenerateHash(string licenseKey)
	{
		return Convert.ToBase64String(HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)));
	}
}
