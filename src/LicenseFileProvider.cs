/*
 * Finds, checks, stores and deletes product license keys kept as one-line text files, and hooks
 * into the .NET component licensing model as a LicenseProvider. Key text comes from a file read by
 * ReadLicenseFile or from a key saved in the license context, and goes to ParseLicense, which
 * gives a ProductLicense or null. The Find methods write a key back to disk with SaveLicense only
 * after it resolves. The key, vector and config fields are static and shared by every instance, so
 * ResetSettings changes how all instances decrypt, and the ResetAnd methods depend on loading
 * settings before resolving. File errors are traced instead of thrown only when
 * LicenseFileHelper.IsLogging is set.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

internal partial class LicenseFileProvider : LicenseProvider
{
  private readonly ILogger logger;

  public LicenseFileProvider(ILoggerFactory loggerFactory)
  {
    logger = loggerFactory.CreateLogger(StringDecoder.GetString(29701));
  }

  private const string ALLOWEDCHARS = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

  /// <summary>
  /// Static DES key and IV shared by every instance; EncryptToString, DecryptToBytes and
  /// DecryptSettings read them, so they must be assigned before any of those run.
  /// </summary>
  private static byte[] key;
  private static byte[] vector;
  /// <summary>
  /// Process-wide settings; ResetSettings and CurrentSettings replace them, and LogLicenseError
  /// reads their Title, falling back to a default name while this is null.
  /// </summary>
  private static EmailReportSettings config;

  /// <summary>Loads new global settings used for license encrypting</summary>
  /// <param name="settingsXml">Settings to load</param>
  public static void ResetSettings(string settingsXml)
  {
    // config is assigned only after LoadFromXml returns, so if loading throws, the previous
    // settings stay in place.
    EmailReportSettings settings = new EmailReportSettings();
    settings.LoadFromXml(settingsXml);
    config = settings;
  }

  /// <summary>Current <see cref="LicenseFileProvider"/> settings</summary>
  public static EmailReportSettings CurrentSettings
  {
    get
    {
      return config;
    }

    set
    {
      config = value;
    }
  }

  public virtual string EncryptText(EmailReportSettings settings, string text, int length)
  {
    if (settings == null)
    {
      throw new ArgumentNullException(StringDecoder.GetString(29930));
    }

    if (settings.PassPhrase == null)
    {
      throw new InvalidOperationException(StringDecoder.GetString(29919));
    }

    // Null text is encrypted as if it were empty.
    if (text == null)
    {
      text = "";
    }

    // The key comes from the pass phrase and Frequency, so the same settings always give the same
    // key; the text is encrypted as UTF-8 bytes.
    byte[] keyBytes = DeriveKey(settings.PassPhrase, settings.Frequency);
    byte[] textBytes = Encoding.UTF8.GetBytes(text);
    return EncryptBytes(settings, keyBytes, textBytes, length);
  }

  public virtual string LoadLicense(string licenseKey)
  {
    string result = null;
    // Parses in design-time mode with the flag set; the result is the string ParseLicense writes
    // back through the ref argument, not a license object, and stays null if nothing is written.
    ParseLicense(licenseKey, LicenseUsageMode.Designtime, true, ref result);
    return result;
  }

  public virtual void StoreLicense(Type type, ProductLicense license)
  {
    if (license == null)
    {
      throw new ArgumentNullException(StringDecoder.GetString(29859));
    }

    // The path depends on the current LicenseManager context and the type, matching the file that
    // GetLicense(context, type) reads for that type.
    string licensePath = GetPathFromContext(LicenseManager.CurrentContext, type);
    SaveLicense(licensePath, license.LicenseKey);
  }

  public virtual ProductLicense FindLicense(Type type, string licenseKey)
  {
    // Only a key that resolves is written to disk; an invalid key returns null and leaves any
    // existing file untouched.
    ProductLicense license = ResolveLicense(licenseKey);
    if (license != null)
    {
      StoreLicense(type, license);
    }

    return license;
  }

  public virtual void StoreLicenseFile(string fileName, ProductLicense license)
  {
    if (license == null)
    {
      throw new ArgumentNullException(StringDecoder.GetString(29867));
    }

    // Unlike StoreLicense, the folder is looked up with no type and the caller chooses the file
    // name.
    string licenseFolder = GetLicenseFolder(LicenseManager.CurrentContext, null);
    string licensePath = Path.Combine(licenseFolder, fileName);
    SaveLicense(licensePath, license.LicenseKey);
  }

  public virtual ProductLicense FindLicenseFile(string fileName, string licenseKey)
  {
    ProductLicense license = ResolveLicense(licenseKey);
    if (license != null)
    {
      StoreLicenseFile(fileName, license);
    }

    return license;
  }

  public virtual void DeleteLicense(Type type)
  {
    string licensePath = GetPathFromContext(LicenseManager.CurrentContext, type);
    // Uses the same per-type path as StoreLicense, so this removes the file that StoreLicense
    // wrote.
    LicenseFileHelper.DeleteFile(licensePath);
  }

  public virtual void DeleteLicenseFile(string fileName)
  {
    string licenseFolder = GetLicenseFolder(LicenseManager.CurrentContext, null);
    string licensePath = Path.Combine(licenseFolder, fileName);
    LicenseFileHelper.DeleteFile(licensePath);
  }

  /// <summary>Gets license by text string.</summary>
  /// <param name="licenseKey">Text license key to parse.</param>
  /// <returns>Resulting license info or null if license is not correct.</returns>
  public ProductLicense ResolveLicense(string licenseKey)
  {
    string result = null;
    // Uses the usage mode of the current LicenseManager context and passes false; the ref string
    // output is thrown away.
    return ParseLicense(licenseKey, LicenseManager.CurrentContext.UsageMode, false, ref result);
  }

  /// <summary>Loads desired settings and then gets license</summary>
  /// <param name="settingsXml">Settings used to decrypt license</param>
  /// <param name="licenseKey">Text license key to parse</param>
  /// <returns>Resulting license info or null if license is not correct</returns>
  public ProductLicense ResetAndResolveLicense(string settingsXml, string licenseKey)
  {
    // Settings must be replaced first because ResolveLicense decrypts with the static settings;
    // the change stays in effect for later calls.
    ResetSettings(settingsXml);
    return ResolveLicense(licenseKey);
  }

  public virtual ProductLicense GetLicense(string fileName)
  {
    string licenseFolder = GetLicenseFolder(LicenseManager.CurrentContext, null);
    string licensePath = Path.Combine(licenseFolder, fileName);
    // ReadLicenseFile returns null for a missing file, so ResolveLicense then receives a null key.
    string licenseKey = ReadLicenseFile(licensePath);
    return ResolveLicense(licenseKey);
  }

  public ProductLicense ResetAndGetLicense(string settingsXml, string fileName)
  {
    ResetSettings(settingsXml);
    return GetLicense(fileName);
  }

  /// <param name="context">License context</param>
  /// <param name="type">Type of object for which return license</param>
  /// <returns>Resulting license info or exception if license is not correct</returns>
  /// <exception cref="LicenseException"/>
  public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
  {
    ProductLicense result = null;
    // At runtime the key saved in the context is tried first, and any exception there is swallowed
    // so the file on disk is still tried.
    if (context.UsageMode == LicenseUsageMode.Runtime)
    {
      try
      {
        string text = context.GetSavedLicenseKey(type, null);
        result = ParseLicense(text, context, type);
      }
      catch
      {
      }
    }

    // Reached at design time, or when the saved key is missing, throws or does not parse.
    if (result == null)
    {
      string text2 = ReadLicenseFile(GetPathFromContext(context, type));
      result = ParseLicense(text2, context, type);
    }

    // With allowExceptions false, a failed lookup returns null instead of throwing.
    if (result == null && allowExceptions)
    {
      throw new LicenseException(type, instance, StringDecoder.GetString(29843));
    }

    return result;
  }

  /// <summary>Obtains current license for given assembly</summary>
  /// <param name="context">License context instance</param>
  /// <param name="assembly">Assembly to obtain license for</param>
  /// <param name="type">Type of object license info will be obtained for, should be the object within the assembly</param>
  /// <returns>Resulting license info or null if license is not correct</returns>
  [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
  public virtual ProductLicense GetLicense(LicenseContext context, Assembly assembly, Type type)
  {
    // A null assembly gives null without looking up any saved key.
    if (assembly == null)
    {
      return null;
    }

    string licenseText = LicenseFileHelper.GetSavedLicenseKey(assembly, type);
    return ParseLicense(licenseText, context, type);
  }

  /// <summary>
  /// DES-encrypts with the static key and vector, then turns the cipher bytes into text using the
  /// given encoding kind; DecryptToBytes undoes this for the same key, vector and pattern.
  /// </summary>
  protected internal virtual string EncryptToString(byte[] input, EncodingKind pattern)
  {
    byte[] bytes = null;
    DES desCsp = DES.Create();
    desCsp.Key = key;
    desCsp.IV = vector;
    bytes = desCsp.CreateEncryptor().TransformFinalBlock(input, 0, input.Length);
    return LicenseFileHelper.ToEncodedString(bytes, pattern);
  }

  protected internal virtual byte[] DecryptToBytes(string input, EncodingKind pattern)
  {
    // The text is decoded before decryption; a wrong key or damaged text can make
    // TransformFinalBlock throw.
    byte[] bytes = LicenseFileHelper.FromEncodedString(input, pattern);
    DES desCsp = DES.Create();
    desCsp.Key = key;
    desCsp.IV = vector;
    return desCsp.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length);
  }

  /// <summary>
  /// A key of one particular length is copied into the start of a new zero-filled array sized by
  /// GetArrayLength; a key of any other length comes back as the same array, not a copy.
  /// </summary>
  private static byte[] ExpandKey(byte[] keyBytes)
  {
    if (keyBytes.Length == ConstantDecoder.GetInt32(7))
    {
      byte[] result = new byte[LicenseFileHelper.GetArrayLength(ConstantDecoder.GetInt32(16))];
      Array.Copy(keyBytes, 0, result, 0, keyBytes.Length);
      return result;
    }

    return keyBytes;
  }

  internal static void DecryptSettings(EmailReportSettings settings)
  {
    // The derived key material is stored, encoded with RsaProvider, as PublicKey.
    byte[] keyBytes = ExpandKey(DeriveKey(settings.PassPhrase, settings.Frequency));
    settings.PublicKey = LicenseFileHelper.EncodeBytes(settings.RsaProvider, keyBytes);
    // The IV is the start of the key material copied into a fresh zero-filled array.
    byte[] ivBytes = new byte[LicenseFileHelper.GetArrayLength(ConstantDecoder.GetInt32(16))];
    Array.Copy(keyBytes, 0, ivBytes, 0, ConstantDecoder.GetInt32(7));
    DES desCsp = DES.Create();
    desCsp.Key = key;
    desCsp.IV = ivBytes;
    // The key material is encrypted with the static key and this IV; the static key must already
    // be set.
    byte[] encryptedKey = desCsp.CreateEncryptor().TransformFinalBlock(keyBytes, 0, keyBytes.Length);
    byte[] privateBytes = new byte[LicenseFileHelper.GetArrayLength(settings.Frequency)];
    // Keeps the first Frequency bytes of the cipher text as private key material; a Frequency
    // larger than the cipher text makes Array.Copy throw.
    Array.Copy(encryptedKey, 0, privateBytes, 0, settings.Frequency);
    privateBytes = ExpandKey(privateBytes);
    settings.PrivateKey = LicenseFileHelper.EncodeBytes(settings.RsaProvider, privateBytes);
  }

  /// <summary>
  /// Reads license file.
  /// </summary>
  /// <param name="licensePath">License path.</param>
  /// <returns>First line of the license file or null if it cannot be read</returns>
  protected virtual string ReadLicenseFile(string licensePath)
  {
    try
    {
      // A missing file gives null with no error; only the first line is returned and the rest of
      // the file is ignored.
      if (File.Exists(licensePath))
      {
        Stream stream = new FileStream(licensePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        StreamReader streamReader = new StreamReader(stream);
        string text = streamReader.ReadLine();
        streamReader.Close();
        return text;
      }
    }
    catch (Exception ex)
    {
      // With logging off, the exception is rethrown unchanged; with it on, the error is traced and
      // null is returned.
      if (!LicenseFileHelper.IsLogging)
      {
        throw;
      }

      string format = LicenseMessages.ReadErrorFormat;
      string message = string.Format(format, ex.Message, licensePath);
      LogLicenseError(LicenseMessages.ReadErrorTitle, message);
    }

    return null;
  }

  protected virtual void SaveLicense(string licensePath, string licenseKey)
  {
    try
    {
      // Missing folders are created before the file is opened.
      string directoryName = Path.GetDirectoryName(licensePath);
      if (!Directory.Exists(directoryName))
      {
        Directory.CreateDirectory(directoryName);
      }

      // FileMode.Create replaces any existing file; the key is written as one line, which is what
      // ReadLicenseFile reads back.
      Stream stream = new FileStream(licensePath, FileMode.Create, FileAccess.Write, FileShare.None);
      StreamWriter streamWriter = new StreamWriter(stream);
      streamWriter.WriteLine(licenseKey);
      streamWriter.Close();
    }
    catch (Exception ex)
    {
      if (!LicenseFileHelper.IsLogging)
      {
        throw;
      }

      string format = LicenseMessages.WriteErrorFormat;
      string message = string.Format(format, ex.Message, licensePath);
      LogLicenseError(LicenseMessages.WriteErrorTitle, message);
    }
  }

  protected virtual string GetLicenseFolder(LicenseContext context, Type type)
  {
    return LicenseFileHelper.GetLicenseDirectory(context, type);
  }

  protected virtual string GetPathFromContext(LicenseContext context, Type type)
  {
    string licensePath = GetLicenseFolder(context, type);
    // Combines the folder with the type's full name through a format string; type must not be null
    // because FullName is read.
    return string.Format(StringDecoder.GetString(30088), licensePath, type.FullName);
  }

  protected virtual void LogLicenseError(string format, string message)
  {
    // format is a title pattern filled with the configured product title, or with the default name
    // when no settings are loaded; message goes to the trace as is.
    string patternName = config != null ? config.Title : LicenseMessages.DefaultProductName;
    LicenseFileHelper.TraceLine(string.Format(format, patternName), message);
  }
}
