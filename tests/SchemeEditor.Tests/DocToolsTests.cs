/*
 * Tests of the document tools' paths that need no WPF: the parts catalogue's search with words and
 * column filters over a temporary Parts folder, a supplier table imported into the catalogue layout
 * and found again by the reloaded catalogue (with columns set to «параметр», a header holding the
 * separator and a micro value), and SExpr.Parse on a KiCad symbol file read as the
 * library import reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SchemeEditor.Model;
using SchemeEditor.Svg;
using Xunit;

namespace SchemeEditor.Tests
{
    public class DocToolsTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "doctools-" + Guid.NewGuid().ToString("N"));

        public DocToolsTests() { Directory.CreateDirectory(_dir); }

        public void Dispose() { Directory.Delete(_dir, true); }

        private string Write(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, new UTF8Encoding(true));
            return path;
        }

        private static List<string> Numbers(List<Part> parts)
        {
            return parts.Select(p => p.PartNumber).ToList();
        }

        [Fact]
        public void CatalogSearchCombinesWordsAndColumnFiltersAcrossFiles()
        {
            Write("a.csv", "Артикул;Наименование;Корпус;Цена;Емкость, пФ\n"
                + "C1;конденсатор;0603;1.2;10p\n"
                + "C2;конденсатор;0805;1,5;100p\n"
                + "C3;конденсатор;0603;2;1n\n"
                + "C4;\"конденсатор; высоковольтный\";0603;9;47p\n");
            // Tab-separated, English headers, and no capacitance column.
            Write("sub/b.tsv", "MPN\tValue\tPackage\tPrice\nR1\tрезистор\t0603\t0.5\n");
            PartsCatalog cat = new PartsCatalog();
            cat.Load(_dir);
            Assert.Equal(2, cat.Files.Count);
            Assert.Equal('\t', cat.Files[1].Separator);

            // Numbers compare as numbers: 10p and 47p are below 100p, 1n is not, 100p is not strictly below.
            Assert.Equal(new[] { "C1", "C4" }, Numbers(cat.Search("Емк<100p", 10, CancellationToken.None)));
            // A filter narrows by its column only (substring, any case); the TSV has Package, not Корпус.
            Assert.Equal(new[] { "C1", "C3", "C4" }, Numbers(cat.Search("корпус:0603", 10, CancellationToken.None)));
            Assert.Equal(new[] { "R1" }, Numbers(cat.Search("Package:0603", 10, CancellationToken.None)));
            // Words must all occur in the row; a decimal comma reads as a point, in the query and in a cell.
            Assert.Equal(new[] { "C4" }, Numbers(cat.Search("высоковольтный Цена>=5", 10, CancellationToken.None)));
            Assert.Equal(new[] { "C2", "C3", "C4" }, Numbers(cat.Search("Цена>1,4", 10, CancellationToken.None)));
            // The limit cuts the list; an empty query lists rows in file order.
            Assert.Equal(new[] { "C1", "C2" }, Numbers(cat.Search("", 2, CancellationToken.None)));

            Part c4 = cat.Search("C4", 10, CancellationToken.None).Single();
            Assert.Equal("конденсатор; высоковольтный", c4.Value);
            Assert.Equal("0603", c4.Package);
            Assert.Equal("47p", c4.Fields()["Емкость, пФ"]);
            Assert.Empty(cat.Errors);
        }

        [Fact]
        public void ImportedSupplierTableIsFoundByItsMappedRoles()
        {
            string src = Write("in/supplier.txt", "Part No\tDescription\tCap\tPkg\tUnit price\tSKU\n"
                + "GRM155\tMLCC 50V\t100p\t0402\t0.10\tX-1\n"
                + "\n"
                + "GRM188\tMLCC 50V\t1n\t0603\t0.12\tX-2\n");
            // As the import window proposes: Description and SKU by their names; the rest set by hand.
            Dictionary<string, string> map = new Dictionary<string, string>();
            map["Part No"] = "part";
            map["Description"] = PartsCatalog.Role("Description");
            map["Cap"] = "параметр";
            map["Pkg"] = "package";
            map["Unit price"] = "price";
            map["SKU"] = PartsCatalog.Role("SKU");
            string target = Path.Combine(_dir, "Parts", "supplier.csv");
            Assert.Equal(2, PartsCatalog.ImportTable(src, target, map, "cap-fixed", "ACME"));

            PartsCatalog cat = new PartsCatalog();
            cat.Load(Path.Combine(_dir, "Parts"));
            Assert.Equal(';', cat.Files.Single().Separator);
            Part p = cat.Search("Cap>500p", 10, CancellationToken.None).Single();
            Assert.Equal("GRM188", p.PartNumber);
            Assert.Equal("cap-fixed", p.Symbol);
            Assert.Equal("ACME", p.Supplier);
            Assert.Equal("X-2", p.SupplierCode);
            Assert.Equal("0603", p.Package);
            Assert.Equal("0.12", p.Price);
            Assert.Equal("MLCC 50V", p.Description);
            Assert.Equal("1n", p.Parameters["Cap"]);
        }

        [Fact]
        public void ImportKeepsColumnsSetToParameterAndHeadersWithTheSeparator()
        {
            string src = Write("in/shop.txt", "Part No\tDescription\tЕмкость; мкФ\tNote\n"
                + "K50\tэлектролит\t4,7мк\tx1\n");
            Dictionary<string, string> map = new Dictionary<string, string>();
            map["Part No"] = "part";
            // A header the catalogue knows, set by hand to stay a column of its own.
            map["Description"] = "параметр";
            map["Емкость; мкФ"] = "параметр";
            map["Note"] = "параметр";
            Assert.Equal(1, PartsCatalog.ImportTable(src, Path.Combine(_dir, "Parts", "shop.csv"), map, "cap-polar", "ACME"));

            PartsCatalog cat = new PartsCatalog();
            cat.Load(Path.Combine(_dir, "Parts"));
            // "4,7мк" is micro, so it is below a milli.
            Part p = cat.Search("Емкость<1m", 10, CancellationToken.None).Single();
            Assert.Equal("электролит", p.Description);
            Assert.Equal("4,7мк", p.Parameters["Емкость; мкФ"]);
            Assert.Equal("x1", p.Parameters["Note"]);
        }

        [Fact]
        public void KiCadSymbolFileParsesAsTheLibraryImportWalksIt()
        {
            const string text = "(kicad_symbol_lib (version 20211014) (generator kicad_symbol_editor)\n"
                + "  (symbol \"LM358\" (in_bom yes)\n"
                + "    (property \"Reference\" \"U\" (id 0) (at 0 5.08 0))\n"
                + "    (property \"Description\" \"Dual \\\"op-amp\\\"\\nlow power\" (id 1))\n"
                + "    (symbol \"LM358_0_1\" (rectangle (start -5.08 5.08) (end 5.08 -5.08)))\n"
                + "    (symbol \"LM358_1_1\"\n"
                + "      (pin input line (at -7.62 2.54 0) (length 2.54) (name \"+\" (effects (font (size 1.27 1.27)))) (number \"3\"))))\n"
                + "  (symbol \"R\" (property \"Reference\" \"R?\"))\n"
                + ") trailing text is ignored";
            SNode root = SExpr.Parse(text);
            Assert.Equal("kicad_symbol_lib", root.Name);
            Assert.Equal("20211014", root.Child("version").Arg(0));
            List<SNode> symbols = root.Children("symbol").ToList();
            Assert.Equal(new[] { "LM358", "R" }, symbols.Select(s => s.Arg(0)).ToArray());

            SNode lm = symbols[0];
            Assert.Equal("yes", lm.Child("in_bom").Arg(0));
            Dictionary<string, string> props = lm.Children("property").ToDictionary(p => p.Arg(0), p => p.Arg(1));
            Assert.Equal("U", props["Reference"]);
            Assert.Equal("Dual \"op-amp\"\nlow power", props["Description"]);
            Assert.Equal(new[] { "LM358_0_1", "LM358_1_1" }, lm.Children("symbol").Select(s => s.Arg(0)).ToArray());

            SNode pin = lm.Children("symbol").Last().Child("pin");
            Assert.Equal(new[] { "input", "line" }, pin.Args.ToArray());
            Assert.Equal(new[] { "-7.62", "2.54", "0" }, pin.Child("at").Args.ToArray());
            Assert.Equal("+", pin.Child("name").Arg(0));
            Assert.Equal("3", pin.Child("number").Arg(0));
            Assert.Equal("", pin.Child("number").Arg(5));
            Assert.Null(pin.Child("alternate"));

            // An unclosed list ends with the text; text that is no list is refused.
            Assert.Equal("x", SExpr.Parse("(a (b x").Child("b").Arg(0));
            Assert.Throws<FormatException>(() => SExpr.Parse("  EESchema-LIBRARY Version 2.4"));
        }
    }
}
