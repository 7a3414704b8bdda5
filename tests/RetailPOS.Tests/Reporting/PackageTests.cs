/*
 * Checks InvoiceDesignPackage, which writes a design with its document type and an optional
 * preview image into a zip, reads it back and refuses archives it does not recognise. A4 packages
 * rebuild an InvoiceDesign, while thermal packages hold only their JSON text.
 */
using System.IO.Compression;
using System.Text;
using RetailPOS.Reporting.Designs;

namespace RetailPOS.Tests.Reporting;

public class PackageTests
{
    [Fact]
    public void Invoice_and_thermal_designs_travel_as_packages()
    {
        var design = DocumentDesigns.StandardFor("CreditNote");
        design.Name = "Returns";
        // The name argument is blank, yet the package reads back with the design's own Name.
        var a4 = InvoiceDesignPackage.Read(InvoiceDesignPackage.Write(design, "", "CreditNote", [1, 2, 3], "tester"));

        Assert.False(a4.IsThermal);
        Assert.Equal("Returns", a4.Name);
        Assert.Equal(design.ToJson(), a4.Design!.ToJson());
        Assert.Equal([1, 2, 3], a4.PreviewPng);

        // A thermal design goes in as JSON text under ThermalDocumentType; reading it back yields
        // no InvoiceDesign and no preview, and the second sample keeps its 58 mm paper.
        var thermal = InvoiceDesignPackage.Read(InvoiceDesignPackage.Write(
            ThermalDesign.Samples[1].Make().ToJson(), "Narrow", InvoiceDesignPackage.ThermalDocumentType));
        Assert.True(thermal.IsThermal);
        Assert.Null(thermal.Design);
        Assert.Null(thermal.PreviewPng);
        Assert.Equal(58, ThermalDesign.FromJson(thermal.DesignJson).PaperWidthMm);
    }

    [Fact]
    public void Damaged_foreign_or_newer_packages_are_refused()
    {
        // In order: bytes that are not a zip, a zip without package.json, a manifest with the
        // wrong Format, a Version above 1, and a design.json that is not valid JSON.
        Assert.Throws<InvalidDataException>(() => InvoiceDesignPackage.Read([1, 2, 3]));
        Assert.Throws<InvalidDataException>(() => InvoiceDesignPackage.Read(Zip(("design.json", "{}"))));
        Assert.Throws<InvalidDataException>(() => InvoiceDesignPackage.Read(Zip(("design.json", "{}"),
            ("package.json", "{\"Format\":\"zip\",\"Version\":1}"))));
        var newer = Assert.Throws<InvalidDataException>(() => InvoiceDesignPackage.Read(Zip(("design.json", "{}"),
            ("package.json", "{\"Format\":\"bqinvoice\",\"Version\":2}"))));
        Assert.Contains("newer version", newer.Message);
        Assert.Throws<InvalidDataException>(() => InvoiceDesignPackage.Read(Zip(("design.json", "{"),
            ("package.json", "{\"Format\":\"bqinvoice\",\"Version\":1}"))));
    }

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the stream readable after the archive is disposed, and the archive has
        // to be disposed first so that its directory is written before ToArray copies the bytes.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }
}
