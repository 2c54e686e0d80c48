/*
 * Checks that VerzeichnisPruefen creates nested folders, both for a plain path and for one
 * starting with an expanded %variable%.
 */
using System;
using System.IO;
using elberio;
using Xunit;

namespace Tests
{
  public class FranksTests
  {
    [Fact]
    public void VerzeichnisPruefenLegtVerschachtelteOrdnerAn()
    {
      string ordner = Hilfe.NeuerOrdner();
      Franks.VerzeichnisPruefen(ordner + "\\a\\b");
      Assert.True(Directory.Exists(Path.Combine(ordner, "a", "b")));

      Environment.SetEnvironmentVariable("ELBERIO_TEST", ordner);
      // Everything up to the last % is replaced by the temp folder, and \c\d is appended below it.
      Franks.VerzeichnisPruefen("%ELBERIO_TEST%\\c\\d");
      Assert.True(Directory.Exists(Path.Combine(ordner, "c", "d")));
    }
  }
}
