// Stand-in for the Content Center library's package model (Connectivity.Library.Common.ContentCenter.Objects):
// a package of object types and their XML packets, loaded from and saved to a plain XML package file.
using System;
using System.Collections;
using System.Linq;
using System.Xml;

namespace Connectivity.Library.Common.ContentCenter.Objects
{
  /// <summary>
  /// Reads the root element's Object, ObjectType and Packet children into nested objects, giving
  /// each packet its own XmlDocument that holds a copy of its first child element. Save writes the
  /// same shape back, omitting Index and Format when they are null. Lookups filter by aspect and
  /// namespace, and by index only when one is given, in which case a null index matches the empty
  /// string. In the Hashtable form of GetPackets, a later packet with the same index replaces an
  /// earlier one.
  /// </summary>
  public static class ContentPackage
  {
    public const string LibraryNamespace = "http://www.autodesk.com/msd/plm/schema/library";

    public class Package
    {
      public PackageObject[] Objects;

      public static Package Load(string path)
      {
        XmlDocument file = new XmlDocument();
        file.Load(path);
        return new Package
        {
          Objects = file.DocumentElement.SelectNodes("Object").Cast<XmlElement>().Select(o => new PackageObject
          {
            ObjectTypes = o.SelectNodes("ObjectType").Cast<XmlElement>().Select(t => new PackageObjectType
            {
              TypeRevision = Guid.Parse(t.GetAttribute("TypeRevision")),
              PacketsRef = new ArrayList(t.SelectNodes("Packet").Cast<XmlElement>().Select(LoadPacket).ToArray())
            }).ToArray()
          }).ToArray()
        };
      }

      private static PackagePacket LoadPacket(XmlElement element)
      {
        PackagePacket packet = new PackagePacket
        {
          PacketAspect = element.GetAttribute("Aspect"),
          PacketNamespace = element.GetAttribute("Namespace"),
          PacketIndex = element.GetAttributeNode("Index")?.Value,
          Data = new PacketData { Format = element.GetAttributeNode("Format")?.Value }
        };
        XmlElement data = element.SelectSingleNode("*") as XmlElement;
        if (data != null)
          packet.Data.GetDataXML().AppendChild(packet.Data.GetDataXML().ImportNode(data, true));
        return packet;
      }

      public void Save(string path)
      {
        XmlDocument file = new XmlDocument();
        XmlElement root = (XmlElement) file.AppendChild(file.CreateElement("Package"));
        foreach (PackageObject packageObject in Objects)
        {
          XmlElement objectElement = (XmlElement) root.AppendChild(file.CreateElement("Object"));
          foreach (PackageObjectType objectType in packageObject.ObjectTypes)
          {
            XmlElement typeElement = (XmlElement) objectElement.AppendChild(file.CreateElement("ObjectType"));
            typeElement.SetAttribute("TypeRevision", objectType.TypeRevision.ToString());
            foreach (PackagePacket packet in objectType.PacketsRef)
            {
              XmlElement packetElement = (XmlElement) typeElement.AppendChild(file.CreateElement("Packet"));
              packetElement.SetAttribute("Aspect", packet.PacketAspect);
              packetElement.SetAttribute("Namespace", packet.PacketNamespace);
              if (packet.PacketIndex != null)
                packetElement.SetAttribute("Index", packet.PacketIndex);
              if (packet.Data.Format != null)
                packetElement.SetAttribute("Format", packet.Data.Format);
              if (packet.Data.GetDataXML().DocumentElement != null)
                packetElement.AppendChild(file.ImportNode(packet.Data.GetDataXML().DocumentElement, true));
            }
          }
        }
        file.Save(path);
      }
    }

    public class PackageObject
    {
      public PackageObjectType[] ObjectTypes;
    }

    public class PackageObjectType
    {
      public Guid TypeRevision;
      public ArrayList PacketsRef = new ArrayList();

      private PackagePacket[] Find(string aspect, string ns, string index) => PacketsRef.Cast<PackagePacket>()
        .Where(p => p.PacketAspect == aspect && p.PacketNamespace == ns && (index == null || (p.PacketIndex ?? "") == index)).ToArray();

      public PackagePacket GetPacket(string aspect, string ns) => Find(aspect, ns, null).FirstOrDefault();

      public PackagePacket GetPacket(string aspect, string ns, string index) => Find(aspect, ns, index ?? "").FirstOrDefault();

      public bool GetPackets(string aspect, string ns, out Hashtable packets)
      {
        packets = new Hashtable();
        foreach (PackagePacket packet in Find(aspect, ns, null))
          packets[packet.PacketIndex ?? string.Empty] = packet;
        return packets.Count > 0;
      }

      public bool GetPackets(string aspect, string ns, out ArrayList packets)
      {
        packets = new ArrayList(Find(aspect, ns, null));
        return packets.Count > 0;
      }

      public void GetObjectDataIndexes(string aspect, string ns, out ArrayList indexes) =>
        indexes = new ArrayList(Find(aspect, ns, null).Select(p => p.PacketIndex).ToArray());

      public void RemoveAspect(string aspect, string ns, string index)
      {
        foreach (PackagePacket packet in Find(aspect, ns, index ?? ""))
          PacketsRef.Remove(packet);
      }

      public PackagePacket AddPacket(string aspect, string ns)
      {
        PackagePacket packet = new PackagePacket { PacketAspect = aspect, PacketNamespace = ns, Data = new PacketData() };
        PacketsRef.Add(packet);
        return packet;
      }
    }

    public class PackagePacket
    {
      public string PacketAspect;
      public string PacketNamespace;
      public string PacketIndex;
      public PacketData Data;
    }

    public class PacketData
    {
      public string Format;
      private XmlDocument xml = new XmlDocument();

      public XmlDocument GetDataXML() => xml;

      public void SetDataXML(XmlDocument document) => xml = document;
    }
  }
}
