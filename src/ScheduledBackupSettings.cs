/*
 * Holds the settings for one scheduled backup and converts them to and from XML. ReadFields and
 * WriteFields do the element-by-element work, and LoadFromXml and ToXml wrap them with a text
 * reader or writer. The key and IV byte arrays are filled lazily by
 * LicenseFileManager.ComputeLicenseChecksums whenever they are read while null. Changing the
 * password or the retention days clears them, so the next read recomputes them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

#nullable disable

internal class ScheduledBackupSettings
{
  private string label;
  private string encryptedPassword;
  private int retentionDays;
  private bool enabled;
  private BackupFrequency frequency;
  private bool isModeSet;
  private RSACryptoServiceProvider rsaProvider;
  private byte[] encryptionKey;
  private byte[] encryptionIv;

  public string Label
  {
    get { return this.label; }
    set { this.label = value; }
  }

  public string EncryptedPassword
  {
    get { return this.encryptedPassword; }
    set
    {
      // Assigning the same value returns early, which keeps the current provider, key and IV.
      if (value == this.encryptedPassword)
        return;
      this.encryptedPassword = value;
      // A new value gets a fresh provider from CryptoHelper.xam and clears the key and IV, so the
      // getters below recompute them.
      this.rsaProvider = CryptoHelper.xam();
      this.encryptionKey = null;
      this.encryptionIv = null;
    }
  }

  public int RetentionDays
  {
    get { return this.retentionDays; }
    set
    {
      // The bounds come from StateMixer.ywt(7) and StateMixer.ywt(8), both inclusive; an
      // out-of-range value throws before any field changes.
      if (value < StateMixer.ywt(7) || value > StateMixer.ywt(8))
        throw new ArgumentOutOfRangeException(StringTable.ywn(29238), StringTable.ywn(29226));
      if (value == this.retentionDays)
        return;
      this.encryptionKey = null;
      this.encryptionIv = null;
      this.retentionDays = value;
    }
  }

  public BackupFrequency Frequency
  {
    get { return this.frequency; }
    set { this.frequency = value; }
  }

  public bool Enabled
  {
    get { return this.enabled; }
    set { this.enabled = value; }
  }

  public bool IsModeSet
  {
    get { return this.isModeSet; }
    set { this.isModeSet = value; }
  }

  public int StateCode
  {
    // Derived only from isModeSet: StateMixer.ywt(10) when true, otherwise StateMixer.ywt(9).
    get { return this.isModeSet ? StateMixer.ywt(10) : StateMixer.ywt(9); }
  }

  internal RSACryptoServiceProvider RsaProvider
  {
    get { return this.rsaProvider; }
  }

  internal byte[] EncryptionKey
  {
    get
    {
      // A null key means "not yet computed"; ComputeLicenseChecksums receives this instance and
      // sets the key, and EncryptionIv follows the same pattern.
      if (this.encryptionKey == null)
        LicenseFileManager.ComputeLicenseChecksums(this);
      return this.encryptionKey;
    }
    set { this.encryptionKey = value; }
  }

  internal byte[] EncryptionIv
  {
    get
    {
      if (this.encryptionIv == null)
        LicenseFileManager.ComputeLicenseChecksums(this);
      return this.encryptionIv;
    }
    set { this.encryptionIv = value; }
  }

  public virtual void LoadFromXml(string xmlDocument)
  {
    // The string is parsed as XML content rather than opened as a file, with the node type taken
    // from StateMixer.ywt(2).
    XmlTextReader reader = new XmlTextReader(xmlDocument, (XmlNodeType) StateMixer.ywt(2), null);
    // With a null resolver, no external entities or DTDs are fetched while reading.
    reader.XmlResolver = null;
    this.ReadFields(reader);
    reader.Close();
  }

  public virtual string ToXml(bool includePassword)
  {
    StringWriter output = new StringWriter();
    XmlTextWriter writer = new XmlTextWriter(output);
    this.WriteFields(writer, includePassword);
    writer.Close();
    string xml = output.ToString();
    output.Close();
    return xml;
  }

  public virtual void ReadFields(XmlReader reader)
  {
    // Consumes the wrapper element, then reads child elements in any order; fields whose elements
    // are absent keep their current values. Values go straight into the backing fields, so the
    // setters' range check and cache clearing do not run here.
    reader.ReadStartElement();
    while (reader.IsStartElement())
    {
      string name = reader.Name;
      if (name == StringTable.ywn(29251))
        this.label = reader.ReadElementString();
      else if (name == StringTable.ywn(29343))
        this.encryptedPassword = reader.ReadElementString();
      else if (name == StringTable.ywn(29303))
        CryptoHelper.xaf(this.rsaProvider, reader, StringTable.ywn(29303));
      else if (name == StringTable.ywn(29327))
        this.encryptionKey = CryptoHelper.xac(reader, StringTable.ywn(29327));
      else if (name == StringTable.ywn(29375))
        this.encryptionIv = CryptoHelper.xac(reader, StringTable.ywn(29375));
      else if (name == StringTable.ywn(29291))
        this.retentionDays = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
      else if (name == StringTable.ywn(29356))
        this.enabled = bool.Parse(reader.ReadElementString());
      else if (name == StringTable.ywn(29400))
        this.frequency = (BackupFrequency) Enum.Parse(typeof (BackupFrequency), reader.ReadElementString());
      else if (name == StringTable.ywn(29389))
        this.isModeSet = bool.Parse(reader.ReadElementString());
      else
      {
        // Any unrecognised element name stops loading with an InvalidOperationException that
        // includes that name.
        string format = StringTable.ywn(29439);
        throw new InvalidOperationException(string.Format(format, reader.Name));
      }
    }
    reader.ReadEndElement();
  }

  public virtual void WriteFields(XmlWriter writer, bool includePassword)
  {
    writer.WriteStartElement(StringTable.ywn(29484));
    writer.WriteElementString(StringTable.ywn(29521), this.Label);
    // Without includePassword, the password element is omitted; includePassword is also passed on
    // to CryptoHelper.xae.
    if (includePassword)
    {
      writer.WriteElementString(StringTable.ywn(29509), this.EncryptedPassword);
    }
    CryptoHelper.xae(this.RsaProvider, writer, StringTable.ywn(29551), includePassword);
    // Reading the EncryptionKey and EncryptionIv properties here can trigger
    // ComputeLicenseChecksums if they are still null.
    writer.WriteElementString(StringTable.ywn(29574), Convert.ToBase64String(this.EncryptionKey));
    writer.WriteElementString(StringTable.ywn(29660), Convert.ToBase64String(this.EncryptionIv));
    // Invariant culture matches the int.Parse call in ReadFields, so the value round-trips.
    writer.WriteElementString(StringTable.ywn(29595), this.RetentionDays.ToString(CultureInfo.InvariantCulture));
    // Enabled is written only when true, Frequency only when non-default, and IsModeSet only when
    // false; ReadFields leaves the field unchanged when an element is absent.
    if (this.Enabled)
    {
      writer.WriteElementString(StringTable.ywn(29645), this.Enabled.ToString(CultureInfo.InvariantCulture));
    }
    if (this.Frequency != default (BackupFrequency))
    {
      writer.WriteElementString(StringTable.ywn(29682), this.Frequency.ToString());
    }
    if (!this.IsModeSet)
    {
      writer.WriteElementString(StringTable.ywn(29671), this.IsModeSet.ToString(CultureInfo.InvariantCulture));
    }
    writer.WriteEndElement();
  }

  public ScheduledBackupSettings()
  {
    // Retention starts at the setter's lower bound.
    this.retentionDays = StateMixer.ywt(7);
    this.isModeSet = StateMixer.ywt(2) != 0;
    this.rsaProvider = CryptoHelper.xam();
  }
}
