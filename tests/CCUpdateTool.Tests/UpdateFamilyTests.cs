/*
 * Runs Module1.Main end to end on copies of the example user and source family files and checks
 * both the saved file and the console output. Run redirects both console streams to one
 * StringWriter and restores them in a finally block, so the output is captured even when the
 * action throws. The console is process-wide, so parallel test runs are turned off for the whole
 * assembly.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UpdateFamilyTests
{
  internal static string Run(Action action)
  {
    TextWriter output = Console.Out, error = Console.Error;
    StringWriter captured = new StringWriter();
    Console.SetOut(captured);
    Console.SetError(captured);
    try
    {
      action();
    }
    finally
    {
      Console.SetOut(output);
      Console.SetError(error);
    }
    return captured.ToString();
  }

  [Fact]
  public void MainUpdatesTheUserFamilyFromItsSource()
  {
    // The examples folder is reached by walking up five levels from the test output directory, and
    // the messages name the family after the user file, hence Bolt.xml.
    string folder = Directory.CreateTempSubdirectory().FullName, examples = Path.Combine(AppContext.BaseDirectory, "../../../../../examples");
    string user = Path.Combine(folder, "Bolt.xml"), source = Path.Combine(folder, "source.xml");
    File.Copy(Path.Combine(examples, "user.xml"), user);
    File.Copy(Path.Combine(examples, "source.xml"), source);
    int exit = 1;
    string printed = Run(() => exit = Module1.Main(new[] { user, source }));
    Assert.Equal(0, exit);
    Assert.Contains("Family Bolt was updated", printed);
    Assert.Contains("health status of family Bolt was updated", printed);

    XmlDocument saved = new XmlDocument();
    saved.Load(user);
    string family = "//Packet[@Aspect='NewFamilyXML']/Family/FamilyTable/", revision = new string(Module1.RevisionColumnId);
    // After the update, row r2 takes the source length 25 while row r1 keeps the user's 12 and the
    // custom note column survives.
    Assert.Equal("25", saved.SelectSingleNode(family + "Rows/Row[@RowId='r2']/Cell[@ColumnId='length']").InnerText);
    Assert.Equal("12", saved.SelectSingleNode(family + "Rows/Row[@RowId='r1']/Cell[@ColumnId='length']").InnerText);
    Assert.NotNull(saved.SelectSingleNode(family + "Columns/Column[@ColumnId='note' and @Custom='true']"));
    Assert.Equal("mr-a1", saved.SelectSingleNode(family + $"Rows/Row[@RowId='r1']/Cell[@ColumnId='{new string(Module1.NameColumnId)}']").InnerText);
    Assert.Equal("mr-b2", saved.SelectSingleNode(family + $"Rows/Row[@RowId='r2']/Cell[@ColumnId='{revision}']").InnerText);
    Assert.Equal("source-2", saved.SelectSingleNode("//ClientRevision/@SourceFamilyRevision").Value);
    Assert.Equal("0", saved.SelectSingleNode("//Packet[@Aspect='HealthStatus']/HealthStatus/@Value").Value);

    // A second run with the same files finds nothing to update.
    Assert.Contains("Family Bolt is up to date.", Run(() => exit = Module1.Main(new[] { user, source })));
    Assert.Equal(0, exit);

    string copy = Path.Combine(folder, "Copy.xml");
    // Renaming the ClientRevision aspect makes Main exit with 1 and leave the file unchanged; a
    // single argument also returns 1.
    File.WriteAllText(copy, File.ReadAllText(user).Replace("Aspect=\"ClientRevision\"", "Aspect=\"Other\""));
    string before = File.ReadAllText(copy);
    Assert.Contains("Family Copy has no client revision", Run(() => exit = Module1.Main(new[] { copy, source })));
    Assert.Equal(1, exit);
    Assert.Equal(before, File.ReadAllText(copy));
    Assert.Equal(1, Module1.Main(new[] { user }));
  }
}
