/*
 * Drives Module1's package-editing helpers against small content packages that are written to
 * temporary files and loaded back. Make wraps packet XML in a single Object and ObjectType with a
 * fixed TypeRevision. Packet tags each fragment with an aspect, the shared namespace and an
 * optional index. Family builds the family table packet that most tests edit. Data and Text read a
 * packet back as XML, so each assertion checks the document the helpers left behind. The tests
 * cover client revisions, the hidden name and revision columns, member-revision backup, family
 * deltas, templates, health status, and the GCHandle-backed wrappers that hold managed objects for
 * native code.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using CCServerProxies.Content;
using Connectivity.Library.Common.ContentCenter.Objects;
using Xunit;

public unsafe class PackageTests
{
  /// <summary>
  /// Every packet built here and every lookup use this one namespace; TypeRevision is the value
  /// GetEffectiveRevision falls back to once the transfer-wizard packet is gone.
  /// </summary>
  const string Ns = "http://www.autodesk.com/msd/plm/schema/library", TypeRevision = "3f2a9c1e-0000-4000-8000-000000000009";
  /// <summary>
  /// The column ids come from Module1's own char data, so the XPath queries match whatever ids the
  /// helpers write.
  /// </summary>
  static readonly string Name = new string(Module1.NameColumnId), Revision = new string(Module1.RevisionColumnId);

  static ContentPackage.Package Make(params string[] packets)
  {
    // Each call writes a fresh temp file and loads it, so no two tests share package state.
    string path = Path.GetTempFileName();
    File.WriteAllText(path, $"<Package><Object><ObjectType TypeRevision=\"{TypeRevision}\">{string.Concat(packets)}</ObjectType></Object></Package>");
    return ContentPackage.Package.Load(path);
  }

  /// <summary>
  /// The Index attribute is emitted only when an index is given, which lets one aspect appear both
  /// unindexed and indexed.
  /// </summary>
  static string Packet(string aspect, string xml, string index = null) =>
    $"<Packet Aspect=\"{aspect}\" Namespace=\"{Ns}\"{(index == null ? "" : $" Index=\"{index}\"")}>{xml}</Packet>";

  static string Family(string columns, string rows, string rest = "") =>
    Packet("NewFamilyXML", $"<Family><FamilyTable><Columns>{columns}</Columns><Rows>{rows}</Rows></FamilyTable>{rest}</Family>");

  /// <summary>
  /// Builds a hidden, non-custom string column whose whole-column value is the given text, the
  /// shape used for the name and revision columns.
  /// </summary>
  static string Hidden(string id, string value) => $"<Column ColumnId=\"{id}\" ValueType=\"string\" Hidden=\"true\" Custom=\"false\" ColumnwideValue=\"{value}\"/>";

  /// <summary>
  /// Reads the first object's first object type, which is the only one Make creates.
  /// </summary>
  static XmlDocument Data(ContentPackage.Package package, string aspect) => package.Objects[0].ObjectTypes[0].GetPacket(aspect, Ns).Data.GetDataXML();

  /// <summary>
  /// Returns null when the XPath matches nothing, so Assert.Null can check that a node was removed.
  /// </summary>
  static string Text(ContentPackage.Package package, string xpath) => Data(package, "NewFamilyXML").SelectSingleNode(xpath)?.InnerText;

  [Fact]
  public void ClientRevision()
  {
    ContentPackage.Package package = Make(Packet("ClientRevision", "<ClientRevision ClientFamilyRevision=\"old\"/>"), Packet("TransferWizardHelper", "<T Value=\"wizard\"/>"));
    ContentPackage.Package source = Make(Packet("ClientRevision", "<ClientRevision ClientFamilyRevision=\"s2\"/>"));
    // SetClientRevision replaces the existing ClientRevision packet rather than adding a second
    // one, which Assert.Single checks.
    Assert.True(Module1.SetClientRevision(null, package, "c1", "s1"));
    package.Objects[0].ObjectTypes[0].GetPackets("ClientRevision", Ns, out System.Collections.ArrayList packets);
    Assert.Single(packets);
    Assert.Equal("c1", Module1.GetClientFamilyRevision(null, package));
    // The family counts as changed while the stored source revision differs from the source
    // package's s2; after SetSourceFamilyRevision records s2 it no longer does.
    Assert.True(Module1.IsFamilyRevisionChanged(null, package, source));
    Assert.True(Module1.SetSourceFamilyRevision(null, package, "s2"));
    Assert.False(Module1.IsFamilyRevisionChanged(null, package, source));
    // A package without a ClientRevision packet makes the comparison throw a plain Exception.
    Assert.Throws<Exception>(() => Module1.IsFamilyRevisionChanged(null, Make(), source));
    // GetEffectiveRevision prefers the TransferWizardHelper value and falls back to the object
    // type's TypeRevision once that packet is cleared.
    Assert.Equal("wizard", Module1.GetEffectiveRevision(null, package));
    Module1.ClearTransferWizardHelper(null, package);
    Assert.Equal(TypeRevision, Module1.GetEffectiveRevision(null, package));
  }

  [Fact]
  public void HiddenColumns()
  {
    // The name column starts with the value old, and row r1 carries its own name cell x.
    ContentPackage.Package named = Make(Family(Hidden(Name, "old"), $"<Row RowId=\"r1\"><Cell ColumnId=\"{Name}\">x</Cell></Row>"));
    // UpdateFamilyRevision writes rev as the name column's whole-column value, removes the per-row
    // name cell and sets smr on the revision column.
    Assert.True(Module1.UpdateFamilyRevision(null, named, "rev", "smr"));
    Assert.Equal("rev", Text(named, $"//Column[@ColumnId='{Name}']/@ColumnwideValue"));
    Assert.Null(Text(named, $"//Cell[@ColumnId='{Name}']"));
    Assert.Equal("smr", Text(named, $"//Column[@ColumnId='{Revision}']/@ColumnwideValue"));

    // With no columns present, the same call adds a hidden name column and a parameter mapping
    // from that column to the name category parameter.
    ContentPackage.Package plain = Make(Family("", "", "<ParameterMap><MemberParametersMap><ParamsToColumn/></MemberParametersMap></ParameterMap>"));
    Assert.True(Module1.UpdateFamilyRevision(null, plain, "rev", "smr"));
    Assert.Equal("rev", Text(plain, $"//Column[@ColumnId='{Name}' and @Hidden='true']/@ColumnwideValue"));
    Assert.Equal("smr", Text(plain, $"//Column[@ColumnId='{Revision}']/@ColumnwideValue"));
    Assert.Equal(new string(Module1.NameCategoryParameterId), Text(plain, $"//ParamsToColumn/ParamToColumn[@TableColumn='{Name}']/CategoryParameterRef[@Category='{new string(Module1.NameCategoryId)}']/@CategoryParameter"));

    // ResetFamilyColumnValue replaces the name column's value with a GUID string.
    Assert.True(Module1.ResetFamilyColumnValue(null, named));
    Assert.True(Guid.TryParse(Text(named, $"//Column[@ColumnId='{Name}']/@ColumnwideValue"), out _));
  }

  [Fact]
  public void MemberRevisions()
  {
    // Row r3 has no name cell, so the backup takes the column's whole-column value d for it.
    string rows = $"<Row RowId=\"r1\"><Cell ColumnId=\"{Name}\">a1</Cell></Row><Row RowId=\"r2\"><Cell ColumnId=\"{Name}\">p2</Cell></Row><Row RowId=\"r3\"/>";
    ContentPackage.Package package = Make(Family(Hidden(Name, "d"), rows));
    StringDictionary source = new StringDictionary();
    Assert.True(Module1.BackupColumnValues(null, package, source, Name));
    Assert.Equal(new[] { "a1", "p2", "d" }, new[] { source["r1"], source["r2"], source["r3"] });

    // The user value for r1 equals the source value a1, while the user value u2 for r2 differs
    // from the source's b2.
    StringDictionary user = new StringDictionary { { "r1", "a1" }, { "r2", "u2" } };
    source["r2"] = "b2";
    // ApplyMrBackupChanges writes each source value into the revision cell; where user and source
    // agree (r1) the name cell keeps a1, and where they differ (r2) it gets a GUID.
    Assert.True(Module1.ApplyMrBackupChanges(null, package, user, source));
    Assert.Equal("a1", Text(package, $"//Row[@RowId='r1']/Cell[@ColumnId='{Revision}']"));
    Assert.Equal("b2", Text(package, $"//Row[@RowId='r2']/Cell[@ColumnId='{Revision}']"));
    Assert.Equal("a1", Text(package, $"//Row[@RowId='r1']/Cell[@ColumnId='{Name}']"));
    Assert.True(Guid.TryParse(Text(package, $"//Row[@RowId='r2']/Cell[@ColumnId='{Name}']"), out _));
  }

  [Fact]
  public void FamilyDeltas()
  {
    // Source and user share the len column and the hidden name column; the user also has a custom
    // note column and has changed len from 10 to 12.
    string columns = "<Column ColumnId=\"len\" ValueType=\"double\" Hidden=\"false\" Custom=\"false\"/>" + Hidden(Name, "d");
    ContentPackage.Package source = Make(Family(columns, $"<Row RowId=\"r1\"><Cell ColumnId=\"len\">10</Cell><Cell ColumnId=\"{Name}\">s1</Cell></Row>"));
    ContentPackage.Package user = Make(
      Family(columns + "<Column ColumnId=\"note\" Custom=\"true\" Hidden=\"false\" ColumnwideValue=\"mine\"/>", $"<Row RowId=\"r1\"><Cell ColumnId=\"len\">12</Cell><Cell ColumnId=\"{Name}\">u1</Cell></Row>"),
      Packet("FamilyParamDelta", "<D/>"), Packet("NewFamilyTableDelta", "<NewFamilyTableDelta/>"), Packet("FamilyStrings", "<S/>"), Packet("FamilyStrings", "<S/>", "de"));
    // HasFamilyDeltas is true while the three delta packets are present and false after
    // RegenerateFamilyDeltas.
    Assert.True(Module1.HasFamilyDeltas(user));
    Assert.True(Module1.RegenerateFamilyDeltas(null, source, user));
    Assert.False(Module1.HasFamilyDeltas(user));
    // In the resulting delta table the hidden name cell gets status 0 while the visible len cell
    // gets 10.
    Module1.MarkHiddenColumnDeltas(null, user, source);
    XmlDocument delta = Data(user, "NewFamilyTableDelta");
    Assert.Equal("0", delta.SelectSingleNode($"//Cell[@ColumnId='{Name}']/@CCDeltaStatus").Value);
    Assert.Equal("10", delta.SelectSingleNode("//Cell[@ColumnId='len']/@CCDeltaStatus").Value);

    // Publishing the source family XML into the user's family packet and then applying the deltas
    // restores the user's len of 12 and custom note column, while the hidden name cell takes the
    // source's s1.
    Module1.PublishNodeUpdate(null, user, "NewFamilyXML", null, Data(source, "NewFamilyXML").DocumentElement);
    Module1.ApplyFamilyDeltas(null, user);
    Assert.Equal("12", Text(user, "//Cell[@ColumnId='len']"));
    Assert.Equal("s1", Text(user, $"//Cell[@ColumnId='{Name}']"));
    Assert.Equal("mine", Text(user, "//Column[@ColumnId='note']/@ColumnwideValue"));

    // Of the two empty FamilyStrings packets, only the one indexed de remains afterwards.
    Module1.RemoveEmptyFamilyStrings(null, user);
    user.Objects[0].ObjectTypes[0].GetObjectDataIndexes("FamilyStrings", Ns, out System.Collections.ArrayList indexes);
    Assert.Equal(new object[] { "de" }, indexes.ToArray());
  }

  [Fact]
  public void MergeFamilyTemplates()
  {
    // As the asserts show, templates are matched to family entries by index regardless of case and
    // extension: bolt.dwg matches Bolt, o'neil.idw matches O'Neil, and Nut has no extension.
    ContentPackage.Package package = Make(
      Packet("NewFamilyXML", "<Family><FamilyTemplates><FamilyTemplate Name=\"Bolt\"/><FamilyTemplate Name=\"Nut\"/><FamilyTemplate Name=\"O'Neil\"/></FamilyTemplates></Family>"),
      Packet("Template", "<T/>", "bolt.dwg"), Packet("Template", "<T/>", "Nut"), Packet("Template", "<T/>", "o'neil.idw"), Packet("FamilyStrings", "<Strings/>"));
    package.Objects[0].ObjectTypes[0].GetPacket("Template", Ns, "Nut").Data.Format = "ipt";
    // MergeFamilyTemplates fills this reference with the merged family document.
    XmlDocument family = null;
    Assert.True(Module1.MergeFamilyTemplates(null, package, ref family));
    // Each template gains a Format with a leading dot, taken from the file extension or, for Nut,
    // from the packet's Format ipt.
    Assert.Equal(".dwg", family.SelectSingleNode("//FamilyTemplate[@Name='Bolt']/@Format").Value);
    Assert.Equal(".ipt", family.SelectSingleNode("//FamilyTemplate[@Name='Nut']/@Format").Value);
    // The apostrophe in O'Neil forces the XPath literal into double quotes.
    Assert.Equal(".idw", family.SelectSingleNode("//FamilyTemplate[@Name=\"O'Neil\"]/@Format").Value);
    // The FamilyStrings packet's content is added to the family as a Strings element.
    Assert.NotNull(family.SelectSingleNode("Family/Strings"));
  }

  [Fact]
  public void SanitizeFileName()
  {
    // The trailing terminator keeps the char array usable as a C string in place.
    fixed (char* chars = "a?b\\c/d<e>f:g*h|i$j\0".ToCharArray())
    {
      ATL.ComString name;
      *(long*) &name = (long) chars;
      Module1.SanitizeFileName(null, &name);
      // Each of ? \ / < > : * | $ has become an underscore.
      Assert.Equal("a_b_c_d_e_f_g_h_i_j", new string(chars));
    }
  }

  [Fact]
  public void UpdateHealthStatus()
  {
    // fresh has no HealthStatus packet, while existing has one with Value 0.
    ContentPackage.Package fresh = Make(), existing = Make(Packet("HealthStatus", "<HealthStatus Value=\"0\"/>"));
    fixed (char* chars = "Bolt")
    {
      // The address of the pinned pointer is used as a ComString whose first field is the string
      // data.
      ATL.ComString* name = (ATL.ComString*) &chars;
      // The status is written as lower-case hex: 26 becomes 1a in a new packet, and 255 becomes ff
      // in the existing packet without adding a second one.
      Assert.Contains("health status of family Bolt was updated", UpdateFamilyTests.Run(() => Module1.UpdateHealthStatus(null, fresh, name, 26, null)));
      Module1.UpdateHealthStatus(null, existing, name, 255, null);
      // A package with no objects makes the update print a could-not-be-updated message instead of
      // throwing.
      ContentPackage.Package broken = new ContentPackage.Package { Objects = new ContentPackage.PackageObject[0] };
      Assert.Contains("family Bolt could not be updated", UpdateFamilyTests.Run(() => Module1.UpdateHealthStatus(null, broken, name, 1, null)));
    }
    Assert.Equal("1a", Data(fresh, "HealthStatus").DocumentElement.GetAttribute("Value"));
    existing.Objects[0].ObjectTypes[0].GetPackets("HealthStatus", Ns, out System.Collections.ArrayList packets);
    Assert.Equal("ff", Assert.Single(packets) is ContentPackage.PackagePacket packet ? packet.Data.GetDataXML().DocumentElement.GetAttribute("Value") : null);
  }

  [Fact]
  public void ReadFamilyDomainName()
  {
    ContentPackage.Package package = Make(Packet("FamilyParameters", "<P DomainName=\"Metric\"/>"));
    // ReadFamilyDomainName moves the packet's DomainName into its PacketIndex.
    Module1.ReadFamilyDomainName(null, package);
    Assert.Equal("Metric", package.Objects[0].ObjectTypes[0].GetPacket("FamilyParameters", Ns).PacketIndex);
    // When a packet indexed Metric already exists, the unindexed packet keeps no index, so a
    // lookup with a null index still finds it.
    ContentPackage.Package taken = Make(Packet("FamilyParameters", "<P DomainName=\"Metric\"/>"), Packet("FamilyParameters", "<P/>", "Metric"));
    Module1.ReadFamilyDomainName(null, taken);
    Assert.NotNull(taken.Objects[0].ObjectTypes[0].GetPacket("FamilyParameters", Ns, null));
  }

  [Fact]
  public void PacketNodes()
  {
    ContentPackage.Package package = Make(Packet("FamilyParameters", "<P Version=\"7\"/>"));
    XMLNode node;
    // A missing aspect returns false; a found one stores a GCHandle to the packet's root element
    // in the node's first field.
    Assert.False(Module1.TryGetPacketNode(package, "Missing", &node));
    Assert.True(Module1.TryGetPacketNode(package, "FamilyParameters", &node));
    GCHandle handle = GCHandle.FromIntPtr((IntPtr) (*(long*) &node));
    XmlElement element = (XmlElement) handle.Target;
    // The handle is freed as soon as the element has been read from it.
    handle.Free();
    Assert.Equal("7", element.GetAttribute("Version"));

    // With an attribute name the new packet is indexed by that attribute's value (Version 7 gives
    // index 7); without one it has no index.
    Module1.PublishNodeUpdate(null, package, "Copy", "Version", element);
    Module1.PublishNodeUpdate(null, package, "Plain", null, element);
    Assert.Equal("P", package.Objects[0].ObjectTypes[0].GetPacket("Copy", Ns, "7").Data.GetDataXML().DocumentElement.Name);
    Assert.Null(package.Objects[0].ObjectTypes[0].GetPacket("Plain", Ns).PacketIndex);
  }

  [Fact]
  public void CategoryParametersAndHandles()
  {
    Guid id = Guid.NewGuid();
    // The second parameter carries the id that FindCategoryParameter must return as the same
    // object.
    Category category = new Category { CategoryParameter = new[] { new CategoryParameter { InternalName = Guid.NewGuid() }, new CategoryParameter { InternalName = id } } };
    C4NetCatWrapper wrapper;
    *(long*) &wrapper = (long) (IntPtr) GCHandle.Alloc(null);
    Module1.SetCategoryHandle((NetCatState*) &wrapper, category);
    Assert.True(Module1.HasCategoryParameters(&wrapper));
    Assert.Same(category.CategoryParameter[1], Module1.FindCategoryParameter(&wrapper, id));
    Assert.Null(Module1.FindCategoryParameter(&wrapper, Guid.NewGuid()));
    // An empty parameter array makes HasCategoryParameters false, because it reads the category
    // through the handle on each call.
    category.CategoryParameter = new CategoryParameter[0];
    Assert.False(Module1.HasCategoryParameters(&wrapper));
    // The reset frees the handle and zeroes the wrapper's field.
    Module1.ResetNetCatState(&wrapper);
    Assert.Equal(0L, *(long*) &wrapper);

    SignInUtilRoot signIn;
    SignInUtil util = new SignInUtil();
    // Alloc creates the handle inside the root and Set points it at the object; Get reads it back,
    // and Free zeroes the root's field.
    Module1.SetSignInUtilHandle(Module1.AllocSignInUtilHandle(&signIn), util);
    Assert.Same(util, Module1.GetSignInUtilFromHandle(&signIn));
    Module1.FreeSignInUtilHandle(&signIn);
    Assert.Equal(0L, *(long*) &signIn);

    StringRoot text;
    Module1.SetStringHandle(Module1.AllocStringHandle(&text), "family");
    Assert.Equal("family", Module1.GetStringFromHandle(&text));
    Module1.FreeStringHandle(&text);
    Assert.Equal(0L, *(long*) &text);
  }
}
