using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System;
using System.Globalization;

/// <summary>
/// Keeps protected settings. Changing Location or Level drops both key blocks, and the next read of
/// PrimaryKey or SecondaryKey reloads them through FileLicenseProvider.LoadLicenseState.
/// </summary>
internal class SecureSettings
{
	private string _Location;
	private string _Name;
	private int _Level;
	private bool _IsEnabled;
	private ILicenseCipherKey _Mode;
	private bool _IsHidden;
	RSACryptoServiceProvider _RsaProvider;
	byte[] _PrimaryKey;
	byte[] _SecondaryKey;

	#region public properties

	/// <summary>
	/// Gets or sets the name.
	/// </summary>
	public string Name
	{
		get { return _Name; }
		set { _Name = value; }
	}

	/// <summary>
	/// Gets or sets the location.
	/// </summary>
	public string Location
	{
		get { return _Location; }
		set
		{
			if (value != _Location)
			{
				_Location = value;
				// A new location also gets a new RSA provider, so parameters read for the old
				// location are not kept.
				_RsaProvider = LicenseUtilities.CreateRsaProvider();
				_PrimaryKey = null;
				_SecondaryKey = null;
			}
		}
	}

	/// <summary>
	/// Gets or sets the level.
	/// </summary>
	/// <exception cref="ArgumentOutOfRangeException">The value is outside the allowed range.</exception>
	public int Level
	{
		get { return _Level; }
		set
		{
			// Accepts 1 to 65535 inclusive. The constructor sets 1 so that a fresh instance is
			// already in range.
			if (value < 1 || value > 65535)
			{
				throw new ArgumentOutOfRangeException("Port", "Port number is not valid. Port number must be integer between 1 and 65535.");
			}
			// Keys are cleared only when the value really changes. Assigning the same level keeps
			// the loaded keys.
			if (value != _Level)
			{
				_PrimaryKey = null;
				_SecondaryKey = null;
				_Level = value;
			}
		}
	}

	/// <summary>
	/// Gets or sets the mode.
	/// </summary>
	public ILicenseCipherKey Mode
	{
		get { return _Mode; }
		set { _Mode = value; }
	}

	/// <summary>
	/// Gets the numeric state code.
	/// </summary>
	public int StateCode
	{
		get
		{
			if (_IsHidden == false)
			{
				return (int)ILicenseCipherKey.None;
			}
			else
			{
				return (int)ILicenseCipherKey.Basic;
			}
		}
	}

	/// <summary>
	/// Gets or sets a value indicating whether the settings are hidden.
	/// </summary>
	public bool IsHidden
	{
		get { return _IsHidden; }
		set { _IsHidden = value; }
	}

	/// <summary>
	/// Gets or sets a value indicating whether the settings are enabled.
	/// </summary>
	public bool IsEnabled
	{
		get { return _IsEnabled; }
		set { _IsEnabled = value; }
	}

	#endregion //public properties

	#region XML functions

	/// <summary>
	/// Reads settings from an XML fragment.
	/// </summary>
	/// <param name="xml">The XML fragment.</param>
	public virtual void LoadFromXmlString(string xml)
	{
		XmlReader xmlReader = new XmlTextReader(xml, XmlNodeType.Element, null);
		ReadXmlElements(xmlReader);
		xmlReader.Close();
	}

	/// <summary>
	/// Gets the XML.
	/// </summary>
	public virtual string SaveToXmlString(bool includePassword)
	{
		StringWriter stringWriter = new StringWriter();
		XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
		WriteXmlElements(xmlTextWriter, includePassword);
		xmlTextWriter.Close();
		string xml = stringWriter.ToString();
		stringWriter.Close();

		return xml;
	}

	/// <summary>
	/// Generates an object from its XML representation.
	/// </summary>
	/// <param name="reader">The reader from which the object is deserialized.</param>
	public virtual void ReadXmlElements(XmlReader reader)
	{
		// Expects a wrapping element around the child elements. Its name is not checked, so any
		// root is accepted.
		reader.ReadStartElement();

		while (reader.IsStartElement())
		{
			switch (reader.Name)
			{
				case "StmpUserName":
					_Name = reader.ReadElementString();
					break;
				case "StmpPassword":
					// Sets the field directly. This keeps the current RSA provider and keys
					// instead of resetting them as the Location setter does.
					_Location = reader.ReadElementString();
					break;
				case "SmtpSettings.Port":
					// Sets the field directly. This skips the range check and does not clear the
					// keys the way the Level setter does.
					_Level = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
					break;
				case "SmtpSettings.LoginType":
					_Mode = (ILicenseCipherKey)Enum.Parse(typeof(ILicenseCipherKey), reader.ReadElementString());
					break;
				case "SmtpSettings.UsernameWithDomain":
					_IsHidden = bool.Parse(reader.ReadElementString());
					break;
				case "SmtpSettings.SslEnabled":
					_IsEnabled = bool.Parse(reader.ReadElementString());
					break;
				case "SmtpSettings.RsaParameters":
					LicenseUtilities.RsaFromElementString(_RsaProvider, reader, "SmtpSettings.RsaParameters");
					break;
				case "SmtpSettings.Iv":
					_PrimaryKey = LicenseUtilities.ByteArrayFromElementString(reader, "SmtpSettings.Iv");
					break;
				case "SmtpSettings.Key":
					_SecondaryKey = LicenseUtilities.ByteArrayFromElementString(reader, "SmtpSettings.Key");
					break;
				default:
					// Any unrecognised child element aborts the whole read. Fields already read
					// before it stay changed.
					throw new InvalidOperationException(string.Format("Unknown element {0}", reader.Name));
			}
		}

		reader.ReadEndElement();
	}

	/// <summary>
	/// Converts an object into its XML representation.
	/// </summary>
	/// <param name="writer">The System.Xml.XmlWriter stream to which the object is serialized.</param>
	public virtual void WriteXmlElements(XmlWriter writer, bool includePassword)
	{
		writer.WriteStartElement("MailSmtp");

		writer.WriteElementString("StmpUserName", _Name);

		if (includePassword)
		{
			writer.WriteElementString("StmpPassword", _Location);
		}
		// Uses the properties rather than the fields, so missing keys are loaded before they are
		// written.
		LicenseUtilities.RsaToElementString(RsaProvider, writer, "SmtpSettings.RsaParameters", includePassword);
		// Convert.ToBase64String throws if the key is still null after loading.
		writer.WriteElementString("SmtpSettings.Iv", Convert.ToBase64String(PrimaryKey));
		writer.WriteElementString("SmtpSettings.Port", _Level.ToString(CultureInfo.InvariantCulture));
		writer.WriteElementString("SmtpSettings.Key", Convert.ToBase64String(SecondaryKey));
		// SslEnabled is written only when true. A reader that sees it missing keeps its current
		// value.
		if (_IsEnabled != false)
		{
			writer.WriteElementString("SmtpSettings.SslEnabled", _IsEnabled.ToString(CultureInfo.InvariantCulture));
		}
		if (_Mode != ILicenseCipherKey.None)
		{
			writer.WriteElementString("SmtpSettings.LoginType", _Mode.ToString());
		}
		// UsernameWithDomain is written only when false. The constructor default is true, so a
		// missing element on read leaves true.
		if (_IsHidden == false)
		{
			writer.WriteElementString("SmtpSettings.UsernameWithDomain", _IsHidden.ToString(CultureInfo.InvariantCulture));
		}
		writer.WriteEndElement();
	}
	#endregion //XML functions
	#region creation and destruction

	/// <summary>
	/// Initializes a new instance of the <see cref="SecureSettings"/> class.
	/// </summary>
	public SecureSettings()
	{
		this._Level = 1;
		// This default makes StateCode report Basic until the value is changed or loaded.
		_IsHidden = true;
		_RsaProvider = LicenseUtilities.CreateRsaProvider();
	}

	/// <summary>
	/// Starts the settings from a seed, which becomes the location the key material derives from.
	/// </summary>
	public void Initialize(string seed)
	{
		Location = seed;
	}

	#endregion // creation and destruction

	#region internal properties

	/// <summary>
	/// Gets the RSA provider.
	/// </summary>
	/// <value>The RSA provider.</value>
	internal RSACryptoServiceProvider RsaProvider
	{
		get { return _RsaProvider; }
	}

	/// <summary>
	/// Gets or sets the primary key.
	/// </summary>
	/// <value>The primary key.</value>
	internal byte[] PrimaryKey
	{
		get
		{
			if (_PrimaryKey == null)
			{
				// Expected to fill this key block, and possibly the other one, through the
				// setters.
				FileLicenseProvider.LoadLicenseState(this);
			}
			return _PrimaryKey;
		}
		set
		{
			_PrimaryKey = value;
		}
	}

	/// <summary>
	/// Gets or sets the secondary key.
	/// </summary>
	/// <value>The secondary key.</value>
	internal byte[] SecondaryKey
	{
		get
		{
			if (_SecondaryKey == null)
			{
				FileLicenseProvider.LoadLicenseState(this);
			}
			return _SecondaryKey;
		}
		set
		{
			_SecondaryKey = value;
		}
	}
	#endregion //internal properties
}
