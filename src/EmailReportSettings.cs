/*
 * Holds the settings for an e-mail report, namely a title, pass phrase, frequency, flags and
 * period, along with an RSA provider and two cached key byte arrays. The key arrays are filled
 * lazily: when a key getter finds its field null, it calls
 * LicenseFileProvider.DecryptSettings(this) and then returns whatever the field holds. Changing
 * the pass phrase or the frequency clears both cached keys. LoadFromXml and ToXml wrap ReadContent
 * and WriteContent, and writing reads the key properties, so serialising can trigger
 * DecryptSettings.
 */
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography;

#pragma warning disable 1591

internal class EmailReportSettings
{
    
    private string title;
    
    private string passPhrase;
    
    private int frequency;
    
    private bool enabled;
    
    private EncodingKind period;
    
    private bool isCompact;
    
    /// <summary>
    /// Created in the constructor and replaced whenever PassPhrase changes; ReadContent loads into
    /// this existing instance rather than creating a new one.
    /// </summary>
    private System.Security.Cryptography.RSACryptoServiceProvider rsaProvider;
    
    /// <summary>
    /// Null means the key is not cached yet, and the PublicKey getter responds by calling
    /// DecryptSettings.
    /// </summary>
    private byte[] publicKey;
    
    private byte[] privateKey;
    
    public string Title
    {
        get
        {
            return this.title;
        }
        set
        {
            this.title = value;
        }
    }
    
    public string PassPhrase
    {
        get
        {
            return this.passPhrase;
        }
        set
        {
            // Acts only on a real change, so assigning the same pass phrase keeps the current
            // provider and cached keys.
            if ((this.passPhrase != value))
            {
                this.passPhrase = value;
                this.publicKey = null;
                // Gets a fresh provider and clears both keys, so the next PublicKey or PrivateKey
                // read goes through DecryptSettings again.
                this.rsaProvider = LicenseFileHelper.xam();
                this.privateKey = null;
            }
        }
    }

    public int Frequency
    {
        get
        {
            return this.frequency;
        }
        set
        {
            // Both bounds come from ConstantDecoder; the constructor starts frequency at the lower
            // bound, so a new instance already holds an accepted value.
            if (((value < ConstantDecoder.ywt(7)) 
                        || (value > ConstantDecoder.ywt(8))))
            {
                throw new System.ArgumentOutOfRangeException(StringDecoder.ywn(29240), StringDecoder.ywn(29228));
            }
            // Unlike PassPhrase, a frequency change clears the cached keys but keeps the RSA
            // provider.
            if ((this.frequency != value))
            {
                this.frequency = value;
                this.privateKey = null;
                this.publicKey = null;
            }
        }
    }
    
    public EncodingKind Period
    {
        get
        {
            return this.period;
        }
        set
        {
            this.period = value;
        }
    }
    
    public bool Enabled
    {
        get
        {
            return this.enabled;
        }
        set
        {
            this.enabled = value;
        }
    }

    public bool IsCompact
    {
        get
        {
            return this.isCompact;
        }
        set
        {
            this.isCompact = value;
        }
    }
    
    public int FormatCode
    {
        get
        {
            // Maps the compact flag to one of two ConstantDecoder values.
            if ((this.isCompact == false))
            {
                return ConstantDecoder.ywt(9);
            }
            else
            {
                return ConstantDecoder.ywt(10);
            }
        }
    }

    internal System.Security.Cryptography.RSACryptoServiceProvider RsaProvider
    {
        get
        {
            return this.rsaProvider;
        }
    }
    
    internal byte[] PublicKey
    {
        get
        {
            // Lazy fill: DecryptSettings is asked to populate the field, and the getter then
            // returns the field, which may still be null.
            if ((this.publicKey == null))
            {
                LicenseFileProvider.DecryptSettings(this);
            }
            return this.publicKey;
        }
        set
        {
            this.publicKey = value;
        }
    }
    
    internal byte[] PrivateKey
    {
        get
        {
            if ((this.privateKey == null))
            {
                LicenseFileProvider.DecryptSettings(this);
            }
            return this.privateKey;
        }
        set
        {
            this.privateKey = value;
        }
    }
    
    public virtual void LoadFromXml(string xml)
    {
        // Treats the string as a whole XML document; with DTDs prohibited, input containing a
        // DOCTYPE makes the reader throw.
        XmlTextReader xr = new XmlTextReader(xml, XmlNodeType.Document, null);
        xr.DtdProcessing = DtdProcessing.Prohibit;
        this.ReadContent(xr);
        xr.Close();
    }
    
    public virtual string ToXml(bool includeSecrets)
    {
        StringWriter sw = new StringWriter();
        XmlTextWriter w = new XmlTextWriter(sw);
        this.WriteContent(w, includeSecrets);
        string s = sw.ToString();
        sw.Close();
        w.Close();
        return s;
    }
    
    public virtual void ReadContent(System.Xml.XmlReader reader)
    {
        // Consumes the wrapper start element whatever its name; the loop then reads child elements
        // in any order.
        reader.ReadStartElement();
        // Next elements are optional
        while ((reader.IsStartElement() == true))
        {
            string elemName = reader.Name;
            if ((elemName != null))
            {
                // Each recognised element is read and the loop continues, so elements may come in
                // any order and a repeated element overwrites the earlier value.
                if ((elemName == StringDecoder.ywn(29420)))
                {
                    this.title = reader.ReadElementString();
                    continue;
                }
                if ((elemName == StringDecoder.ywn(29369)))
                {
                    // Assigns the field directly, bypassing the setter, so the provider and cached
                    // keys are not reset.
                    this.passPhrase = reader.ReadElementString();
                    continue;
                }
                if ((elemName == StringDecoder.ywn(29400)))
                {
                    // Loads the element into the current provider instance through
                    // LicenseFileHelper.xaf.
                    LicenseFileHelper.xaf(this.rsaProvider, reader, StringDecoder.ywn(29400));
                    continue;
                }
                if ((elemName == StringDecoder.ywn(29326)))
                {
                    this.publicKey = LicenseFileHelper.xac(reader, StringDecoder.ywn(29326));
                    continue;
                }
                if ((elemName == StringDecoder.ywn(29528)))
                {
                    this.privateKey = LicenseFileHelper.xac(reader, StringDecoder.ywn(29528));
                    continue;
                }
                if ((elemName == StringDecoder.ywn(29365)))
                {
                    // Invariant culture keeps the digits independent of the machine locale; the
                    // field is set directly, so the Frequency setter is not involved.
                    this.frequency = int.Parse(reader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture);
                    continue;
                }
                if ((elemName == StringDecoder.ywn(29494)))
                {
                    // bool.Parse accepts "True" or "False" in any letter case and throws
                    // FormatException for anything else.
                    this.enabled = bool.Parse(reader.ReadElementString());
                    continue;
                }
                if ((elemName == StringDecoder.ywn(29474)))
                {
                    // Enum.Parse here is case-sensitive and accepts either a member name or a
                    // numeric string.
                    this.period = ((EncodingKind)(System.Enum.Parse(typeof(EncodingKind), reader.ReadElementString())));
                    continue;
                }
                if ((elemName == StringDecoder.ywn(29649)))
                {
                    this.isCompact = bool.Parse(reader.ReadElementString());
                    continue;
                }
            }
            // Any element not matched above ends reading with an InvalidOperationException that
            // includes the element's name.
            string msg = StringDecoder.ywn(29639);
            throw new System.InvalidOperationException(string.Format(msg, reader.Name));
        }
        reader.ReadEndElement();
    }

    public virtual void WriteContent(System.Xml.XmlWriter writer, bool includeSecrets)
    {
        writer.WriteStartElement(StringDecoder.ywn(29604));
        writer.WriteElementString(StringDecoder.ywn(29593), Title);
        // The pass phrase is written only when secrets are requested; the same flag is passed on
        // to LicenseFileHelper.xae for the provider.
        if ((includeSecrets == true))
        {
            writer.WriteElementString(StringDecoder.ywn(29581), PassPhrase);
        }
        
        LicenseFileHelper.xae(RsaProvider, writer, StringDecoder.ywn(29821), includeSecrets);
        
        writer.WriteElementString(StringDecoder.ywn(29793), Frequency.ToString(System.Globalization.CultureInfo.InvariantCulture));
        
        // Reading the property rather than the field means a null key triggers DecryptSettings
        // first; Convert.ToBase64String throws if the key is still null.
        writer.WriteElementString(StringDecoder.ywn(29764), System.Convert.ToBase64String(PublicKey));
        
        writer.WriteElementString(StringDecoder.ywn(29781), System.Convert.ToBase64String(PrivateKey));
        
        // Written only when true; a reader that finds the element absent keeps the default false.
        if ((this.enabled != default(bool)))
        {            
            writer.WriteElementString(StringDecoder.ywn(29748), Enabled.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        
        // Skipped for the enum's default value, which ReadContent likewise leaves in place when
        // the element is absent.
        if ((this.period != default(EncodingKind)))
        {
            writer.WriteElementString(StringDecoder.ywn(29728), Period.ToString());
        }
        // Written only when the flag is false; when it is absent, a freshly constructed reader
        // keeps the constructor's ConstantDecoder-derived default.
        if ((this.isCompact == false))
        {
            writer.WriteElementString(StringDecoder.ywn(29719), IsCompact.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        
        writer.WriteEndElement();
    }

    public EmailReportSettings()
    {
        frequency = ConstantDecoder.ywt(7);
        isCompact = ConstantDecoder.ywt(2) != 0;
        // Created up front so that ReadContent and WriteContent always have a provider to load
        // into or write from.
        rsaProvider = LicenseFileHelper.xam();
    }
}
