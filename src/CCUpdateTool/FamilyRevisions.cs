/*
 * Reads and rewrites the XML packets of content packages to track family revisions and the per-row
 * values of a hidden family-table column, and also holds native interop helpers. The package
 * methods that read packets directly use Objects[0].ObjectTypes[0] and find packets by aspect name
 * plus one schema namespace. The bool methods mostly report failure as false, while the revision
 * getters throw a plain Exception. BackupColumnValues fills StringDictionary backups keyed by
 * RowId. ApplyMrBackupChanges later checks two such backups against the payload from GetFamilyXml
 * and publishes it as NewFamilyXML through DeltaPublisher.UpdatePacket, as ResetFamilyColumnValue
 * also does. The handle helpers keep a GCHandle as a 64-bit value in the first eight bytes of a
 * native slot: Alloc stores an empty handle, Set attaches an object, Get or Read returns it, and
 * Free releases it and zeroes the slot.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Xml;
using System.Text;
using CCServerProxies;
using CCServerProxies.Content;
using std;
using Connectivity.Library.Common.ContentCenter.Objects;

unsafe internal partial class Module1
{
	/// <summary>
	/// Adds or replaces the ClientRevision aspect of the package with the
	/// specified family revision and, if given, the source family revision.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool SetClientRevision(C4UpdateTool* p, ContentPackage.Package package, string familyRevision, string sourceFamilyRevision)
	{
		// A null package or an empty familyRevision returns false without touching the package.
		// The package must have at least one object with one object type, because index 0 is read
		// directly.
		if ((null != package) && !string.IsNullOrEmpty(familyRevision))
		{
			ContentPackage.PackageObjectType objType = package.Objects[0].ObjectTypes[0];
			if (null == objType)
				return false;

			// Remove the ClientRevision Aspect, if existing from the package
			// to ensure not to have another.
			if (null != objType.GetPacket("ClientRevision", "http://www.autodesk.com/msd/plm/schema/library", null))
			{
				// Removing the old packet first means the packet added below replaces any earlier
				// ClientRevision packet rather than sitting beside it.
				objType.RemoveAspect("ClientRevision", "http://www.autodesk.com/msd/plm/schema/library", null);
			}

			// Now add a new packet.
			XmlDocument doc = new XmlDocument();

			XmlElement revisionElem = doc.CreateElement("ClientRevision");
			if (null == revisionElem)
				return false;

			// The root is a single ClientRevision element, e.g. ClientFamilyRevision="7"
			// SourceFamilyRevision="5". The source attribute is left out when sourceFamilyRevision
			// is null or empty, and IsFamilyRevisionChanged then throws if this package is passed
			// as the user package.
			revisionElem.SetAttribute("ClientFamilyRevision", familyRevision);
			if (!string.IsNullOrEmpty(sourceFamilyRevision))
				revisionElem.SetAttribute("SourceFamilyRevision", sourceFamilyRevision);

			if (null == doc.AppendChild(revisionElem))
				return false;

			// By this point the old packet has already been removed, so a false return from here
			// leaves the package with no ClientRevision packet.
			ContentPackage.PackagePacket packet = objType.AddPacket("ClientRevision", "http://www.autodesk.com/msd/plm/schema/library");
			if (null == packet)
				return false;

			packet.Data.SetDataXML(doc);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Updates the ClientRevision Aspect's attribute "SourceFamilyRevision" of the package with the specified familyRevision.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool SetSourceFamilyRevision(C4UpdateTool* p, ContentPackage.Package package, string sourceFamilyRevision)
	{
		// Unlike SetClientRevision, this never creates the packet. A package without a
		// ClientRevision packet, or whose packet data has no root element, returns false and stays
		// unchanged.
		if ((null != package) && !string.IsNullOrEmpty(sourceFamilyRevision))
		{
			ContentPackage.PackageObjectType objType = package.Objects[0].ObjectTypes[0];
			if (null == objType)
				return false;

			ContentPackage.PackagePacket packet = objType.GetPacket("ClientRevision", "http://www.autodesk.com/msd/plm/schema/library", null);
			if (null == packet)
				return false;
			
			// Only SourceFamilyRevision is overwritten; ClientFamilyRevision and other root
			// attributes keep their values, and SetDataXML writes the whole document back.
			XmlDocument doc = packet.Data.GetDataXML();
			if (null == doc)
				return false;

			XmlElement elem = doc.DocumentElement;
			if (null == elem)
				return false;

			if (!string.IsNullOrEmpty(sourceFamilyRevision))
				elem.SetAttribute("SourceFamilyRevision", sourceFamilyRevision);

			packet.Data.SetDataXML(doc);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Clears the customization of the hidden column of the payload:
	/// the Rows/Row/Cell elements of that column are deleted and the
	/// ColumnwideValue of the column is set to a new guid.
	/// The payload is published as the NewFamilyXML packet of the package.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ResetFamilyColumnValue(C4UpdateTool* p, ContentPackage.Package package)
	{
		XmlDocument doc = GetFamilyXml(p, package);
		if (null == doc)
			return false;

		string guidKey = new string(NameColumnId);
		// The column must match NameColumnId and also be a hidden string column. A column with
		// that id but another ValueType or Hidden value counts as missing and returns false before
		// any row is touched.
		string scdStatement = string.Format("Family/FamilyTable/Columns/Column[@ColumnId=\"{0}\" and @ValueType=\"string\" and @Hidden=\"true\"]", guidKey);
		XmlElement columnElem = (XmlElement)doc.SelectSingleNode(scdStatement);
		if (null == columnElem)
			return false;

		string sMRFieldKey = new string(NameColumnId);
		// Removing every row's cell for this column makes each row fall back to the column's
		// ColumnwideValue, which is how BackupColumnValues and ApplyMrBackupChanges read a row
		// without such a cell.
		scdStatement = string.Format("Family/FamilyTable/Rows/Row/Cell[@ColumnId=\"{0}\"]", sMRFieldKey);
		XmlNodeList nodelis = doc.SelectNodes(scdStatement);
		if (null != nodelis)
		{
			foreach (XmlNode node in nodelis)
			{
				XmlNode parentNode = node.ParentNode;
				if (null != parentNode)
					parentNode.RemoveChild(node);
			}
		}
		
		// A fresh guid is made on each call, so the shared fallback value differs from any value
		// rows read before, e.g. a row that read "old" now reads the new guid.
		Guid newGuid = Guid.NewGuid();
		string strGuid = newGuid.ToString();
		columnElem.SetAttribute("ColumnwideValue", strGuid);

		// The method returns true without checking any outcome of UpdatePacket.
		DeltaPublisher.UpdatePacket(ref package, "NewFamilyXML", null, doc);

		return true;
	}

	/// <summary>
	/// Returns the value of the TransferWizardHelper Aspect of the package or,
	/// if there is none, the type revision of the package.
	/// </summary>
	internal static string GetEffectiveRevision(C4UpdateTool* p, ContentPackage.Package package)
	{
		// The getters throw a plain Exception for a null package or object type instead of
		// returning false.
		if (null == package)
			throw new Exception();

		ContentPackage.PackageObjectType objType = package.Objects[0].ObjectTypes[0];
		if (null == objType)
			throw new Exception();

		// Check weather the aspect "TransferWizardHelper" is defined.
		string revString = GetTransferWizardValue(p, package);
		// GetTransferWizardValue returns null only when the TransferWizardHelper packet is absent,
		// and throws for a present but malformed packet. The fallback is therefore reached only
		// for a missing packet.
		if (string.IsNullOrEmpty(revString))
		{
			Guid guid = objType.TypeRevision;
			// The fallback is the object type's TypeRevision in Guid.ToString()'s hyphenated
			// 36-character form.
			return guid.ToString();
		}
		return revString;
	}

	/// <summary>
	/// Return the value of the TransferWizardHelper Aspect's attribute "Value" of the package.
	/// </summary>
	internal static string GetTransferWizardValue(C4UpdateTool* p, ContentPackage.Package package)
	{
		if (null == package)
			throw new Exception();

		ContentPackage.PackageObjectType objType = package.Objects[0].ObjectTypes[0];
		if (null == objType)
			throw new Exception();

		// A missing packet is the one non-error case and yields null. After
		// ClearTransferWizardHelper removes this packet, GetEffectiveRevision falls back to the
		// type revision.
		ContentPackage.PackagePacket packet = objType.GetPacket("TransferWizardHelper", "http://www.autodesk.com/msd/plm/schema/library", null);
		if (null == packet)
			return null;

		XmlDocument doc = packet.Data.GetDataXML();
		if (null == doc)
			throw new Exception();

		XmlElement elem = doc.DocumentElement;
		if (null == elem)
			throw new Exception();

		// GetAttribute gives an empty string for an absent attribute, so a packet without a
		// non-empty Value throws rather than returning empty.
		string fromString = elem.GetAttribute("Value");
		if (string.IsNullOrEmpty(fromString))
			throw new Exception();

		return fromString;
	}

	/// <summary>
	/// Deletes the TransferWizardHelper Aspect of the specified <param name="package"></param>
	/// </summary>
	internal static void ClearTransferWizardHelper(C4UpdateTool* p, ContentPackage.Package package)
	{
		if (null == package)
			throw new Exception();

		ContentPackage.PackageObjectType objType = package.Objects[0].ObjectTypes[0];
		if (null == objType)
			throw new Exception();

		objType.RemoveAspect("TransferWizardHelper", "http://www.autodesk.com/msd/plm/schema/library", null);
	}

	/// <summary>
	/// Return the value of the ClientRevision Aspect's attribute "ClientFamilyRevision" of the package.
	/// </summary>
	internal static string GetClientFamilyRevision(C4UpdateTool* p, ContentPackage.Package package)
	{
		if (null == package)
			throw new Exception();

		ContentPackage.PackageObjectType objType = package.Objects[0].ObjectTypes[0];
		if (null == objType)
			throw new Exception();

		// Here, unlike in GetTransferWizardValue, a missing packet is an error. Every step, from
		// packet to a non-empty ClientFamilyRevision, must succeed or a plain Exception is thrown.
		ContentPackage.PackagePacket packet = objType.GetPacket("ClientRevision", "http://www.autodesk.com/msd/plm/schema/library", null);
		if (null == packet)
			throw new Exception();

		XmlDocument doc = packet.Data.GetDataXML();
		if (null == doc)
			throw new Exception();

		XmlElement elem = doc.DocumentElement;
		if (null == elem)
			throw new Exception();

		string fromString = elem.GetAttribute("ClientFamilyRevision");
		if (string.IsNullOrEmpty(fromString))
			throw new Exception();

		return fromString;
	}

	/// <summary>
	/// Compares the attribute "SourceFamilyRevision" of the first package with the attribute "ClientFamilyRevision" of the second package.
	/// Returns TRUE if they are NOT equal. Otherwise (they are equal) returns FALSE.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsFamilyRevisionChanged(C4UpdateTool* p, ContentPackage.Package userPackage, ContentPackage.Package sourcePackage)
	{
		if ((null == userPackage) || (null == sourcePackage))
			throw new Exception();

		// Both packages need a first object type and a ClientRevision packet with a root element;
		// any missing piece throws instead of giving a result.
		ContentPackage.PackageObjectType userObjType = userPackage.Objects[0].ObjectTypes[0];
		ContentPackage.PackageObjectType sourceObjType = sourcePackage.Objects[0].ObjectTypes[0];
		if ((null == userObjType) || (null == sourceObjType))
			throw new Exception();

		ContentPackage.PackagePacket userPacket = userObjType.GetPacket("ClientRevision", "http://www.autodesk.com/msd/plm/schema/library", null);
		ContentPackage.PackagePacket sourcePacket = sourceObjType.GetPacket("ClientRevision", "http://www.autodesk.com/msd/plm/schema/library", null);
		if ((null == userPacket) || (null == sourcePacket))
			throw new Exception();

		XmlDocument userDoc = userPacket.Data.GetDataXML();
		XmlDocument sourceDoc = sourcePacket.Data.GetDataXML();
		if ((null == userDoc) || (null == sourceDoc))
			throw new Exception();

		XmlElement clientElem = userDoc.DocumentElement;
		XmlElement sourceElem = sourceDoc.DocumentElement;
		if ((null == clientElem) || (null == sourceElem))
			throw new Exception();

		// The names cross over: sourceString reads the user package's SourceFamilyRevision and
		// clientString reads the source package's ClientFamilyRevision, matching the summary.
		string sourceString = clientElem.GetAttribute("SourceFamilyRevision");
		string clientString = sourceElem.GetAttribute("ClientFamilyRevision");
		if (!String.IsNullOrEmpty(sourceString) && !String.IsNullOrEmpty(clientString))
		{
			// This is an ordinal comparison with no numeric parsing. "5" against "6" gives true,
			// "5" against "5" gives false, and "5" against "05" gives true.
			bool notEqual = (sourceString != clientString);
			return notEqual;
		}
		
		// Reached when either attribute is absent or empty, e.g. a user package written by
		// SetClientRevision without a source revision.
		throw new Exception();
	}

	/// <summary>
	/// Applies the row values of the source backup and the user backup to the payload rows.
	/// Each row with values in both backups gets the source value in its revision cell.
	/// If the user value differs from the source value and the payload's value of the
	/// hidden column differs from the source value, the row's cell of that column gets a new guid.
	/// The payload is published as the NewFamilyXML packet of the package.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ApplyMrBackupChanges(C4UpdateTool* p, ContentPackage.Package package, StringDictionary userSMRBackup, StringDictionary srcMRBackup)
	{
		if ((null != package) && (null != userSMRBackup) && (null != srcMRBackup))
		{
			// Get the payload of the package.
			XmlDocument doc = GetFamilyXml(p, package);
			if (null == doc)
				return false;

			string guidKey = new string(NameColumnId);
			string scdStatement = string.Format("Family/FamilyTable/Columns/Column[@ColumnId=\"{0}\" and @ValueType=\"string\" and @Hidden=\"true\"]", guidKey);
			XmlElement columnElem = (XmlElement)doc.SelectSingleNode(scdStatement);
			if (null == columnElem)
				return false;

			// Rows that have no cell of the hidden column take this ColumnwideValue. An empty
			// value returns false before any change is made.
			string defString = columnElem.GetAttribute("ColumnwideValue");
			if (String.IsNullOrEmpty(defString))
				return false;

			// The revision column is added only when HasHiddenRevisionColumn reports none, and it
			// is passed GetEffectiveRevision, which throws for a package with a malformed
			// TransferWizardHelper packet.
			if (!HasHiddenRevisionColumn(p, doc) && !AddRevisionColumn(p, doc, GetEffectiveRevision(p, package)))
				return false;

			// Get all rows of the payload.
			XmlNodeList rowNodelis = doc.SelectNodes("Family/FamilyTable/Rows/Row");
			if (null == rowNodelis)
				return false;
			
			string sMRFieldKey = new string(NameColumnId);
			string mrFieldKey = string.Format("Cell[@ColumnId=\"{0}\"]", sMRFieldKey);

			// Iterate through the rows of the payload.
			foreach (XmlNode rowNode in rowNodelis)
			{
				string rowId = ((XmlElement)rowNode).GetAttribute("RowId");
				// A row without a RowId stops the loop and returns false. Earlier rows have
				// already been changed in doc, but the publish step is skipped.
				if (String.IsNullOrEmpty(rowId))
					return false;

				// Retrieve this row's value from the source backup.
				string sourceMr = srcMRBackup[rowId];

				// Retrieve this row's value from the user backup.
				string userMr = userSMRBackup[rowId];

				// Rows missing from either backup, or with an empty value in one of them, are left
				// as they are, revision cell included.
				if (!String.IsNullOrEmpty(sourceMr) && !String.IsNullOrEmpty(userMr))
				{
					// The revision cell takes the source value even when the user value equals it.
					SetRowCellValue(p, rowNode, sourceMr);

					if (sourceMr == userMr)
						continue;

					// Trace with sourceMr "A" and userMr "B": with no cell and ColumnwideValue
					// "D", pkgMr is "D", which differs from "A", so a new cell with a fresh guid
					// is appended. Had the row's cell held "A", the row would keep it.
					XmlNode cellNode = rowNode.SelectSingleNode(mrFieldKey);
					string pkgMr;
					if (null != cellNode)
						pkgMr = cellNode.InnerText;
					else
						pkgMr = defString;

					if (sourceMr == pkgMr)
						continue;

					if (null == cellNode)
					{
						// The new cell gets its own guid, so this row no longer shares the
						// ColumnwideValue fallback with other rows.
						XmlElement newElem = doc.CreateElement("Cell");
						if (null == newElem)
							return false;
						const string namAttribute = "ColumnId";
						string valAttribute = new string(NameColumnId);
						newElem.SetAttribute(namAttribute, valAttribute);
						Guid guid = Guid.NewGuid();
						newElem.InnerText = guid.ToString();
						if (null == rowNode.AppendChild(newElem))
							return false;
					}
					else
					{
						Guid guid = Guid.NewGuid();
						cellNode.InnerText = guid.ToString();
					}
				}
			}

			// Update the content package's top packet.
			DeltaPublisher.UpdatePacket(ref package, "NewFamilyXML", null, doc);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Sets the row's revision cell to <paramref name="sourceMr"/>, adding the cell if it is missing.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool SetRowCellValue(C4UpdateTool* p, XmlNode row, string sourceMr )
	{
		// The cell is found by RevisionColumnId, not NameColumnId, so this writes a different
		// column from the guid cells in ApplyMrBackupChanges.
		string valRId = new string(RevisionColumnId);
		string cellKey = string.Format("Cell[@ColumnId=\"{0}\"]", valRId);
		XmlNode cellNode = row.SelectSingleNode(cellKey);
		if (null == cellNode)
		{
			XmlElement newElem = row.OwnerDocument.CreateElement("Cell");
			if (null == newElem)
				return false;

			const string namAttribute = "ColumnId";
			string valAttribute = new string(RevisionColumnId);
			newElem.SetAttribute(namAttribute, valAttribute);
			// sourceMr is stored as text content, so any markup characters in it are escaped
			// rather than parsed.
			newElem.InnerText = sourceMr;
			if (null == row.AppendChild(newElem))
				return false;
		}
		else
		{
			cellNode.InnerText = sourceMr;
		}
		return true;
	}

	/// <summary>
	/// Stores the values of all payload rows for the column <paramref name="columnId"/> in
	/// <paramref name="mrBackup"/>, keyed by the row id.
	///		If the row has no cell of that column, the ColumnwideValue of the column is stored.
	///		Otherwise the value of the row's cell is stored.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool BackupColumnValues(C4UpdateTool* p, ContentPackage.Package package, StringDictionary mrBackup, string columnId)
	{
		// mrBackup is not cleared first. Add throws if a row id is already present, e.g. when the
		// same dictionary is filled twice or two rows share a RowId.
		if ((null != package) && (null != mrBackup))
		{
			XmlDocument doc = GetFamilyXml(p, package);
			if (null == doc)
				return false;
			
			// columnId is inserted into the XPath as is, inside double quotes. The column must be
			// a hidden string column with a non-empty ColumnwideValue, or false is returned with
			// mrBackup untouched.
			string scdColumnElem = string.Format("Family/FamilyTable/Columns/Column[@ColumnId=\"{0}\" and @ValueType=\"string\" and @Hidden=\"true\"]", columnId);
			XmlElement columnElem = (XmlElement)doc.SelectSingleNode(scdColumnElem);
			if (null == columnElem)
				return false;

			string defString = columnElem.GetAttribute("ColumnwideValue");
			if (string.IsNullOrEmpty(defString))
				return false;

			XmlNodeList rowNodelis = doc.SelectNodes("Family/FamilyTable/Rows/Row");
			if (null == rowNodelis)
				return false;
			
			string scdCellRow = string.Format("Cell[@ColumnId=\"{0}\"]", columnId);
			foreach (XmlNode rowNode in rowNodelis)
			{
				string rowId = ((XmlElement)rowNode).GetAttribute("RowId");
				// An empty RowId returns false, but entries for rows already read stay in
				// mrBackup.
				if (string.IsNullOrEmpty(rowId))
					return false;

				XmlNode cellNode = rowNode.SelectSingleNode(scdCellRow);
				string stringOfMRFields;
				// Example: with ColumnwideValue "D", row R1 with cell "X" and row R2 without a
				// cell give the entries R1 → "X" and R2 → "D".
				if (null == cellNode)
					stringOfMRFields = defString;
				else
					stringOfMRFields = cellNode.InnerText;
				mrBackup.Add(rowId, stringOfMRFields);
			}
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// For each family template from <param name="package"></param>
	/// search the family template element of the NewFamilyXML aspect
	/// and update its Format attribute. Afterwards the FamilyStrings packets
	/// are appended to the NewFamilyXML document.
	/// Note: The Aspect NewFamilyXML must already exist in the package.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool MergeFamilyTemplates(C4UpdateTool* p, ContentPackage.Package package, ref XmlDocument newFamilyXML)
	{
		ArrayList packetList = null;

		ContentPackage.PackageObjectType objType = package.Objects[0].ObjectTypes[0];
		if (null == objType)
			return false;

		// The NewFamilyXML packet must already exist on the first object type. Without it, false
		// is returned and newFamilyXML is left unchanged.
		ContentPackage.PackagePacket FmlyTplPacket = objType.GetPacket("NewFamilyXML", "http://www.autodesk.com/msd/plm/schema/library");
		if (null == FmlyTplPacket)
			return false;

		XmlDocument data = FmlyTplPacket.Data.GetDataXML();
		// newFamilyXML is set before the null check, so the caller's variable is overwritten even
		// when false follows. All later edits go to this document, and nothing here writes it back
		// into the package.
		newFamilyXML = data;
		if (null == data)
			return false;

		XmlElement familyTablElem = data.DocumentElement;
		if (null == familyTablElem)
			return false;

		packetList = null;
		objType.GetPackets("Template", "http://www.autodesk.com/msd/plm/schema/library", out packetList);

		// The null test in the loop condition lets a package with no Template packets go straight
		// to the FamilyStrings step.
		for (int i = 0; null != packetList && i < packetList.Count; i++)
		{
			ContentPackage.PackagePacket packet = (ContentPackage.PackagePacket)packetList[i];

			// PacketIndex contains the template name with a suffix like ".dwg".
			string fileName = packet.PacketIndex;

			// If the packetIndex has a suffix, it is the format; otherwise
			// the format is taken from the packet's data format.
			int index = fileName.LastIndexOf('.');
			string template;
			string newFormat;
			// Example: "Bolt.dwg" gives template "Bolt" and format ".dwg"; "a.b.c" splits at the
			// last dot into "a.b" and ".c"; "Bolt" with data format "xyz" gives ".xyz".
			if (-1 != index)
			{
				// Extract the name and the suffix.
				template = fileName.Substring(0, index);
				newFormat = fileName.Substring(index);
			}
			else
			{
				// Same as template without the suffix.
				template = fileName;
				// Extract the data format.
				string fmt = packet.Data.Format;
				newFormat = '.' + fmt;
			}

			StringBuilder stringBuilder0 = new StringBuilder();
			string charlis0 = "'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'";
			string templToLow = template.ToLower();
			// translate() lowercases only A to Z in @Name, and the result is matched against the
			// lowercased template name, so ASCII case is ignored. Because the name sits in single
			// quotes, a name containing one makes SelectSingleNode throw.
			stringBuilder0.AppendFormat("//FamilyTemplates/FamilyTemplate[translate(@Name,{0})='{1}']", charlis0, templToLow);
			XmlNode familyTemplNode = null;
			bool useWeakTempl = false;
			try {
				familyTemplNode = familyTablElem.SelectSingleNode(stringBuilder0.ToString());
			}
			catch (Exception)
			{
				familyTemplNode = null;
				// A template name containing both quote kinds fails both forms, and that template
				// gets no Format.
				useWeakTempl = true;
			}

			// Retry with double quotes, e.g. for names containing a single quote
			if (useWeakTempl)
			{
				StringBuilder stringBuilder1 = new StringBuilder();
				stringBuilder1.AppendFormat("//FamilyTemplates/FamilyTemplate[translate(@Name,{0})=\"{1}\"]", charlis0, templToLow);
				try { 
					familyTemplNode = familyTablElem.SelectSingleNode(stringBuilder1.ToString());
				}
				catch (Exception)
				{
					familyTemplNode = null;
				}
			}

			// Set format
			if (null != familyTemplNode)
			{
				// SetNamedItem replaces any existing Format attribute. The attribute is created by
				// newFamilyXML, the document that owns familyTemplNode.
				XmlAttribute formatAttribute = newFamilyXML.CreateAttribute("Format");
				formatAttribute.Value = newFormat;
				familyTemplNode.Attributes.SetNamedItem(formatAttribute);
			}
		}
		
		// Append the FamilyStrings packets to the family document.
		ArrayList rtPackets = objType.PacketsRef;
		int rtPacketsCount = rtPackets.Count;
		for (int i = 0; i < rtPacketsCount; ++i)
		{
			ContentPackage.PackagePacket packet = (ContentPackage.PackagePacket)rtPackets[i];

			// Skip the packet if it is not a FamilyStrings packet.
			string aspect = packet.PacketAspect;
			const string cmpAspect = "FamilyStrings";
			// string.Compare is case-sensitive, so only packets whose aspect is exactly
			// "FamilyStrings" are merged. Packets with no XML or no root are skipped without
			// failing the method.
			if (0 != string.Compare(aspect, cmpAspect))
				continue;

			XmlDocument doc = packet.Data.GetDataXML();
			if (null == doc)
				continue;
			XmlElement stringsTableElem = doc.DocumentElement;
			if (null == stringsTableElem)
				continue;
			
			// ImportNode makes a deep copy owned by newFamilyXML so it can be appended there. Each
			// copy becomes the last child of the root, in packet order.
			XmlNode elem = newFamilyXML.ImportNode(stringsTableElem, true);
			if (null == elem)
				continue;
			
			familyTablElem.AppendChild(elem);
		}
		return true;
	}

	/// <summary>
	/// Publishes a copy of <paramref name="node"/> as the packet <paramref name="aspectName"/> of the package,
	/// using the value of the attribute <paramref name="attrName"/>, if given, as the version argument.
	/// </summary>
	internal static void PublishNodeUpdate(C4UpdateTool* p, ContentPackage.Package package, string aspectName, string attrName, XmlNode node)
	{
		XmlDocument tempDoc = new XmlDocument();

		// Deep-copying into a fresh document makes the published packet hold only this node as its
		// root, not the whole document the node came from.
		XmlNode importNode = tempDoc.ImportNode(node, true);
		tempDoc.AppendChild(importNode);

		string versionArg;
		// The cast runs whatever attrName is, so node must be an XmlElement. An attribute the
		// element lacks yields an empty string, not null, as versionArg.
		XmlElement elem = (XmlElement)node;
		if (null != attrName)
			versionArg = elem.GetAttribute(attrName);
		else
			versionArg = null;

		DeltaPublisher.UpdatePacket(ref package, aspectName, versionArg, tempDoc);
	}

	/// <summary>
	/// Searches the first object type of the package for the packet node of <paramref name="aspectName"/>.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryGetPacketNode(ContentPackage.Package package, string aspectName, XMLNode* outNode)
	{
		ContentPackage.PackageObjectType objType = package.Objects[0].ObjectTypes[0];

		// GetPacketNode does the search on the first object type and writes any match through
		// outNode.
		return GetPacketNode(objType, aspectName, outNode);
	}

	internal static void DestroyVectorStorage(NativeBlock24Slot04* p)
	{
		// The same address is passed under both parameter types; the overloads below differ only
		// in the pointer type they accept.
		DestroyVectorContainer((std.NativeSlot093*)p, (std.NativeVectorBase*)p);
	}

	internal static void DestroyVectorStorage(NativeBlock24Slot06* p)
	{
		DestroyVectorContainer((std.NativeSlot093*)p, (std.NativeVectorBase*)p);
	}

	internal static void DestroyVectorStorage(NativeBlock24Slot02* p)
	{
		DestroyVectorContainer((std.NativeSlot093*)p, (std.NativeVectorBase*)p);
	}

	internal static void DestroyMapStorage(std.ContainerMap* p)
	{
		DestroyMapContainer((NativeSlot095*)p, (std.NativeMapBase*)p);
	}

	[System.Security.SecuritySafeCritical]
	internal static unsafe CCServerProxies.Content.Category GetCategoryFromHandle(NetCatState* p)
	{
		// Converting back to GCHandle requires a handle that is still allocated. A slot zeroed by
		// a Free method cannot be read this way.
		IntPtr handlePtr = new IntPtr(*(long*)p);
		System.Runtime.InteropServices.GCHandle handle = (GCHandle)handlePtr;
		return (CCServerProxies.Content.Category)handle.Target;
	}

	[System.Security.SecuritySafeCritical]
	internal static unsafe CCServerProxies.Content.Category ReadCategoryHandle(NetCatState* pObject)
	{
		IntPtr handlePtr = new IntPtr(*(long*)pObject);
		System.Runtime.InteropServices.GCHandle handle = (GCHandle)handlePtr;
		return (CCServerProxies.Content.Category)handle.Target;
	}

	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static unsafe NetCatState* SetCategoryHandle(NetCatState* pObject, CCServerProxies.Content.Category obj)
	{
		// Only the target changes; the slot must already hold an allocated handle, and pObject is
		// returned unchanged so calls can be chained.
		IntPtr handlePtr = new IntPtr(*(long*)pObject);
		System.Runtime.InteropServices.GCHandle handle = (GCHandle)handlePtr;
		handle.Target = obj;
		return pObject;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static unsafe void FreeCategoryHandle(NetCatState* pObject)
	{
		IntPtr handlePtr = new IntPtr(*(long*)pObject);
		System.Runtime.InteropServices.GCHandle handle = (GCHandle)handlePtr;
		// The slot is zeroed after Free, so a later Get or Free on it fails at the GCHandle
		// conversion.
		handle.Free();
		*(long*)pObject = 0L;
	}

	[System.Security.SecuritySafeCritical]
	internal static unsafe Connectivity.Library.Common.ContentCenter.Objects.SignInUtil GetSignInUtilFromHandle(SignInUtilRoot* p)
	{
		IntPtr handlePtr = new IntPtr(*(long*)p);
		System.Runtime.InteropServices.GCHandle handle = (GCHandle)handlePtr;
		return (Connectivity.Library.Common.ContentCenter.Objects.SignInUtil)handle.Target;
	}

	[System.Security.SecuritySafeCritical]
	internal static unsafe Connectivity.Library.Common.ContentCenter.Objects.SignInUtil ReadSignInUtilHandle(SignInUtilRoot* pObject)
	{
		IntPtr handlePtr = new IntPtr(*(long*)pObject);
		System.Runtime.InteropServices.GCHandle handle = (GCHandle)handlePtr;
		return (Connectivity.Library.Common.ContentCenter.Objects.SignInUtil)handle.Target;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static unsafe SignInUtilRoot* SetSignInUtilHandle(SignInUtilRoot* pObject, Connectivity.Library.Common.ContentCenter.Objects.SignInUtil obj)
	{
		IntPtr handlePtr = new IntPtr(*(long*)pObject);
		System.Runtime.InteropServices.GCHandle handle = (GCHandle)handlePtr;
		handle.Target = obj;
		return pObject;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static unsafe void FreeSignInUtilHandle(SignInUtilRoot* pObject)
	{
		IntPtr handlePtr = new IntPtr(*(long*)pObject);
		System.Runtime.InteropServices.GCHandle handle = (GCHandle)handlePtr;
		handle.Free();
		*(long*)pObject = 0L;
	}

	[System.Security.SecuritySafeCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static unsafe SignInUtilRoot* AllocSignInUtilHandle(SignInUtilRoot* pObject)
	{
		// GCHandle.Alloc(null) makes a normal handle with no target. Its integer value is stored
		// so that Set can later attach an object.
		IntPtr handlePtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)pObject = (long)handlePtr;
		return pObject;
	}

	[System.Security.SecuritySafeCritical]
	internal static unsafe string GetStringFromHandle(StringRoot* p)
	{
		IntPtr handlePtr = new IntPtr(*(long*)p);
		System.Runtime.InteropServices.GCHandle handle = (GCHandle)handlePtr;
		return (string)handle.Target;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static unsafe StringRoot* SetStringHandle(StringRoot* pObject, string obj)
	{
		IntPtr handlePtr = new IntPtr(*(long*)pObject);
		System.Runtime.InteropServices.GCHandle handle = (GCHandle)handlePtr;
		handle.Target = obj;
		return pObject;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static unsafe void FreeStringHandle(StringRoot* pObject)
	{
		IntPtr handlePtr = new IntPtr(*(long*)pObject);
		System.Runtime.InteropServices.GCHandle handle = (GCHandle)handlePtr;
		handle.Free();
		*(long*)pObject = 0L;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecuritySafeCritical]
	internal static unsafe StringRoot* AllocStringHandle(StringRoot* pObject)
	{
		IntPtr handlePtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)pObject = (long)handlePtr;
		return pObject;
	}

	internal static void DestroySetStorage(NativeSlot002* p)
	{
		DestroySetContainer((NativeSlot085*)p, (std.NativeSetBase*)p);
	}

	internal static unsafe int QueryInterfaceDispatch(void* pv, _GUID* riid, void** ppv)
	{
		int result;
		// A null pv goes to NoInterface; any other pv goes to InternalQueryInterface, and that
		// call's result is returned unchanged.
		if (pv == null)
		{
			result = NoInterface(null, riid, ppv);
		}
		else
		{
			result = InternalQueryInterface(pv, riid, ppv);
		}
		return result;
	}

	internal static unsafe Application* GetNonNullApplication(ApplicationPtr* pObject)
	{
		ulong tResult = *(ulong*)pObject;
		// A zero slot calls _com_issue_error with a fixed code; null is returned only if that call
		// comes back.
		if (0uL != tResult)
		{
			return (Application*)tResult;
		}
		_com_issue_error(-2147467261);
		return null;
	}

	internal static unsafe int GetTypeInfoCount(ATL.DispatchImpl* p, uint* pctinfo)
	{
		// A null pctinfo returns a fixed error code without writing anything; otherwise the count
		// is set to one and 0 is returned.
		if (null == pctinfo)
		{
			return -2147467261;
		}
		*pctinfo = 1;
		return 0;
	}

	internal static unsafe char* NullCharPointer()
	{
		return null;
	}

	internal static unsafe void ReleaseWindowHandle(ATL.WindowHandle* pObject)
	{
		// The slot is zeroed after ReleaseHandle, so a second call passes zero.
		ReleaseHandle((void*)*(long*)pObject);
		*(long*)pObject = 0L;
	}

	internal static unsafe void ReleaseModuleStorage(ATL.ModuleStorage* p)
	{
		DestroyModuleStorage(p);
	}

	internal static unsafe void FreeByteBuffer(ATL.ByteBuffer* pObject)
	{
		// Frees the address in the first eight bytes, as stored by AllocByteBuffer. Unlike
		// ReleaseWindowHandle, this leaves the slot's value in place.
		free((void*)*(long*)pObject);
	}

	internal static unsafe void FreeCharBuffer(ATL.CharBuffer* pObject)
	{
		free((void*)*(long*)pObject);
	}

	internal static unsafe void FreeTextBuffer(ATL.TextBuffer* pObject)
	{
		free((void*)*(long*)pObject);
	}

	internal static unsafe void ReleaseComModule(ATL.ComModule* p)
	{
		DestroyComModuleBase((ATL.ComModuleBase*)p);
	}

	/// <summary>
	/// Stores ConstructException's return value in the first eight bytes at p; the other Init
	/// methods follow the same pattern with their own constructor.
	/// </summary>
	internal static unsafe void InitExceptionStorage(std.ExceptionStorage* p)
	{
		*(long*)p = ConstructException((std.ExceptionBase*)p);
	}

	internal static unsafe void DeallocCTocCategoryBuffer(std.CTocCategoryAllocator* p, CTocCategory* _Ptr, ulong _Count)
	{
		// The byte count is _Count times the element size, e.g. 10 entries free 10 *
		// sizeof(CTocCategory) bytes. The allocator p is not used.
		DeallocateBytes(_Ptr, _Count * (ulong) sizeof(CTocCategory));
	}

	internal static unsafe void DeallocIntBuffer(std.IntAllocator* p, int* _Ptr, ulong _Count)
	{
		// For ints the byte count is _Count * 4, so 10 ints free 40 bytes.
		DeallocateBytes(_Ptr, _Count * sizeof(int));
	}

	internal static unsafe void DeallocFamilyPropertiesBuffer(std.FamilyPropertiesAllocator* p, CFamilyProperties** _Ptr, ulong _Count)
	{
		DeallocateBytes(_Ptr, _Count * (ulong) sizeof(CFamilyProperties*));
	}

	internal static unsafe void InitStringBufStorage(std.StringBufStorage* p)
	{
		*(long*)p = ConstructStreamBuf((std.StreamBufBase*)p);
	}

	internal static unsafe void InitStringStreamStorage(std.StringStreamStorage* p)
	{
		*(long*)p = ConstructIoStream((std.IoStreamBase*)p);
	}

	internal static unsafe void InitOStringStreamStorage(std.OStringStreamStorage* p)
	{
		*(long*)p = ConstructOStream((std.OStreamBase*)p);
	}

	internal static unsafe void InitSetStorage(NativeSlot002* p)
	{
		*(long*)p = AllocateTreeHead((std.InnerStorage*)p);
	}

	internal static unsafe void AllocByteBuffer(ATL.ByteBuffer* pObject, ulong nBytes)
	{
		// A null result from malloc passes a fixed code to ThrowIfFailed; if that call returns,
		// the slot gets zero.
		byte* buffer = (byte*)malloc(nBytes);
		if (buffer == null)
		{
			ThrowIfFailed(-2147024882);
		}
		*(long*)pObject = (long)buffer;
	}

	internal static unsafe void AllocCharBuffer(ATL.CharBuffer* pObject, ulong nBytes)
	{
		char* buffer = (char*)malloc(nBytes);
		if (buffer == null)
		{
			ThrowIfFailed(-2147024882);
		}
		*(long*)pObject = (long)buffer;
	}

	internal static unsafe void AllocTextBuffer(ATL.TextBuffer* pObject, ulong nBytes)
	{
		char* buffer = (char*)malloc(nBytes);
		if (buffer == null)
		{
			ThrowIfFailed(-2147024882);
		}
		*(long*)pObject = (long)buffer;
	}

	internal static unsafe void ResetCccUpdateTool(ATL.UpdateToolModule* p)
	{
		DestroyUpdateToolModule((CCCUpdateTool*)p);
	}

	internal static ulong MultiplyUnsignedChecked(ulong uLeft, ulong uRight)
	{
		ulong result = 0uL;
		// A zero left operand returns 0 directly, which also avoids a division by zero in the test
		// below.
		if (uLeft == 0uL)
		{
			result = 0uL;
		}
		else if (ulong.MaxValue / uLeft >= uRight)
		{
			// MaxValue / uLeft >= uRight holds exactly when the product fits. For uLeft 4, the
			// largest allowed uRight is ulong.MaxValue / 4, and one more fails.
			result = uLeft * uRight;
		}
		else
		{
			// On overflow, ThrowIfFailed gets a fixed code; if it returns, the result stays 0.
			ThrowIfFailed(-2147024362);
		}
		return result;
	}

	internal static ulong AddUnsignedChecked(ulong uLeft, ulong uRight)
	{
		ulong result = 0uL;
		// ulong.MaxValue - uLeft is the room left above uLeft. For uLeft = ulong.MaxValue - 1,
		// uRight 1 passes and 2 is rejected.
		if (ulong.MaxValue - uLeft >= uRight)
		{
			result = uLeft + uRight;
		}
		else
		{
			ThrowIfFailed(-2147024362);
		}
		return result;
	}

	internal static unsafe void DestroyIntRange(int* _First, int* _Last, std.IntAllocator* _Al) { }

	internal static unsafe void DestroyFamilyPropertiesRange(CFamilyProperties** _First, CFamilyProperties** _Last, std.FamilyPropertiesAllocator* _Al) { }

	internal static unsafe void NoOpCharPointers(void* target, char** chars) { }

	internal static unsafe void DestroyVectorStorage(NativeBlock24Slot07* p)
	{
		DestroyVectorContainer((std.NativeSlot093*)p, (std.NativeVectorBase*)p);
	}

	internal static unsafe void DestroyVectorStorage(NativeSlot072* p)
	{
		DestroyVectorContainer((std.NativeSlot093*)p, (std.NativeVectorBase*)p);
	}

	internal static unsafe void DestroyVectorStorage(NativeSlot074* p)
	{
		DestroyVectorContainer((std.NativeSlot093*)p, (std.NativeVectorBase*)p);
	}

	internal static unsafe void DestroyVectorStorage(NativeSlot073* p)
	{
		DestroyVectorContainer((std.NativeSlot093*)p, (std.NativeVectorBase*)p);
	}

	internal static unsafe void DestroyVectorStorage(NativeSlot075* p)
	{
		DestroyVectorContainer((std.NativeSlot093*)p, (std.NativeVectorBase*)p);
	}

	internal static unsafe void DestroyVectorStorage(NativeSlot071* p)
	{
		DestroyVectorContainer((std.NativeSlot093*)p, (std.NativeVectorBase*)p);
	}
}
