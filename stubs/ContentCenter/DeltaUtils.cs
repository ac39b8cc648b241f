// Stand-in for the Content Center library's delta services (DeltaPublisher, DeltaUtils) and its sign-in
// service (SignInUtil): family table deltas are generated from and applied to the packets of the package.
using System.Collections;
using System.Linq;
using System.Xml;
using static Connectivity.Library.Common.ContentCenter.Objects.ContentPackage;

namespace Connectivity.Library.Common.ContentCenter.Objects
{
  /// <summary>
  /// GenerateNewDeltas compares the NewFamilyXML packets in the first object type of both packages.
  /// It copies each user column whose attributes are missing from or differ in the source, and each
  /// row cell whose value differs (taken from the cell, or else from the column's ColumnwideValue).
  /// These are written with CCDeltaStatus 10 into a new NewFamilyTableDelta packet in the user
  /// package. ApplyDeltas acts only for the NewFamilyXML aspect. It writes every delta column and
  /// cell whose status is not 0 into the family table, creating missing rows and cells by id.
  /// </summary>
  public class SignInUtil
  {
  }

  public static class DeltaPublisher
  {
    public static void UpdatePacket(ref Package package, string aspect, string index, XmlDocument data)
    {
      PackageObjectType objectType = package.Objects[0].ObjectTypes[0];
      PackagePacket packet = objectType.GetPacket(aspect, LibraryNamespace, index) ?? objectType.AddPacket(aspect, LibraryNamespace);
      packet.PacketIndex = index;
      packet.Data.SetDataXML(data);
    }
  }

  public static class DeltaUtils
  {
    public static string[] m_OldDeltaAspects = { "FamilyParamDelta", "FamilyResDelta" };
    public static string[] m_NewDeltaAspects = { "NewFamilyTableDelta" };

    public static void ClearDeltas(Package package, string[] aspects)
    {
      foreach (string aspect in aspects)
      {
        package.Objects[0].ObjectTypes[0].GetPackets(aspect, LibraryNamespace, out ArrayList packets);
        foreach (PackagePacket packet in packets)
          package.Objects[0].ObjectTypes[0].PacketsRef.Remove(packet);
      }
    }

    private static XmlDocument FamilyOf(Package package) => package.Objects[0].ObjectTypes[0].GetPacket("NewFamilyXML", LibraryNamespace)?.Data.GetDataXML();

    private static string CellValue(XmlNode family, XmlNode row, string columnId)
    {
      XmlNode cell = row?.SelectSingleNode($"Cell[@ColumnId=\"{columnId}\"]");
      return cell != null ? cell.InnerText : (family.SelectSingleNode($"Family/FamilyTable/Columns/Column[@ColumnId=\"{columnId}\"]") as XmlElement)?.GetAttribute("ColumnwideValue");
    }

    public static bool GenerateNewDeltas(Package source, Package user)
    {
      XmlDocument sourceFamily = FamilyOf(source), userFamily = FamilyOf(user);
      if (sourceFamily?.DocumentElement == null || userFamily?.DocumentElement == null)
        return false;
      XmlDocument delta = new XmlDocument();
      delta.LoadXml("<NewFamilyTableDelta><CCDelta><Columns/><Rows/></CCDelta></NewFamilyTableDelta>");
      XmlNode columns = delta.SelectSingleNode("*/CCDelta/Columns"), rows = delta.SelectSingleNode("*/CCDelta/Rows");
      XmlElement[] userColumns = userFamily.SelectNodes("Family/FamilyTable/Columns/Column").Cast<XmlElement>().ToArray();
      foreach (XmlElement column in userColumns)
      {
        XmlElement sourceColumn = sourceFamily.SelectSingleNode($"Family/FamilyTable/Columns/Column[@ColumnId=\"{column.GetAttribute("ColumnId")}\"]") as XmlElement;
        if (sourceColumn != null && sourceColumn.Attributes.Count == column.Attributes.Count && column.Attributes.Cast<XmlAttribute>().All(a => sourceColumn.GetAttribute(a.Name) == a.Value))
          continue;
        XmlElement deltaColumn = (XmlElement) columns.AppendChild(delta.ImportNode(column, false));
        deltaColumn.SetAttribute("CCDeltaStatus", "10");
      }
      foreach (XmlElement row in userFamily.SelectNodes("Family/FamilyTable/Rows/Row"))
      {
        string rowId = row.GetAttribute("RowId");
        XmlNode sourceRow = sourceFamily.SelectSingleNode($"Family/FamilyTable/Rows/Row[@RowId=\"{rowId}\"]");
        XmlElement deltaRow = null;
        foreach (XmlElement column in userColumns)
        {
          string columnId = column.GetAttribute("ColumnId"), value = CellValue(userFamily, row, columnId);
          if (sourceRow != null && value == CellValue(sourceFamily, sourceRow, columnId))
            continue;
          if (deltaRow == null)
          {
            deltaRow = (XmlElement) rows.AppendChild(delta.CreateElement("Row"));
            deltaRow.SetAttribute("RowId", rowId);
          }
          XmlElement cell = (XmlElement) deltaRow.AppendChild(delta.CreateElement("Cell"));
          cell.SetAttribute("ColumnId", columnId);
          cell.SetAttribute("CCDeltaStatus", "10");
          cell.InnerText = value;
        }
      }
      user.Objects[0].ObjectTypes[0].AddPacket("NewFamilyTableDelta", LibraryNamespace).Data.SetDataXML(delta);
      return true;
    }

    public static void ApplyDeltas(Package package, string aspect)
    {
      XmlDocument family = FamilyOf(package);
      if (aspect != "NewFamilyXML" || family?.DocumentElement == null)
        return;
      XmlNode columns = family.SelectSingleNode("Family/FamilyTable/Columns"), rows = family.SelectSingleNode("Family/FamilyTable/Rows");
      package.Objects[0].ObjectTypes[0].GetPackets("NewFamilyTableDelta", LibraryNamespace, out ArrayList deltas);
      foreach (PackagePacket packet in deltas)
      {
        XmlDocument delta = packet.Data.GetDataXML();
        foreach (XmlElement column in delta.SelectNodes("*/CCDelta/Columns/Column[not(@CCDeltaStatus=0)]"))
        {
          XmlElement applied = (XmlElement) family.ImportNode(column, true);
          applied.RemoveAttribute("CCDeltaStatus");
          XmlNode existing = columns.SelectSingleNode($"Column[@ColumnId=\"{column.GetAttribute("ColumnId")}\"]");
          if (existing != null)
            columns.ReplaceChild(applied, existing);
          else
            columns.AppendChild(applied);
        }
        foreach (XmlElement cell in delta.SelectNodes("*/CCDelta/Rows/Row/Cell[not(@CCDeltaStatus=0)]"))
        {
          string rowId = ((XmlElement) cell.ParentNode).GetAttribute("RowId"), columnId = cell.GetAttribute("ColumnId");
          XmlElement row = rows.SelectSingleNode($"Row[@RowId=\"{rowId}\"]") as XmlElement;
          if (row == null)
          {
            row = (XmlElement) rows.AppendChild(family.CreateElement("Row"));
            row.SetAttribute("RowId", rowId);
          }
          XmlElement target = row.SelectSingleNode($"Cell[@ColumnId=\"{columnId}\"]") as XmlElement;
          if (target == null)
          {
            target = (XmlElement) row.AppendChild(family.CreateElement("Cell"));
            target.SetAttribute("ColumnId", columnId);
          }
          target.InnerText = cell.InnerText;
        }
      }
    }
  }
}
